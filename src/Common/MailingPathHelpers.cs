/*
 * Builds unsubscribe links that carry an encrypted key naming the send log, message and member.
 */
using QuaraNo.Cms.Mailing.Entities;

namespace QuaraNo.Cms.Mailing.Common
{
    public class MailingPathHelpers
    {
        public static string UnsubscribeVirtualPath(CmsRequestContext requestContext, MailingSendlogEntity sendLog)
        {
            return UnsubscribeVirtualPath(requestContext, sendLog, sendLog.UnsubscribePathTemplate);
        }

        public static string UnsubscribeVirtualPath(CmsRequestContext requestContext, MailingSendlogEntity sendLog, string virtualPathTemplate)
        {
            // The send log, message and member ids are encrypted into one opaque key, so they are
            // not exposed in the link.
            string key = requestContext.EncryptedKey().EncryptObject(new UnsubscribeModel
            {
                Id = sendLog.Id,
                Msg = sendLog.FkMailingMessage,
                Mem = sendLog.FkMailingMember,
            });

            // The key fills the {0} slot, so "/unsubscribe/{0}" becomes "/unsubscribe/" followed
            // by the key. A null template falls back to the send log's own template.
            return string.Format(virtualPathTemplate ?? sendLog.UnsubscribePathTemplate, key);
        }
    }
}
