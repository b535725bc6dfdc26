/*
 * Entity for one file row belonging to a mailing template. Each property reads its column through
 * GetValue and writes it through the entity indexer, both keyed by the matching
 * MailingTemplateFilesFields field.
 */
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    public class MailingTemplateFilesEntity : EntityBase
    {
        public MailingTemplateFilesEntity() : base(MailingTemplateFilesFields.Table)
        {
        }

        /// <summary>
        /// Primary key of the file row. The getter reads it as a non-nullable uint.
        /// </summary>
        public uint Id
        {
            get { return GetValue<uint>(MailingTemplateFilesFields.Id.Field); }
            set { this[MailingTemplateFilesFields.Id.Field] = value; }
        }

        /// <summary>
        /// Template that owns this file. It may be null when no template is set.
        /// </summary>
        public uint? FkMailingTemplate
        {
            get { return GetValue<uint?>(MailingTemplateFilesFields.FkMailingTemplate.Field); }
            set { this[MailingTemplateFilesFields.FkMailingTemplate.Field] = value; }
        }

        /// <summary>
        /// Contains the name of the template (template.html).
        /// It's location is {basepath}/{filename}
        /// It's not possible to include sub directories.
        /// </summary>
        public string Filename
        {
            get { return GetValue<string>(MailingTemplateFilesFields.Filename.Field); }
            set { this[MailingTemplateFilesFields.Filename.Field] = value; }
        }

        /// <summary>
        /// Key of the file's mimetype row. It is nullable, so a file may be stored without one.
        /// </summary>
        public uint? FkMimetype
        {
            get { return GetValue<uint?>(MailingTemplateFilesFields.FkMimetype.Field); }
            set { this[MailingTemplateFilesFields.FkMimetype.Field] = value; }
        }
    }
}
