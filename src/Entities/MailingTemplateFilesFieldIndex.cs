using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingTemplateFilesEntity
    [EnumEntityFieldReference(typeof(MailingTemplateFilesFields))]
    public enum MailingTemplateFilesFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkMailingTemplate</summary>
        FkMailingTemplate,
        ///<summary>Filename</summary>
        Filename,
        ///<summary>FkMimetype</summary>
        FkMimetype
    }
}
