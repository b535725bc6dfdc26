/*
 * Carries an autoload request for mailing members. Optional list and template ids sit at the top
 * level, and the nested filter holds list ids, a text query, member states and two optional flags.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.Autoload;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingMemberAutoloadModel : AutoloadModel<MailingMemberAutoloadModel.MailingMemberFilter>
    {
        public uint? FkMailinglist { get; set; }
        public uint? FkMailingTemplate { get; set; }

        public class MailingMemberFilter
        {
            public List<uint> Mailinglist { get; set; }

            public String Query { get; set; }

            public List<eMailingMemberStatus> State { get; set; }

            public bool? ActiveListsOnly { get; set; }

            public bool? InvalidOnly { get; set; }
        }
    }
}
