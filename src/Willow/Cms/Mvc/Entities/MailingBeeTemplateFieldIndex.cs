using QuaraNo.Orm.Entities;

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
