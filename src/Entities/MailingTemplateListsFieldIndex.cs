using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingTemplateListsEntity
    [EnumEntityFieldReference(typeof(MailingTemplateListsFields))]
    public enum MailingTemplateListsFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkMailingTemplate</summary>
        FkMailingTemplate,
        ///<summary>FkMailing</summary>
        FkMailing
    }
}
