/*
 * Maps the core identity, domain, content and timestamp fields of a mailing template. Domain is
 * read from the domain name field, not from the template itself, and sits next to FkDomain.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.Attributes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{

    public class MailingDetailsBasicModel
    {

        [EntityProjector(true)]
        [MailingTemplateField(MailingTemplateFieldIndex.Id)]
        public uint? Id { get; set; }

        /// <summary>
        /// The property is nullable yet Required, so a missing value fails validation instead of
        /// quietly becoming zero.
        /// </summary>
        [Required()]
        [MailingTemplateField(MailingTemplateFieldIndex.FkDomain)]
        public uint? FkDomain { get; set; }

        [DomainField(DomainFieldIndex.Name)]
        public string Domain { get; set; }

        [Required()]
        [MailingTemplateField(MailingTemplateFieldIndex.Generator)]
        public MailingTemplateGenerator? Generator { get; set; }

        [Required()]
        [MailingTemplateField(MailingTemplateFieldIndex.Subject)]
        public string Subject { get; set; }

        /// <summary>
        /// DateCreated and DateModified are not nullable, so an unset value is DateTime.MinValue
        /// rather than null.
        /// </summary>
        [MailingTemplateField(MailingTemplateFieldIndex.DateCreated)]
        public DateTime DateCreated { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.DateModified)]
        public DateTime DateModified { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.View)]
        public string View { get; set; }

        [MailingTemplateField(MailingTemplateFieldIndex.FkBeeTemplate)]
        public uint? FkBeeTemplate { get; set; }

        /// <summary>
        /// DateRemoved is nullable, unlike the two dates above.
        /// </summary>
        [MailingTemplateField(MailingTemplateFieldIndex.DateRemoved)]
        public DateTime? DateRemoved { get; set; }

    }
}
