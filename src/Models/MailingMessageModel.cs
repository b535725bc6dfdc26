/*
 * Maps a mailing message's stored fields, together with send counters and list selections that
 * have no mapping attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.Attributes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{

    public class MailingMessageModel
    {


        #region Gegevens

        /// <summary>
        /// Unlike the Id in the other models, this EntityProjector takes no argument.
        /// </summary>
        [MailingMessageField(MailingMessageFieldIndex.Id)]
        [EntityProjector]
        public uint? Id { get; set; }

        [MailingMessageField(MailingMessageFieldIndex.Subject)]
        public string Subject { get; set; }

        [MailingMessageField(MailingMessageFieldIndex.Status)]
        public eMailingMessageStatus? State { get; set; }

        [MailingMessageField(MailingMessageFieldIndex.Datecreated)]
        public DateTime? DateCreated { get; set; }

        [MailingMessageField(MailingMessageFieldIndex.DateModified)]
        public DateTime? DateModified { get; set; }

        #endregion

        #region Statistiek

        /// <summary>
        /// The counters carry no field attribute. They are nullable ints, so null means that no
        /// count was set.
        /// </summary>
        public int? CountMembers { get; set; }

        public int? CountSend { get; set; }

        public int? CountError { get; set; }

        public int? CountPending { get; set; }

        #endregion

        /// <summary>
        /// MailingLists holds only list ids, whereas AvailableLists holds full MailingListModel
        /// entries.
        /// </summary>
        public List<uint> MailingLists { get; set; }

        public List<MailingListModel> AvailableLists { get; set; }

    }
}
