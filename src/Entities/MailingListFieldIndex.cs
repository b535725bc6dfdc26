/*
 * Field index of the mailing list entity, tied to MailingListFields through
 * EnumEntityFieldReference. Values start at 1 and count up in declaration order, so each member's
 * number depends on its position.
 */
using Willow.Cms.Mvc.Entities;
using QuaraNo.Orm.Entities;
using System;

namespace QuaraNo.Cms.Mailing.Entities
{
    // EntityType: MailingListEntity
    [EnumEntityFieldReference(typeof(MailingListFields))]
    public enum MailingListFieldIndex : int
    {
        ///<summary>Id</summary>
        Id = 1,
        /// <summary> ### OBSOLETE --- PLEASE REMOVE ### </summary>
        [Obsolete("Please remove", true)]
        Description,
        ///<summary>FkAccountOwner</summary>
        FkAccountOwner,
        ///<summary>AddrSender</summary>
        AddrSender,
        ///<summary>Validation</summary>
        Validation,
        ///<summary>FkDomain</summary>
        FkDomain,
        ///<summary>DateCreated</summary>
        DateCreated,
        ///<summary>DateModified</summary>
        DateModified,
        ///<summary>AddrSendername</summary>
        AddrSendername,
        ///<summary>OptInMessageSubject</summary>
        OptInMessageSubject,
        ///<summary>OptInMessageBody</summary>
        OptInMessageBody,
        ///<summary>AddrReplyto</summary>
        AddrReplyto,
        ///<summary>FkMailingTemplate</summary>
        FkMailingTemplate,
        ///<summary>IncludeDomainAccounts</summary>
        IncludeDomainAccounts,
        ///<summary>Label</summary>
        Label,
        ///<summary>MonitorSubscriptions</summary>
        MonitorSubscriptions,
        ///<summary>FkDomainSmtpProfile</summary>
        FkDomainSmtpProfile,
        ///<summary>ConfirmPath</summary>
        ConfirmPath,
        ///<summary>UnsubscribeTemplate</summary>
        UnsubscribeTemplate,
        /// <summary>
        /// Marked obsolete with error, so no code can use it, yet it still holds value 20; taking
        /// it out would move FkAuthorization from 21 to 20 and DateRemoved from 22 to 21.
        /// </summary>
        [Obsolete("Please remove", true)]
        Development,
        ///<summary>FkAuthorization</summary>
        FkAuthorization,
        /// <summary>
        /// Last member, with value 22.
        /// </summary>
        DateRemoved
    }
}
