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
