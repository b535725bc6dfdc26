using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingMessageListsEntity
    [EnumEntityFieldReference(typeof(MailingMessageListsFields))]
    public enum MailingMessageListsFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkCmsMailingMsg</summary>
        FkCmsMailingMsg,
        ///<summary>FkCmsMailing</summary>
        FkCmsMailing
    }
}
