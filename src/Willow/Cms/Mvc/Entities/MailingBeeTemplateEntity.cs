/*
 * Maps one template row to typed properties. Each getter reads the field's value from the base
 * entity by its MailingBeeTemplateFields descriptor, and each setter writes it through the
 * indexer. BeeService sets Label, Template and HtmlTemplate through these setters and then saves
 * only when IsDirty is set.
 */
using System;
using QuaraNo.Orm.Entities;

namespace Willow.Cms.Mvc.Entities
{
    /// <summary>
    /// A Bee editor template row in table cms_mailing_bee_template.
    /// </summary>
    public class MailingBeeTemplateEntity : EntityBase
    {
        /// <summary>
        /// Binds the entity to the table declared by MailingBeeTemplateFields, so a new instance is
        /// saved there.
        /// </summary>
        public MailingBeeTemplateEntity()
            : base(EntityFieldsBase<MailingBeeTemplateFields>.Table)
        {
        }

        public uint Id
        {
            get { return GetValue<uint>(MailingBeeTemplateFields.Id.Field); }
            set { this[MailingBeeTemplateFields.Id.Field] = value; }
        }

        public string Label
        {
            get { return GetValue<string>(MailingBeeTemplateFields.Label.Field); }
            set { this[MailingBeeTemplateFields.Label.Field] = value; }
        }

        public string Template
        {
            get { return GetValue<string>(MailingBeeTemplateFields.Template.Field); }
            set { this[MailingBeeTemplateFields.Template.Field] = value; }
        }

        /// <summary>
        /// Both dates are nullable. BeeService sets DateCreated only when it creates a row, and
        /// sets DateModified on each save that changes something.
        /// </summary>
        public DateTime? DateCreated
        {
            get { return GetValue<DateTime?>(MailingBeeTemplateFields.DateCreated.Field); }
            set { this[MailingBeeTemplateFields.DateCreated.Field] = value; }
        }

        public DateTime? DateModified
        {
            get { return GetValue<DateTime?>(MailingBeeTemplateFields.DateModified.Field); }
            set { this[MailingBeeTemplateFields.DateModified.Field] = value; }
        }

        public string HtmlTemplate
        {
            get { return GetValue<string>(MailingBeeTemplateFields.HtmlTemplate.Field); }
            set { this[MailingBeeTemplateFields.HtmlTemplate.Field] = value; }
        }
    }
}
