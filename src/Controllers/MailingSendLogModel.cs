/*
 * View model that projects selected send-log columns (id, name, email, state and creation date).
 * Each property is bound by attribute to its MailingSendlogFieldIndex field.
 */
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using QuaraNo.Common.Extensions;
using Willow.Cms.Mvc.Entities;
using QuaraNo.Common.Convert;

namespace QuaraNo.Cms.Mailing.Controllers
{
    public class MailingSendLogModel
    {
        /// <summary>
        /// Only Id carries EntityProjector(true) as well as its field binding.
        /// </summary>
        [EntityProjector(true)]
        [MailingSendlogField(MailingSendlogFieldIndex.Id)]
        public uint? Id { get; set; }

        [MailingSendlogField(MailingSendlogFieldIndex.Name)]
        public string Name { get; set; }

        [MailingSendlogField(MailingSendlogFieldIndex.Email)]
        public string Email { get; set; }

        /// <summary>
        /// Typed as MailingLogState (Failed, OK, Duplicate).
        /// </summary>
        [MailingSendlogField(MailingSendlogFieldIndex.State)]
        public MailingLogState? State { get; set; }

        [MailingSendlogField(MailingSendlogFieldIndex.DateCreated)]
        public DateTime? DateCreated { get; set; }

    }






}
