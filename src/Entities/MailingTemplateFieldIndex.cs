using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingTemplateEntity
    [EnumEntityFieldReference(typeof(MailingTemplateFields))]
    public enum MailingTemplateFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>Subject</summary>
        Subject,
        ///<summary>View</summary>
        View,
        ///<summary>SenderName</summary>
        SenderName,
        ///<summary>SenderEmail</summary>
        SenderEmail,
        ///<summary>SenderReply</summary>
        SenderReply,
        ///<summary>UtmSource</summary>
        UtmSource,
        ///<summary>UtmMedium</summary>
        UtmMedium,
        ///<summary>UtmCampaign</summary>
        UtmCampaign,
        ///<summary>UrlOnline</summary>
        UrlOnline,
        ///<summary>DateCreated</summary>
        DateCreated,
        ///<summary>DateModified</summary>
        DateModified,
        ///<summary>FkSmtpProfile</summary>
        FkSmtpProfile,
        ///<summary>FkDomain</summary>
        FkDomain,
        ///<summary>IncludeDomainAccounts</summary>
        IncludeDomainAccounts,
        ///<summary>CssInline</summary>
        CssInline,
        ///<summary>FkBeeTemplate</summary>
        FkBeeTemplate,
        ///<summary>Preheader</summary>
        Preheader,
        ///<summary>Generator Bee=1, View=2, Html=3</summary>
        Generator,
        ///<summary>DateRemoved</summary>
        DateRemoved
    }
}
