/*
 * Maps one mailing-list member for display and editing. It combines the member's own fields with
 * its list's label, its list's validation mode and its tag names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Validation;
using QuaraNo.Common.Attributes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{

    public class MailingMemberModel
    {

        [MailingMemberField(MailingMemberFieldIndex.Id)]
        [EntityProjector(true)]
        public uint? Id { get; set; }

        [MailingMemberField(MailingMemberFieldIndex.FkMailinglist)]
        public uint? FkMailinglist { get; set; }

        [MailinglistField(MailingListFieldIndex.Label)]
        public string Mailinglist { get; set; }

        [Required()]
        [MailingMemberField(MailingMemberFieldIndex.Name)]
        public string Name { get; set; }

        /// <summary>
        /// Email carries both Required and CmsEmail, so it must be present and must also pass the
        /// CMS email check.
        /// </summary>
        [Required()]
        [MailingMemberField(MailingMemberFieldIndex.Email)]
        [CmsEmail()]
        public string Email { get; set; }

        [Required()]
        [MailingMemberField(MailingMemberFieldIndex.Aanhef)]
        public string Aanhef { get; set; }

        /// <summary>
        /// Proposed has no field attribute, unlike the properties around it.
        /// </summary>
        public string Proposed { get; set; }


        [MailingMemberField(MailingMemberFieldIndex.DateModified)]
        public DateTime? DateModified { get; set; }

        /// <summary>
        /// Validation comes from the list, not the member, so members of one list share the same
        /// value.
        /// </summary>
        [MailinglistField(MailingListFieldIndex.Validation)]
        public eMailinglistValidation? Validation { get; set; }

        [MailingMemberField(MailingMemberFieldIndex.Status)]
        public eMailingMemberStatus? State { get; set; }

        [MailingMemberField(MailingMemberFieldIndex.ErrorCount)]
        public int? ErrorCount { get; set; }

        /// <summary>
        /// Tags maps to the tag name field and can hold several names for one member.
        /// </summary>
        [TagField(TagFieldIndex.Name)]
        public List<string> Tags { get; set; }

    }
}
