/*
 * Derives from MailingMemberModel without adding or changing any members.
 */
namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingMemberViewModel : MailingMemberModel
    {
    }

}
