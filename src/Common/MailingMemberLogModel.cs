/*
 * Models one mailing send log entry: every property carries an attribute naming its source field,
 * the send log for the first four properties and the mailing message for Subject.
 */
using System;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Common;

public class MailingMemberLogModel
{
    [EntityProjector(true)]
    [MailingSendlogField(MailingSendlogFieldIndex.Id)]
    public uint? Id { get; set; }
    [MailingSendlogField(MailingSendlogFieldIndex.DateCreated)]
    public DateTime? DateCreated { get; set; }
    [MailingSendlogField(MailingSendlogFieldIndex.State)]
    public MailingLogState? State { get; set; }
    [MailingSendlogField(MailingSendlogFieldIndex.FkMailingMessage)]
    public uint? FkMailingMessage { get; set; }
    [MailingMessageField(MailingMessageFieldIndex.Subject)]
    public string? Subject { get; set; }
}
