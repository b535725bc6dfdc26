/*
 * Holds string key constants for subscription name, email and salutation. TranslateAttribute sets
 * its ResourceType to this class.
 */
using QuaraNo.Common.Localization;

namespace QuaraNo.Cms.Mailing
{
    public class Translate
    {
        public const string SubscriptionName = "subscription_name";

        public const string SubscriptionEmail = "subscription_email";

        public const string SubscriptionSalutation = "subscription_salutation";

    }
}
