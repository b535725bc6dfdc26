/*
 * Both ids are nullable yet Required, so a request missing either one fails model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingListApiAddViewModel
    {
        [Required()]
        public uint? FkCmsMailing { get; set; }

        [Required()]
        public uint? FkOAuthApp { get; set; }

    }
}
