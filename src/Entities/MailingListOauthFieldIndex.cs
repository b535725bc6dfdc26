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
    // EntityType: MailingListOauthEntity
    [EnumEntityFieldReference(typeof(MailingListOauthFields))]
    public enum MailingListOauthFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkCmsMailing</summary>
        FkCmsMailing,
        ///<summary>FkCmsOauthAccessToken</summary>
        FkCmsOauthAccessToken,
        ///<summary>DateModified</summary>
        DateModified
    }
}
