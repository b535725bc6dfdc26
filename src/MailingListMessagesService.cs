/*
 * Reads mailing messages for admin views. GetOverview returns a page of messages with the newest
 * id first. Details loads one message with its linked mailing lists and send statistics. Details
 * runs every query on one EntityHelper and also passes it to ISendMailingService for the member
 * and pending counts, so all those reads share a helper that is disposed when Details returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing;

public class MailingListMessagesService
{
  public readonly ISendMailingService SendMailingService;

  public MailingListMessagesService(ISendMailingService sendMailingService)
  {
    SendMailingService = sendMailingService;
  }

  public List<MailingMessageModel> GetOverview(MessageOverviewAutoloadModel pager)
  {
    EntityProjector<MailingMessageModel> mailingMessageMapping = new EntityProjector<MailingMessageModel>()
      .Add(m => m.Id, MailingMessageFields.Id)
      .Add(m => m.Subject, MailingMessageFields.Subject)
      .Add(m => m.State, MailingMessageFields.Status)
      .Add(m => m.DateCreated, MailingMessageFields.DateCreated)
      .Add(m => m.DateModified, MailingMessageFields.DateModified);

    using EntityHelper entityHelper = EntityHelper.Create();
    Query query = new Query().SetTable<MailingMessageFields>()
      .AddGroupingAndFields(mailingMessageMapping)
      .UsePager(pager)
      .AddOrder(MailingMessageFields.Id, OrderByDirection.Desc);

    // The pager's Id is a template id here. When it is set, only messages built from that template
    // are listed; when it is null, every message is.
    if (pager.Id.HasValue)
    {
      query.AddCondition(MailingMessageFields.FkMailingTemplate == pager.Id.Value);
    }

    return mailingMessageMapping.Merge(entityHelper, query);
  }

  public MailingMessageModel Details(MailingMessageModel model)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    EntityProjector<MailingMessageModel> projector = EntityProjector<MailingMessageModel>.CreateFromModel();

    Query query = new Query().SetTable<MailingMessageFields>().AddCondition(MailingMessageFields.Id == model.Id)
      .AddGroupingAndFields(projector);

    // A missing message ends the call with an exception, so the lines below can rely on result and
    // its Id being set.
    MailingMessageModel result = projector.Merge(entityHelper, query).FirstOrDefault() ??
                                 throw new Exception($"Can't find mailingmessage");
    result.MailingLists = entityHelper.FetchListSingleField<uint>(MailingMessageListsFields.FkCmsMailing,
      MailingMessageListsFields.FkCmsMailingMsg == result.Id);
    // CountSend counts every log row for the message, failed rows included, while CountError
    // counts only failed rows. With 10 rows of which 2 failed, the result is 10 sent and 2 errors.
    result.CountSend = entityHelper.Count<MailingSendlogEntity>(MailingSendlogFields.FkMailingMessage == result.Id);
    result.CountError = entityHelper.Count<MailingSendlogEntity>(MailingSendlogFields.FkMailingMessage == result.Id &
                                                                 MailingSendlogFields.State ==
                                                                 MailingLogState.Failed);

    // With no linked lists, the member and pending counts are not fetched and keep whatever values
    // the projected model already has.
    if (result.MailingLists.IsEmpty() == false)
    {
      result.CountMembers = SendMailingService.GetCountValidMailingListMember(entityHelper, result.MailingLists);
      result.CountPending =
        SendMailingService.GetUnsendMembers(entityHelper, result.Id!.Value, result.MailingLists).Count;
    }

    // Fills AvailableLists with the id and label of the lists linked to this message.
    result.AvailableLists = entityHelper
      .FetchCollection<MailingListEntity>(MailingListFields.Id == result.MailingLists)
      .Select(l => new MailingListModel { Id = l.Id, Label = l.Label }).ToList();

    return result;
  }
}
