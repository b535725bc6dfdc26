/*
 * Activity record labelled MailingListSubscription that holds one mailing-list member's event
 * data: nullable list and member keys, name, email, message id, tags, language and country.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Mailing;
using System.Collections.Generic;
using QuaraNo.Cms.Activities;

namespace QuaraNo.Cms.Mailing.Activities
{
    [ActivityLabel("MailingListSubscription")]
    public class MailingMemberActivity : ActivityBase<MailingMemberActivity>
    {
        public string Source { get; set; }

        /// <summary>
        /// Both keys are nullable, so either may be absent.
        /// </summary>
        public uint? FkMailinglist { get; set; }

        public uint? FkMailingMember { get; set; }

        public string Name { get; set; }
        public string Email { get; set; }
        public string MsgId { get; set; }
        public bool Existing { get; set; }
        public List<string> Tags { get; set; }
        public string Language { get; set; }
        public string Country { get; set; }

    }
}
