/*
 * Sends one mailing message to a prepared recipient list and records the outcome per recipient and
 * for the whole run. The caller fills the argument properties (message, recipients, lists, SMTP
 * settings, attachments, campaign) and then calls Start. Start tracks progress in an activity
 * record, moves the mailing through Sending to Done, and hands the loop to RenderPerRecipient. For
 * each recipient, RenderPerRecipient writes a send-log row and calls RenderAndSendMessage in its
 * own service scope. RenderAndSendMessage prepares the unsubscribe link, renders the HTML and
 * plain-text bodies, and sends or skips depending on test run and environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Logging;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Portal.Links;
using QuaraNo.Cms.Portal.Mail;
using QuaraNo.Cms.Requests;
using QuaraNo.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Html;
using QuaraNo.Common.Mail;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Portal;

namespace QuaraNo.Cms.Mailing.Models;

public class SendMailingThreadService
{
    /// <summary>
    /// Passed to the mail view as the "isLocal" view-data entry; it defaults to true.
    /// </summary>
    public bool IsLocal { get; set; } = true;

    public readonly SendViewAsMessageService SendViewAsMessageService;
    public readonly IServiceScopeFactory ServiceScopeFactory;
    public readonly ApplicationLogging ApplicationLogging;
    public readonly CmsApplicationInfo ApplicationInfo;

    public SendMailingThreadService(IServiceScopeFactory serviceScopeFactory, SendViewAsMessageService sendViewAsMessageService, ApplicationLogging applicationLogging, CmsApplicationInfo applicationInfo)
    {
        SendViewAsMessageService = sendViewAsMessageService;
        ServiceScopeFactory = serviceScopeFactory;
        ApplicationLogging = applicationLogging;
        ApplicationInfo = applicationInfo;
    }

    #region arguments

    public bool TestRun { get; set; }
    public uint? FkMailingMessage { get; set; }
    public uint? FkDomain { get; set; }
    public uint? FkDomainDns { get; set; }
    public SmtpSettings SmtpSettings { get; set; }
    public MailingMessageEntity MailingMessage { get; set; }
    public List<SmtpFileModel> Attachments { get; set; }
    public List<MailingListEntity> Lists { get; set; }
    public List<MailingRecipientModel> Recipients { get; set; }
    public GoogleAnalyticsCampagne Campaign { get; set; }

    /// <summary>
    /// Excluded from data-contract serialization; Start renders with the request context's domain,
    /// not with these two properties.
    /// </summary>
    [IgnoreDataMember]
    public IDomainEntity Domain { get; set; }
    [IgnoreDataMember]
    public IDomainDnsEntity DomainDns { get; set; }

    #endregion

    /// <summary>
    /// Returns null when there are no recipients or a mailing status cannot be saved, and otherwise
    /// returns the counts. The activity is saved before anything else, so even an empty run leaves
    /// a record with Progress -1 and the error text.
    /// </summary>
    public SendStats Start(CmsRequestContext requestContext)
    {
        var activity = new SendMailingActivity() { Total = (!Recipients.IsEmpty() ? Recipients.Count : 0), Send = 0, Failed = 0, Progress = 0, FkMailing = MailingMessage.Id };
        activity.Save(requestContext);
        if (Recipients.IsEmpty())
        {
            activity.Progress = -1;
            activity.Error = "No recipience to send to";
            activity.Save(requestContext);

            // Only the in-memory mailing entity is marked Cancelled here; the method returns
            // before any sending.
            MailingMessage.Status = eMailingMessageStatus.Cancelled;
            return null;
        }

        var cntSend = 0;
        var cntFailed = 0;
        var cntHandled = 0;

        using (var entityHelper = EntityHelper.Create())
        {
            MailingMessage.Status = eMailingMessageStatus.Sending;
            var result = entityHelper.Save(MailingMessage);
            if (!result.OK)
            {
                requestContext.Logging().Log("SendMailing", "Can't update state of mailing to sending: " + result.Error);
                return null;
            }

            // The callback reads cntSend, cntFailed and cntHandled as they change, because
            // RenderPerRecipient receives them by ref and updates these same locals.
            var percentageDone = new ProgressPercentage(Recipients.Count);
            percentageDone.OnUpdate = (percentage) =>
            {
                activity.Progress = percentage;
                activity.Send = cntSend;
                activity.Failed = cntFailed;
                activity.Handled = cntHandled;
                activity.Save(requestContext);
            };

            RenderPerRecipient(requestContext.Domain, requestContext.DomainDns, entityHelper, percentageDone, ref cntSend, ref cntFailed, ref cntHandled);

            // This save happens after all messages have gone out, so a failure here returns null
            // even though sends were counted.
            MailingMessage.Status = eMailingMessageStatus.Done;
            if (!entityHelper.Save(MailingMessage).OK)
            {
                requestContext.Logging().Log("SendMailing", "Can't update state of mailing to done");
                return null;
            }

            activity.Send = cntSend;
            activity.Failed = cntFailed;
            activity.Handled = cntHandled;
            activity.Progress = 100;
            activity.Save(requestContext);
        }

        requestContext.Logging().Log("SendMailing", $"Done sending mailing {MailingMessage.Id}. Total of {cntSend} emails were send, {cntFailed} failed");

        GC.Collect();

        return new SendStats() { Send = cntSend, Failed = cntFailed, Handled = cntHandled };
    }

    public class SendStats
    {
        public int Send { get; set; }
        public int Failed { get; set; }
        public int Handled { get; set; }
    }

    /// <summary>
    /// Sending stops early only if a send-log row cannot be saved. That exception is thrown outside
    /// the per-recipient try and leaves Start without setting status Done.
    /// </summary>
    protected virtual void RenderPerRecipient(IDomainEntity domain, IDomainDnsEntity domainDns, EntityHelper entityHelper, ProgressPercentage percentageDone, ref int cntSend, ref int cntFailed, ref int cntHandled)
    {

        foreach (var member in Recipients)
        {
            // With no explicit origin, a recipient with an account is treated as Accounts, and any
            // other recipient as MailingList.
            var origin = member.Origin ?? (member.FkAccount.HasValue ? MailingRecipientOrigin.Accounts : MailingRecipientOrigin.MailingList);
            // The list is looked up only for list recipients; if no list matches, list is null and
            // the log gets no unsubscribe template.
            var list = (origin == MailingRecipientOrigin.MailingList ? Lists.FirstOrDefault(l => l.Id == member.FkMailinglist) : null);
            var mailingLog = new MailingSendlogEntity()
            {
                FkMailingMessage = MailingMessage.Id,
                DateCreated = DateTime.Now,
                Origin = origin,
                Name = member.Name.Max(MailingSendlogFields.Name),
                Email = member.Email,
                Aanhef = (member.Aanhef ?? member.Name).Max(MailingSendlogFields.Aanhef),
                Validation = member.ListValidation,
                UnsubscribeUrl = list?.UnsubscribeTemplate

            };

            switch (mailingLog.Origin)
            {
                case MailingRecipientOrigin.Manual:
                    break;

                case MailingRecipientOrigin.MailingList:
                    mailingLog.FkMailingMember = member.FkMailingMember;
                    break;

                case MailingRecipientOrigin.Accounts:
                    mailingLog.FkAccount = member.FkAccount;
                    break;
            }

            // The check runs before this recipient's log is saved, so only later repeats of an
            // address match. For recipients A, B, A, the third finds the first A's row and becomes
            // Duplicate. Rows from earlier runs of the same message id also count.
            var isDuplicate = entityHelper.Count<MailingSendlogEntity>(MailingSendlogFields.Email == mailingLog.Email & MailingSendlogFields.FkMailingMessage == MailingMessage.Id) > 0;
            if (isDuplicate)
                mailingLog.State = MailingLogState.Duplicate;

            // Saving now creates the row that the duplicate check of later recipients relies on;
            // the second save below stores MsgId and the final state.
            mailingLog.Save(entityHelper);

            try
            {

                // Each recipient is rendered in a fresh scope and local request context bound to
                // the given domain, so services resolved while rendering one recipient are not
                // shared with the next.
                using (var scope = ServiceScopeFactory.CreateScope())
                using (var localRequestContext = scope.CreateLocalRequestContext(domain, domainDns))
                {
                    var httpContextAccessor = localRequestContext.GetService<IHttpContextAccessor>();
                    httpContextAccessor.HttpContext = null; // To be sure

                    // A duplicate throws inside this call and so ends up counted as Failed; its
                    // log keeps state Duplicate.
                    if (this.RenderAndSendMessage(localRequestContext, mailingLog, list, this.MailingMessage, member, isDuplicate))
                    {
                        cntSend++;
                    }
                    // Reached only without an exception, so handled and failed never count the
                    // same recipient, while a skipped or test-run message counts as handled but
                    // not as sent.
                    cntHandled++;
                }
            }
            catch (Exception ex)
            {
                // Breaks into an attached debugger on a failing recipient; without a debugger the
                // failure is only logged.
                if (Debugger.IsAttached) {
                    Debugger.Break();
                }
                cntFailed++;
                ApplicationLogging.Log("SendMailing", ex);
                mailingLog.State = isDuplicate ? MailingLogState.Duplicate : MailingLogState.Failed;
            }

            if (entityHelper.Save(mailingLog) == false)
                throw new Exception("Cant save sendlog for " + member.Email);

            // Progress follows every recipient done, handled or failed.
            percentageDone.SetValue(cntHandled + cntFailed);
        }
    }
    /// <summary>
    /// Returns true only when the SMTP service was actually called; the log state becomes OK on
    /// every path that does not throw.
    /// </summary>
    protected virtual bool RenderAndSendMessage(CmsRequestContext requestContext, MailingSendlogEntity mailingLog, MailingListEntity mailingList, MailingMessageEntity mailingMessage, MailingRecipientModel member, bool isDuplicate)
    {
        if (isDuplicate)
            throw new Exception("Won't send cause address " + mailingLog.Email + " is already in list");

        var result = false;

        // Must run before RenderHtml, because the log entity is the view model and the view reads
        // the campaign and unsubscribe URL set here.
        PrepareMessage(requestContext, mailingLog, mailingList, mailingMessage);

        var html = RenderHtml(requestContext, mailingLog, mailingList, mailingMessage);
        var plainText = RenderPlainText(requestContext, mailingLog, mailingList, mailingMessage, html);

        // The plain text is already derived from the HTML above; an empty HTML still throws here
        // and so counts as failed.
        if (string.IsNullOrEmpty(html))
            throw new Exception("Html message is empty");

        if (TestRun)
        {
            // A test run records a "test-" message id and returns false, so the recipient is
            // handled but not counted as sent.
            mailingLog.MsgId = "test-" + DateTime.Now.ToTimestamp();
        }
        else
        {
            var smtpService = requestContext.GetService<ISmtpService>();

            var applicationEnvironment = ApplicationInfo.ApplicationProfile;


            if (applicationEnvironment == CmsApplicationProfile.Production)
            {
                mailingLog.MsgId = smtpService.SendMessage(SmtpSettings, new SmtpMessageModel()
                {
                    To = new List<string>() { new MailAddress(member.Email, member.Name).ToString() },
                    Subject = mailingMessage.Subject,
                    BodyHtml = html,
                    BodyPlain = plainText,
                    Unsubscribe = string.IsNullOrEmpty(mailingLog.UnsubscribeUrl) ? null : mailingLog.UnsubscribeUrl,
                    Files = Attachments.IsEmpty() ? null : Attachments
                });
                result = true;
            }
            else
            {
                // On test environments messages are only sent to internal test addresses, with [ApplicationEnvironment] added to the subject
                if (member.Email.Contains("mailtest.example"))
                {
                    mailingLog.MsgId = smtpService.SendMessage(SmtpSettings, new SmtpMessageModel()
                    {
                        To = new List<string>() { new MailAddress(member.Email, member.Name).ToString() },
                        Subject = $"[{applicationEnvironment}] {mailingMessage.Subject}",
                        BodyHtml = html,
                        BodyPlain = plainText,
                        Unsubscribe = string.IsNullOrEmpty(mailingLog.UnsubscribeUrl) ? null : mailingLog.UnsubscribeUrl,
                        Files = Attachments.IsEmpty() ? null : Attachments
                    });
                    result = true;
                }
                else { 
                    // The recipient gets no mail, but the log still ends in state OK with this
                    // note as its message id.
                    mailingLog.MsgId = $"Not send due not being in production";
                }
            }
        }

        mailingLog.State = MailingLogState.OK;
        return result;
    }

    /// <summary>
    /// Always returns null; its effect is on the log entity. When the list has no unsubscribe
    /// template, UnsubscribeUrl keeps the value RenderPerRecipient gave it, and an empty value is
    /// then sent as null.
    /// </summary>
    public virtual string PrepareMessage(CmsRequestContext requestContext, MailingSendlogEntity entity, MailingListEntity mailingList, MailingMessageEntity mailingMessage)
    {
        var urlHelper = requestContext.GetService<IUrlHelper>();

        entity.Campagne = this.Campaign;
        entity.UnsubscribePathTemplate = mailingList?.UnsubscribeTemplate;
        if (!string.IsNullOrEmpty(entity.UnsubscribePathTemplate))
        {
            var unsubscribeVirtualPath = MailingPathHelpers.UnsubscribeVirtualPath(requestContext, entity);
            // The relative unsubscribe path is turned into a canonical absolute URL with the
            // campaign passed along.
            entity.UnsubscribeUrl = urlHelper.Canonical(requestContext, unsubscribeVirtualPath, Campaign);
        }

        return null;
    }

    public virtual string RenderPlainText(CmsRequestContext requestContext, MailingSendlogEntity entity, MailingListEntity mailingList, MailingMessageEntity mailingMessage, string html)
    {
        return new HtmlToText().Convert(html);
    }

    public virtual string RenderHtml(CmsRequestContext requestContext, MailingSendlogEntity entity, MailingListEntity mailingList, MailingMessageEntity mailingMessage)
    {
        var viewRenderService = requestContext.GetService<IViewRenderService>();
        var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary())
        {
            Model = entity
        };
        viewData.Add("isLocal", IsLocal);

        // Uses the action context from the CMS factory when it has one, and otherwise resolves
        // ActionContext directly from the request's services.
        var actionContext = requestContext.GetService<ICmsActionContextFactory>().ActionContext ?? requestContext.GetService<ActionContext>();

        var result = viewRenderService.RenderToString(actionContext, mailingMessage.ViewPath, entity, viewData);
        // CSS is moved inline only when CssInline is exactly true; null or false returns the
        // rendered HTML unchanged.
        return mailingMessage.CssInline != true ? result : this.SendViewAsMessageService.MoveCssInline(result);
    }

}
