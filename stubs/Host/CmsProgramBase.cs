// Stand-in for the CMS framework's program base (QuaraNo.Cms): builds the ASP.NET Core host with the module's Startup.
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace QuaraNo.Cms
{
    public class CmsProgramBase<TStartup> where TStartup : class
    {
        public static IHostBuilder CreateWebHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(web => web.UseStartup<TStartup>());
        }
    }
}
