/*
 * Hooks mailing into mutation tracking by specialising DefaultMutationHandler with an empty
 * MailingSubscription type, passing the logger helper and scope factory straight to the base.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.TrackMutations;

namespace QuaraNo.Cms.Mailing
{
    public class MailingMutationHandler : DefaultMutationHandler<MailingMutationHandler.MailingSubscription>
    {
        public MailingMutationHandler(MutationLoggerHelper loggerHelper, IServiceScopeFactory serviceScopeFactory) : base(loggerHelper, serviceScopeFactory)
        {
        }

        public class MailingSubscription
        {
            public MailingSubscription()
            {
            }
        }
    }
}
