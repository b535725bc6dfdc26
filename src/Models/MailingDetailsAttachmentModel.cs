/*
 * Extends a temporary uploaded file with a template file id. It overrides Filename so that the
 * property maps to the template files' filename field.
 */
using System.ComponentModel.DataAnnotations;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Models;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingDetailsAttachmentModel : TemporaryUploadedFileModel
    {
        [EntityProjector(true)]
        [MailingTemplateFilesField(MailingTemplateFilesFieldIndex.Id)]
        public uint? Id { get; set; }

        [MailingTemplateFilesField(MailingTemplateFilesFieldIndex.Filename)]
        public override string Filename { get; set; }

    }
}
