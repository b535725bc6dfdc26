/*
 * Holds one row of the MailingMessageFields table: a message's subject, its two body texts, its
 * sender details, its tracking parameters and flags, and the key values it points to. Every
 * property reads with GetValue<T> and writes through the base indexer using the same field
 * descriptor, so each property's type has to match how its column is stored. Attributes on a few
 * properties add metadata: a last-modified marker, two named indexes and an obsolete marker that
 * turns any use into a compile error.
 */
using System;
using QuaraNo.Orm.Entities;
using QuaraNo.Cms.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    public class MailingMessageEntity : EntityBase
    {
        /// <summary>
        /// Passing MailingMessageFields.Table to the base constructor binds this instance to that
        /// table; all the descriptors used below come from the same MailingMessageFields class.
        /// </summary>
        public MailingMessageEntity() : base(MailingMessageFields.Table)
        { }

        public UInt32 Id
        {
            get { return GetValue<UInt32>(MailingMessageFields.Id.Field); }
            set { this[MailingMessageFields.Id.Field] = value; }
        }

        public UInt32? FkMailingTemplate
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkMailingTemplate.Field); }
            set { this[MailingMessageFields.FkMailingTemplate.Field] = value; }
        }

        /// <summary>
        /// The property name differs from its column: FkMailing reads and writes
        /// MailingMessageFields.FkMailinglist, so code that selects or filters by field descriptor
        /// has to use that name.
        /// </summary>
        public UInt32? FkMailing
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkMailinglist.Field); }
            set { this[MailingMessageFields.FkMailinglist.Field] = value; }
        }

        public UInt32? FkSmtpProfile
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkSmtpProfile.Field); }
            set { this[MailingMessageFields.FkSmtpProfile.Field] = value; }
        }

        public UInt32? FkAccount
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkAccount.Field); }
            set { this[MailingMessageFields.FkAccount.Field] = value; }
        }

        /// <summary>
        /// Subject, Message and MessagePlainText are separate columns; setting one of them does not
        /// change the others.
        /// </summary>
        public String Subject
        {
            get { return GetValue<String>(MailingMessageFields.Subject.Field); }
            set { this[MailingMessageFields.Subject.Field] = value; }
        }

        public String Message
        {
            get { return GetValue<String>(MailingMessageFields.Message.Field); }
            set { this[MailingMessageFields.Message.Field] = value; }
        }

        public String MessagePlainText
        {
            get { return GetValue<String>(MailingMessageFields.MessagePlainText.Field); }
            set { this[MailingMessageFields.MessagePlainText.Field] = value; }
        }

        /// <summary>
        /// MessageType is read as a non-nullable enum, whereas Status below is nullable and can
        /// hold no value at all.
        /// </summary>
        public eMailingMessageType MessageType
        {
            get { return GetValue<eMailingMessageType>(MailingMessageFields.MessageType.Field); }
            set { this[MailingMessageFields.MessageType.Field] = value; }
        }

        public eMailingMessageStatus? Status
        {
            get { return GetValue<eMailingMessageStatus?>(MailingMessageFields.Status.Field); }
            set { this[MailingMessageFields.Status.Field] = value; }
        }

        public DateTime? DateCreated
        {
            get { return GetValue<DateTime?>(MailingMessageFields.DateCreated.Field); }
            set { this[MailingMessageFields.DateCreated.Field] = value; }
        }

        /// <summary>
        /// EntityFieldLastModifiedIndex marks DateModified as this entity's last-modified field; it
        /// is the only property in the class that carries this marker.
        /// </summary>
        [EntityFieldLastModifiedIndex]
        public DateTime? DateModified
        {
            get { return GetValue<DateTime?>(MailingMessageFields.DateModified.Field); }
            set { this[MailingMessageFields.DateModified.Field] = value; }
        }

        /// <summary>
        /// Trackback, EmbedImages, Addtags and CssInline are bool? values with three states: true,
        /// false, or no value.
        /// </summary>
        public bool? Trackback
        {
            get { return GetValue<bool?>(MailingMessageFields.Trackback.Field); }
            set { this[MailingMessageFields.Trackback.Field] = value; }
        }

        public bool? EmbedImages
        {
            get { return GetValue<bool?>(MailingMessageFields.EmbedImages.Field); }
            set { this[MailingMessageFields.EmbedImages.Field] = value; }
        }

        public bool? Addtags
        {
            get { return GetValue<bool?>(MailingMessageFields.Addtags.Field); }
            set { this[MailingMessageFields.Addtags.Field] = value; }
        }

        /// <summary>
        /// The five Utm strings are stored as separate columns, and this class neither combines nor
        /// checks them.
        /// </summary>
        public String UtmSource
        {
            get { return GetValue<String>(MailingMessageFields.UtmSource.Field); }
            set { this[MailingMessageFields.UtmSource.Field] = value; }
        }

        public String UtmMedium
        {
            get { return GetValue<String>(MailingMessageFields.UtmMedium.Field); }
            set { this[MailingMessageFields.UtmMedium.Field] = value; }
        }

        public String UtmCampaign
        {
            get { return GetValue<String>(MailingMessageFields.UtmCampaign.Field); }
            set { this[MailingMessageFields.UtmCampaign.Field] = value; }
        }

        public String UtmTerm
        {
            get { return GetValue<String>(MailingMessageFields.UtmTerm.Field); }
            set { this[MailingMessageFields.UtmTerm.Field] = value; }
        }

        public String UtmContent
        {
            get { return GetValue<String>(MailingMessageFields.UtmContent.Field); }
            set { this[MailingMessageFields.UtmContent.Field] = value; }
        }

        /// <summary>
        /// Obsolete with error set to true makes any source reference to UrlOnlineView a compile
        /// error, while the property itself and its field mapping remain part of the type.
        /// </summary>
        [Obsolete("Please remove", true)]
        public String UrlOnlineView
        {
            get { return GetValue<String>(MailingMessageFields.UrlOnlineView.Field); }
            set { this[MailingMessageFields.UrlOnlineView.Field] = value; }
        }

        /// <summary>
        /// SenderName, SenderEmail and SenderReplyTo are plain strings with no format check in this
        /// class.
        /// </summary>
        public String SenderName
        {
            get { return GetValue<String>(MailingMessageFields.SenderName.Field); }
            set { this[MailingMessageFields.SenderName.Field] = value; }
        }

        public String SenderEmail
        {
            get { return GetValue<String>(MailingMessageFields.SenderEmail.Field); }
            set { this[MailingMessageFields.SenderEmail.Field] = value; }
        }

        public String SenderReplyTo
        {
            get { return GetValue<String>(MailingMessageFields.SenderReplyTo.Field); }
            set { this[MailingMessageFields.SenderReplyTo.Field] = value; }
        }

        /// <summary>
        /// EntityFieldIndex attaches the index name ix_domain to FkDomain; FkDomainDns below
        /// carries its own index name, ix_domain_dns.
        /// </summary>
        [EntityFieldIndex("ix_domain")]
        public UInt32? FkDomain
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkDomain.Field); }
            set { this[MailingMessageFields.FkDomain.Field] = value; }
        }

        [EntityFieldIndex("ix_domain_dns")]
        public UInt32? FkDomainDns
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkDomainDns.Field); }
            set { this[MailingMessageFields.FkDomainDns.Field] = value; }
        }

        public String ViewPath
        {
            get { return GetValue<String>(MailingMessageFields.ViewPath.Field); }
            set { this[MailingMessageFields.ViewPath.Field] = value; }
        }
        /// <summary>
        /// FkTemplate is a separate field from FkMailingTemplate above; each one reads and writes
        /// its own descriptor.
        /// </summary>
        public UInt32? FkTemplate
        {
            get { return GetValue<UInt32?>(MailingMessageFields.FkTemplate.Field); }
            set { this[MailingMessageFields.FkTemplate.Field] = value; }
        }

        public String Preheader
        {
            get { return GetValue<String>(MailingMessageFields.Preheader.Field); }
            set { this[MailingMessageFields.Preheader.Field] = value; }
        }

		public bool? CssInline
		{
            get { return GetValue<bool?>(MailingMessageFields.CssInline.Field); }
            set { this[MailingMessageFields.CssInline.Field] = value; }
        }
    }
}
