using QuaraNo.Orm.Entities;
using System;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingMessageEntity
    [EnumEntityFieldReference(typeof(MailingMessageFields))]
    public enum MailingMessageFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        ///<summary>FkModMailing</summary>
        FkModMailing,
        ///<summary>FkPassport</summary>
        FkPassport,
        ///<summary>Subject</summary>
        Subject,
        ///<summary>Msg</summary>
        Msg,
        ///<summary>MsgType</summary>
        MsgType,
        ///<summary>Status</summary>
        Status,
        ///<summary>Datecreated</summary>
        Datecreated,
        ///<summary>DateModified</summary>
        DateModified,
        ///<summary>Trackback</summary>
        Trackback,
        ///<summary>Embedimg</summary>
        Embedimg,
        ///<summary>Addtags</summary>
        Addtags,
        ///<summary>Altplaintxt</summary>
        Altplaintxt,
        ///<summary>UtmSource</summary>
        UtmSource,
        ///<summary>UtmMedium</summary>
        UtmMedium,
        ///<summary>UtmCampaign</summary>
        UtmCampaign,
        ///<summary>UtmTerm</summary>
        UtmTerm,
        ///<summary>UtmContent</summary>
        UtmContent,
        ///<summary> ### OBSOLETE --- PLEASE REMOVE ### </summary>
        [Obsolete]
        UrlOnlineView,
        ///<summary>FkMailingTemplate</summary>
        FkMailingTemplate,
        ///<summary>SenderEmail</summary>
        SenderEmail,
        ///<summary>SenderName</summary>
        SenderName,
        ///<summary>SenderReplyTo</summary>
        SenderReplyTo,
        ///<summary>ViewPath</summary>
        ViewPath,
        ///<summary>FkDomain</summary>
        FkDomain,
        ///<summary>FkDomainDns</summary>
        FkDomainDns,
        ///<summary>FkSmtpProfile</summary>
        FkSmtpProfile,
        ///<summary>CssInline</summary>
        CssInline,
        ///<summary>FkTemplate</summary>
        FkTemplate,
        ///<summary>Preheader</summary>
        Preheader
    }

}
