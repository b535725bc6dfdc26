using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingMemberTagEntity
    [EnumEntityFieldReference(typeof(MailingMemberTagFields))]
    public enum MailingMemberTagFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkMailingMember</summary>
        FkMailingMember,
        ///<summary>FkTag</summary>
        FkTag
    }
}
