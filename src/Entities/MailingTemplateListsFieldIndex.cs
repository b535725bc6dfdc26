using Willow.Cms.Mvc.Entities;
using Entities.FactoryClasses;
using QuaraNo.Orm.DatabaseSpecific;
using QuaraNo.Orm.EntityClasses;
using QuaraNo.Orm.FactoryClasses;
using QuaraNo.Orm.HelperClasses;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Linq;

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
