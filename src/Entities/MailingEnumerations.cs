/*
 * Int-backed enumerations for mailing log and send states, recipient origins, template generators,
 * member and message statuses, message types and list validation.
 */
using QuaraNo.Common;
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
    /// <summary>
    /// These numbers differ from eMailingSendLogStatus: here Failed is 1, while there Failed is 2
    /// and 1 means Send.
    /// </summary>
    public enum MailingLogState : int
    {
        Failed = 1,
        OK = 2,
        Duplicate = 3
    }

    public enum MailingRecipientOrigin : int
    {
        MailingList = 1,
        Accounts = 2,
        Manual = 3
    }

    public enum MailingTemplateGenerator : int
    {
        Bee = 1,
        /// <summary>
        /// View and Html are marked obsolete with error set, so any code naming them fails to
        /// compile; only Bee stays usable.
        /// </summary>
        [Obsolete("Mailing only supports BEE now", true)]
        View = 2,
        [Obsolete("Mailing only supports BEE now", true)]
        Html = 3
    }

    public enum eMailingMemberStatus : int
    {
        [EnumDefaultValue]
        Pending = 0,
        Confirmed = 1,
        Unsubscribed = 2,
        Deleted = 3
    }

    public enum eMailingMessageStatus : int
    {
        [EnumDefaultValue]
        Draft = 0,
        Pending = 1,
        Sending = 2,
        Done = 3,
        Cancelled = 4
    }

    public enum eMailingMessageType : int
    {
        [EnumDefaultValue]
        Text = 0,
        Html = 1
    }

    public enum eMailingSendLogStatus : int
    {
        [EnumDefaultValue]
        Pending = 0,
        Send = 1,
        Failed = 2,
        Duplicate = 3
    }

    /// <summary>
    /// NoValidation starts at 1, so default(eMailinglistValidation) is 0, which matches none of its
    /// members.
    /// </summary>
    public enum eMailinglistValidation : int
    {
        [EnumDefaultValue]
        [EnumAlternativeNames("No validation")]
        NoValidation = 1,
        [EnumAlternativeNames("Double-opt")]
        DoubleOpt = 2
    }
}
