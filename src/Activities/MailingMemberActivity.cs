using QuaraNo.Cms.Calendar;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.ContentManager;
using QuaraNo.Cms.ContentManager.Common;
using QuaraNo.Cms.Cookies;
using QuaraNo.Cms.Mailing;
using QuaraNo.Cms.Messaging;
using QuaraNo.Cms.Tag;
using QuaraNo.Orm.DatabaseSpecific;
using QuaraNo.Orm.Dynamic;
using QuaraNo.Orm.EntityClasses;
using QuaraNo.Orm.FactoryClasses;
using QuaraNo.Orm.HelperClasses;
using QuaraNo.Orm.Linq;
using System.Collections.Generic;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common.Services;

namespace QuaraNo.Cms.Mailing.Activities
{
    /// <summary>
    /// The label string names the activity type; changing it separates new records from ones
    /// already stored under the old label.
    /// </summary>
    [ActivityLabel("MailingListSubscription")]
    public class MailingMemberActivity : ActivityBase<MailingMemberActivity>
    {
        public string Source { get; set; }

        public uint? FkMailinglist { get; set; }

        public uint? FkMailingMember { get; set; }

        public string Name { get; set; }
        public string Email { get; set; }
        public string MsgId { get; set; }
        /// <summary>
        /// Records whether the address was already a member when the subscription activity was
        /// logged.
        /// </summary>
        public bool Existing { get; set; }
        public List<string> Tags { get; set; }
        public string Language { get; set; }
        public string Country { get; set; }

    }
}
