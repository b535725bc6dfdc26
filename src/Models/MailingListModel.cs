/*
 * Maps a mailing list's settings for editing. Data-annotation rules decide which fields a list
 * needs in order to be valid, and some of those rules depend on the chosen validation mode.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.Attributes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{

    public class MailingListModel
    {

        [MailinglistField(MailingListFieldIndex.Id)]
        [EntityProjector(true)]
        public uint? Id { get; set; }

        [Required()]
        [MailinglistField(MailingListFieldIndex.Label)]
        public string Label { get; set; }

        /// <summary>
        /// BindNever keeps MemberCount out of model binding, so a posted form cannot set it. It is
        /// a string rather than a number.
        /// </summary>
        [BindNever()]
        public string MemberCount { get; set; }

        [Required()]
        [MailinglistField(MailingListFieldIndex.Validation)]
        public eMailinglistValidation? Validation { get; set; }

        [MailinglistField(MailingListFieldIndex.FkAccountOwner)]
        public uint? FkAccountOwner { get; set; }

        /// <summary>
        /// RequiredIf makes the domain mandatory only when Validation is DoubleOpt. For any other
        /// validation mode it may stay null.
        /// </summary>
        [RequiredIf("Validation",eMailinglistValidation.DoubleOpt)]
        [MailinglistField(MailingListFieldIndex.FkDomain)]
        public uint? FkDomain { get; set; }

        /// <summary>
        /// Domain is the domain name field, not a column of the list.
        /// </summary>
        [DomainField(DomainFieldIndex.Name)]
        public string Domain { get; set; }


        /// <summary>
        /// This uses the same rule as FkDomain, so a DoubleOpt list also needs an SMTP profile id.
        /// </summary>
        [RequiredIf("Validation", eMailinglistValidation.DoubleOpt)]
        [MailinglistField(MailingListFieldIndex.FkDomainSmtpProfile)]
        public uint? FkDomainSmtpProfile { get; set; }

        [MailinglistField(MailingListFieldIndex.FkAuthorization)]
        public uint? FkAuthorization { get; set; }

        [MailinglistField(MailingListFieldIndex.OptInMessageBody)]
        public string OptInMessageBody { get; set; }

        [MailinglistField(MailingListFieldIndex.OptInMessageSubject)]
        public string OptInMessageSubject { get; set; }

        [MailinglistField(MailingListFieldIndex.ConfirmPath)]
        public string ConfirmPath { get; set; }

        /// <summary>
        /// UnsubscribeTemplate is Required whatever the validation mode, whereas the opt-in
        /// subject, body and confirm path stay optional.
        /// </summary>
        [Required()]
        [MailinglistField(MailingListFieldIndex.UnsubscribeTemplate)]
        public string UnsubscribeTemplate { get; set; }


        [MailinglistField(MailingListFieldIndex.MonitorSubscriptions)]
        public bool? MonitorSubscriptions { get; set; }

        [MailinglistField(MailingListFieldIndex.DateRemoved)]
        public DateTime? DateRemoved { get; set; }

    }
}
