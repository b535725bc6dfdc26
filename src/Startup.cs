/*
 * Configures the mailing web app on top of the portal startup. The base registrations and pipeline
 * come first. Then the mailing module, OAuth, API and signal services are added. Last,
 * member-update events are wired to subscription monitoring.
 */
using QuaraNo.Cms.OAuthService.Common;

namespace QuaraNo.Cms.Mailing
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using QuaraNo.Cms.ApiService;
    using QuaraNo.Cms.Mailing.Common.Api;
    using QuaraNo.Cms.OAuthServices;
    using QuaraNo.Cms.Portal;
    using QuaraNo.Cms.Signals;

    public class Startup : PortalStartupBase
    {
        public Startup(IWebHostEnvironment env, IConfiguration configuration)
            : base(env, configuration)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            services.AddCmsMailing();
            services.AddOauthServices();
            services.AddSingleton<SimpleOauthService>();
            services.AddSingleton<ApiServiceExecuteService>();
            services.AddSingleton<MailingMemberApiService>();
            services.AddSignalHandler();
        }

        public override void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            base.Configure(app, env, loggerFactory);
            // This runs after the base Configure, once the container is built. Both services are
            // registered as singletons, so the monitor receives each OnMemberUpdate raised for the
            // lifetime of the app.
            app.ApplicationServices.GetRequiredService<MailingListEvents>().OnMemberUpdate += app.ApplicationServices.GetRequiredService<MailinglistMonitorSubscriptionService>().MailingMemberUpdate;
        }

    }
}
