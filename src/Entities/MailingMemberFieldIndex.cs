using Entities.FactoryClasses;
using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.DatabaseSpecific;
using QuaraNo.Orm.EntityClasses;
using QuaraNo.Orm.FactoryClasses;
using QuaraNo.Orm.HelperClasses;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Linq;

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
