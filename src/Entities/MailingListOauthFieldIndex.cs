using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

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
