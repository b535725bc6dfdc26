/*
 * Derives from MailingMessageModel without adding or changing any members.
 */
namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingMessageViewModel : MailingMessageModel
    {
    }

}
