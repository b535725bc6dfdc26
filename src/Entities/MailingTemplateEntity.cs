using System;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    /// <summary>
    /// Entity for one row of cms_mailing_template. Each property reads and writes the matching
    /// column through MailingTemplateFields, so adding a column needs a field there as well.
    /// </summary>
    public class MailingTemplateEntity : EntityBase
    {
        public MailingTemplateEntity() : base(MailingTemplateFields.Table)
        {
        }

        public uint Id
        {
            get { return GetValue<uint>(MailingTemplateFields.Id.Field); }
            set { this[MailingTemplateFields.Id.Field] = value; }
        }

        /// <summary>
        /// Forced domain for usage
        /// Needed when sending from this template
        /// </summary>
        public uint? FkDomain
        {
            get { return GetValue<uint?>(MailingTemplateFields.FkDomain.Field); }
            set { this[MailingTemplateFields.FkDomain.Field] = value; }
        }

        /// <summary>
        /// The foreign key of the SMTP profile, if set the mailing template is forced to this SMTP profile
        /// </summary>
        public uint? FkSmtpProfile
        {
            get { return GetValue<uint?>(MailingTemplateFields.FkSmtpProfile.Field); }
            set { this[MailingTemplateFields.FkSmtpProfile.Field] = value; }
        }

        /// <summary>
        /// Nullable, so a row can exist without a generator being set.
        /// </summary>
        public MailingTemplateGenerator? Generator
        {
            get { return GetValue<MailingTemplateGenerator?>(MailingTemplateFields.Generator.Field); }
            set { this[MailingTemplateFields.Generator.Field] = value; }
        }

        /// <summary>
        /// Is not required because there can still be a subject on the message
        /// </summary>
        public string Subject
        {
            get { return GetValue<string>(MailingTemplateFields.Subject.Field); }
            set { this[MailingTemplateFields.Subject.Field] = value; }
        }

        /// <summary>
        /// The view to use for rendering
        /// </summary>
        public string View
        {
            get { return GetValue<string>(MailingTemplateFields.View.Field); }
            set { this[MailingTemplateFields.View.Field] = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        public string SenderName
        {
            get { return GetValue<string>(MailingTemplateFields.SenderName.Field); }
            set { this[MailingTemplateFields.SenderName.Field] = value; }
        }

        /// <summary>
        /// Original as used by the user
        /// </summary>
        public string SenderEmail
        {
            get { return GetValue<string>(MailingTemplateFields.SenderEmail.Field); }
            set { this[MailingTemplateFields.SenderEmail.Field] = value; }
        }

        /// <summary>
        /// Whether the reply email messages need to be send to another email address
        /// </summary>
        public string SenderReply
        {
            get { return GetValue<string>(MailingTemplateFields.SenderReply.Field); }
            set { this[MailingTemplateFields.SenderReply.Field] = value; }
        }

        /// <summary>
        /// The three UTM values are each capped at 50 characters by
        /// MailingTemplateFields.Maxlength.
        /// </summary>
        public string UtmSource
        {
            get { return GetValue<string>(MailingTemplateFields.UtmSource.Field); }
            set { this[MailingTemplateFields.UtmSource.Field] = value; }
        }

        public string UtmMedium
        {
            get { return GetValue<string>(MailingTemplateFields.UtmMedium.Field); }
            set { this[MailingTemplateFields.UtmMedium.Field] = value; }
        }

        public string UtmCampaign
        {
            get { return GetValue<string>(MailingTemplateFields.UtmCampaign.Field); }
            set { this[MailingTemplateFields.UtmCampaign.Field] = value; }
        }

        public string UrlOnline
        {
            get { return GetValue<string>(MailingTemplateFields.UrlOnline.Field); }
            set { this[MailingTemplateFields.UrlOnline.Field] = value; }
        }

        /// <summary>
        /// Whether the e-mail number should also be sent to members from the same domain
        /// </summary>
        public bool? IncludeDomainAccounts
        {
            get { return GetValue<bool?>(MailingTemplateFields.IncludeDomainAccounts.Field); }
            set { this[MailingTemplateFields.IncludeDomainAccounts.Field] = value; }
        }

        /// <summary>
        /// Whether to inline the CSS in the HTML message (found in <head></head>)
        /// </summary>
        public bool? CssInline
        {
            get { return GetValue<bool?>(MailingTemplateFields.CssInline.Field); }
            set { this[MailingTemplateFields.CssInline.Field] = value; }
        }

        public DateTime? DateCreated
        {
            get { return GetValue<DateTime?>(MailingTemplateFields.DateCreated.Field); }
            set { this[MailingTemplateFields.DateCreated.Field] = value; }
        }

        public DateTime? DateModified
        {
            get { return GetValue<DateTime?>(MailingTemplateFields.DateModified.Field); }
            set { this[MailingTemplateFields.DateModified.Field] = value; }
        }

        /// <summary>
        /// The property name differs from its field: it maps to FkBeeTemplate, stored in column
        /// fk_template.
        /// </summary>
        public uint? FkTemplate
        {
            get { return GetValue<uint?>(MailingTemplateFields.FkBeeTemplate.Field); }
            set { this[MailingTemplateFields.FkBeeTemplate.Field] = value; }
        }

        /// <summary>
        /// Header text displayed preview inbox. Use only normal signs and so should not contain any html.
        /// </summary>
        public string Preheader
        {
            get { return GetValue<string>(MailingTemplateFields.Preheader.Field); }
            set { this[MailingTemplateFields.Preheader.Field] = value; }
        }

        /// <summary>
        /// A set value marks the template as removed. The row itself is kept, and the column is
        /// indexed so removed rows can be filtered.
        /// </summary>
        public DateTime? DateRemoved
        {
            get { return GetValue<DateTime?>(MailingTemplateFields.DateRemoved.Field); }
            set { this[MailingTemplateFields.DateRemoved.Field] = value; }
        }
    }
}
