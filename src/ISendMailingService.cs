/*
 * Contract for mailing sends. It covers checking a list, sending test, new or continued mailings,
 * counting and validating list members, listing members not yet sent to, and queueing the send
 * task.
 */
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Orm.Entities;
using System.Collections.Generic;
using Willow.Cms.Mvc.Entities;
using static QuaraNo.Cms.Mailing.SendMailingService;
using QuaraNo.Common.Convert;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.ApiService;
using QuaraNo.Cms.MonitorExecution;

namespace QuaraNo.Cms.Mailing
{
    public interface ISendMailingService
    {
        bool IsMailinglistValid(EntityHelper entityHelper, uint fkMailinglist);
        string SendTestMailing(CmsRequestContext requestContext, MailingDetailSendTestModel model);
        string SendNewMailing(CmsRequestContext requestContext, MailingDetailModel model);
        string SendContinueMailing(CmsRequestContext requestContext, MailingMessageModel model);

        int GetCountValidMailingListMember(EntityHelper entityHelper, List<uint> fkMailingLists);

        /// <summary>
        /// Two overloads: this one takes an EntityHelper from the caller, and the next takes none.
        /// </summary>
        int ValidateIncompleteMailingMembers(EntityHelper entityHelper, uint fkMailingMessage, List<uint> fkMailingLists);

        int ValidateIncompleteMailingMembers(uint fkMailingMessage, List<uint> fkMailingLists);

        List<MailingRecipientModel> GetUnsendMembers(EntityHelper entityHelper, uint fkMailingMessage, List<uint> fkMailingLists);

        /// <summary>
        /// SendMailingThreadService is the nested type made visible by the using static of
        /// SendMailingService.
        /// </summary>
        void QueueSendTask(CmsRequestContext requestContext, SendMailingThreadService sendmailThread);

        bool MailingTemplateHasInvalidMembers(uint fkMailingTemplate);



    }
}
