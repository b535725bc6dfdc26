/*
 * Entity for one link row between a mailing template and a mailing. All properties read and write
 * their columns through the MailingTemplateListsFields fields.
 */
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    public class MailingTemplateListsEntity : EntityBase
    {
        public MailingTemplateListsEntity() : base(MailingTemplateListsFields.Table)
        {
        }

        public uint Id
        {
            get { return GetValue<uint>(MailingTemplateListsFields.Id.Field); }
            set { this[MailingTemplateListsFields.Id.Field] = value; }
        }

        /// <summary>
        /// Nullable key of the linked template, so a row can exist before the link is filled in.
        /// </summary>
        public uint? FkMailingTemplate
        {
            get { return GetValue<uint?>(MailingTemplateListsFields.FkMailingTemplate.Field); }
            set { this[MailingTemplateListsFields.FkMailingTemplate.Field] = value; }
        }

        /// <summary>
        /// Bestemming
        /// </summary>
        public uint? FkMailing
        {
            get { return GetValue<uint?>(MailingTemplateListsFields.FkMailing.Field); }
            set { this[MailingTemplateListsFields.FkMailing.Field] = value; }
        }
    }
}
