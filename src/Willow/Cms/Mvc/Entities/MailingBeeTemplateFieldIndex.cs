using Entities.FactoryClasses;
using QuaraNo.Orm.DatabaseSpecific;
using QuaraNo.Orm.EntityClasses;
using QuaraNo.Orm.FactoryClasses;
using QuaraNo.Orm.HelperClasses;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Linq;

namespace Willow.Cms.Mvc.Entities
{
    // EntityType: MailingBeeTemplateEntity
    [EnumEntityFieldReference(typeof(MailingBeeTemplateFields))]
    public enum MailingBeeTemplateFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>Label</summary>
        Label,
        ///<summary>Template</summary>
        Template,
        ///<summary>DateCreated</summary>
        DateCreated,
        ///<summary>DateModified</summary>
        DateModified,
        ///<summary>HtmlTemplate</summary>
        HtmlTemplate
    }
}
