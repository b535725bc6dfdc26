// Stand-in for the CMS framework's service registration (QuaraNo.Cms.Portal): the framework services the module's constructors ask for.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Logging;
using QuaraNo.Cms.Media;
using QuaraNo.Cms.MonitorExecution;
using QuaraNo.Cms.Portal.Domain;
using QuaraNo.Cms.Session;
using QuaraNo.Cms.Threading;
using QuaraNo.Cms.TrackMutations;
using QuaraNo.Common.Threading;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Portal
{
    public static class CmsFrameworkServices
    {
        public static IServiceCollection AddCmsFramework(this IServiceCollection services)
        {
            services.AddSingleton<ApplicationLogging>();
            services.AddSingleton<ISessionHelper, SessionHelper>();
            services.AddSingleton<ICmsActivitiesService, CmsActivitiesService>();
            services.AddSingleton<MutationLoggerHelper>();
            services.AddSingleton<CmsKeyValueStoreHelper>();
            services.AddSingleton(sp => CmsApplicationInfo.Instance);
            services.AddSingleton<ISmtpService, SmtpService>();
            services.AddSingleton<DomainHelper>();
            services.AddSingleton<ICmsMonitorExecutionService, CmsMonitorExecutionService>();
            services.AddSingleton<MimetypeHelper>();
            services.AddSingleton(typeof(EntityCollectionCache<>));
            services.AddSingleton(typeof(ILock<,>), typeof(KeyedLock<,>));
            services.AddHostedService(sp => new CmsSchedular(sp, services));
            return services;
        }
    }
}
