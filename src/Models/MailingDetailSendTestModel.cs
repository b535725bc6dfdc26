/*
 * Extends a mailing detail with a required Email that must pass address validation, plus an
 * optional Prefix.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingDetailSendTestModel : MailingDetailModel
    {

        [EmailAddress()]
        [Required()]
        public string Email { get; set; }

        public string Prefix { get; set; }

    }
}
