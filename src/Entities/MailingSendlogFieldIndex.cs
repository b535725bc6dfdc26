using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingSendlogEntity
    [EnumEntityFieldReference(typeof(MailingSendlogFields))]
    public enum MailingSendlogFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkMailingMessage</summary>
        FkMailingMessage,
        ///<summary>FkMailingMember</summary>
        FkMailingMember,
        ///<summary>DateCreated</summary>
        DateCreated,
        ///<summary>Trackback</summary>
        Trackback,
        ///<summary>Ip</summary>
        Ip,
        ///<summary>Origin</summary>
        Origin,
        ///<summary>FkAccount</summary>
        FkAccount,
        ///<summary>Email</summary>
        Email,
        ///<summary>Name</summary>
        Name,
        ///<summary>FkUseragent</summary>
        FkUseragent,
        ///<summary>FkSession</summary>
        FkSession,
        ///<summary>State</summary>
        State,
        ///<summary>MsgId</summary>
        MsgId,
        ///<summary>Unsubscribed</summary>
        Unsubscribed,
        ///<summary>Aanhef</summary>
        Aanhef,
        ///<summary>Validation</summary>
        Validation
    }
}
