/*
 * Builds the web host through CmsProgramBase with this module's Startup, then runs it and blocks
 * until the host shuts down.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace QuaraNo.Cms.Mailing
{
    public class Program : CmsProgramBase<Startup>
    {
        public static void Main(string[] args)
        {
            var webHost = CmsProgramBase<Startup>.CreateWebHostBuilder(args).Build();
            webHost.Run();
        }
    }

}
