using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingMemberEntity
    [EnumEntityFieldReference(typeof(MailingMemberFields))]
    public enum MailingMemberFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkMailinglist</summary>
        FkMailinglist,
        ///<summary>DateCreated</summary>
        DateCreated,
        ///<summary>Status</summary>
        Status,
        ///<summary>DateModified</summary>
        DateModified,
        ///<summary>Name</summary>
        Name,
        ///<summary>Email</summary>
        Email,
        ///<summary>ErrorCount</summary>
        ErrorCount,
        ///<summary>Aanhef</summary>
        Aanhef,
        ///<summary>FkActivity</summary>
        FkActivity
    }
}
