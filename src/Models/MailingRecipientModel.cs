/*
 * Carries one recipient's contact data, optional member and account ids, the recipient's origin,
 * and the list with its validation mode. None of its properties has a mapping attribute.
 */
using QuaraNo.Cms.Mailing.Entities;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingRecipientModel
    {

        public uint? FkMailingMember { get; set; }

        public uint? FkAccount { get; set; }

        public string Aanhef { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public MailingRecipientOrigin? Origin { get; set; }

        public uint? FkMailinglist { get; set; }

        public eMailinglistValidation? ListValidation { get; set; }

    }
}
