/*
 * Registers the mailing module's services in the dependency injection container in one call, so a
 * host only has to call AddCmsMailing during startup. Most services are singletons, so one shared
 * instance serves the whole application. The two send-thread services are transient.
 * ISendMailingService maps to its implementation, so consumers can depend on the interface.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Common.Api;
using QuaraNo.Cms.Mailing.Common.Bee;
using QuaraNo.Cms.Mailing.Controllers;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.Portal.Cards;
using QuaraNo.Cms.Portal.Mail;
namespace QuaraNo.Cms.Mailing
{
    public static class IServiceCollectionExtensions
    {

        public static void AddCmsMailing(this IServiceCollection services)
        {
            services.AddSingleton<MailingMutationHandler>();
            services.AddSingleton<MailinglistHelper>();
            services.AddSingleton<MailingListEvents>();
            services.AddSingleton<MailingMemberHelper>();
            services.AddSingleton<MailingService>();
            services.AddSingleton<MailingListMessagesService>();
            services.AddSingleton<SendViewAsMessageService>();
            services.AddSingleton<MailingDetailService>();
            services.AddSingleton<SendMailingOptions>();
            services.AddSingleton<ISendMailingService, SendMailingService>();
            services.AddSingleton<MailingListApiService>();
            services.AddSingleton<MailinglistMonitorSubscriptionService>();
            // Transient means a new instance is built on every resolution, unlike the singletons
            // above.
            services.AddTransient<SendMailingThreadService>();
            services.UseCardHelper();
            services.AddSingleton<BeeService>();
            services.AddSingleton<BeeSettings>();
            services.AddTransient<SendBeeTemplateMailingThreadService>();

        }
    }

}
