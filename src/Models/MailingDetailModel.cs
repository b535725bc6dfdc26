/*
 * Extends the basic mailing detail with send settings, tracking parameters, target mailing lists
 * and attachments. Each property's attribute ties it to a field of the mailing template, the
 * mailing list or the attachment projection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Models;
using QuaraNo.Common.Attributes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingDetailModel : MailingDetailsBasicModel
    {

        /// <summary>
        /// The property is nullable but Required, so validation rejects a detail that has no SMTP
        /// profile instead of falling back to zero.
        /// </summary>
        [Required()]
        [MailingTemplateField(MailingTemplateFieldIndex.FkSmtpProfile)]
        public uint? FkSmtpProfile { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.Preheader)]
        public string Preheader { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.UtmSource)]
        public string UtmSource { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.UtmMedium)]
        public string UtmMedium { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.UtmCampaign)]
        public string UtmCampaign { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.UrlOnline)]
        public string UrlOnline { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.IncludeDomainAccounts)]
        public bool? IncludeDomainAccounts { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.CssInline)]
        public bool? CssInline { get; set; }

        /// <summary>
        /// This property holds ids mapped through the list Id field, so one detail can point at
        /// several lists.
        /// </summary>
        [MailinglistField(MailingListFieldIndex.Id)]
        public List<uint> FkMailingLists { get; set; }

        /// <summary>
        /// Attachments are projected as nested models rather than read from a single field.
        /// </summary>
        [EntityProjector]
        public List<MailingDetailsAttachmentModel> Attachments { get; set; } 


    }
}
