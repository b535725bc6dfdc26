/*
 * Autoload model that can be narrowed to a single mailing member.
 */
namespace QuaraNo.Cms.Mailing.Common
{
    public class MailingMemberLogAutoloadModel : AutoloadModel
    {
        public uint? FkMember { get; set; }
    }
}
