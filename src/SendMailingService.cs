/*
 * Creates a mailing message, or reloads a saved one, checks it, and queues it to be sent in the
 * background. Each public send method follows the same order: open a transaction, build a
 * MailingMessageContainer, turn it into a configured SendMailingThreadService through
 * ValidateAndCreateMailingThread, commit, then call QueueSendTask. The queued action, sendMailing,
 * looks up the domain and DNS entities in the caches and runs the thread inside a new service
 * scope. Recipients are confirmed members with salutation, name and email set, on lists that are
 * not removed, and with no send-log row for this message yet.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Logging;
using QuaraNo.Cms.Media;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.MonitorExecution;
using QuaraNo.Cms.Portal.Mail;
using QuaraNo.Cms.Requests;
using QuaraNo.Cms.Smtp;
using QuaraNo.Common.Mail;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing;

/// <summary>
/// Only the constructor assigns the fields, so all collaborators are fixed per instance. The queued
/// send work reads them later, after the request that queued it has ended.
/// </summary>
public class SendMailingService : ISendMailingService
{
    public readonly ICmsMonitorExecutionService MonitorExecutionService;
    public readonly IServiceScopeFactory ServiceScopeFactory;
    /// <summary>
    /// In-memory collections that sendMailing searches by id, so the background task needs no
    /// database call to find the domain and DNS records.
    /// </summary>
    public readonly EntityCollectionCache<DomainEntity> DomainEntityCache;
    public readonly EntityCollectionCache<DomainDnsEntity> DomainDnsEntityCache;
    public readonly SendViewAsMessageService SendViewAsMessageService;
    public readonly SendMailingOptions SendMailingOptions;
    public readonly MailingDetailService MailingDetailService;
    public readonly ApplicationLogging Logging;
    public readonly MimetypeHelper MimetypeService;

    public SendMailingService(
        ICmsMonitorExecutionService monitorExecutionService,
        IServiceScopeFactory serviceScopeFactory,
        EntityCollectionCache<DomainEntity> domainEntityCache,
        EntityCollectionCache<DomainDnsEntity> domainDnsEntityCache,
        SendViewAsMessageService sendViewAsMessageService,
        MailingDetailService mailingDetailService,
        SendMailingOptions sendMailingOptions,
        ApplicationLogging logging,
        MimetypeHelper mimetypeHelper
    )
    {
        MimetypeService = mimetypeHelper;
        MailingDetailService = mailingDetailService;
        DomainEntityCache = domainEntityCache;
        DomainDnsEntityCache = domainDnsEntityCache;
        SendViewAsMessageService = sendViewAsMessageService;
        SendMailingOptions = sendMailingOptions;
        MonitorExecutionService = monitorExecutionService;
        ServiceScopeFactory = serviceScopeFactory;
        Logging = logging;
    }

    /// <summary>
    /// Never returns false. It throws when the list is missing, has an empty UnsubscribeTemplate or
    /// has no Validation value. Callers such as SyncMailingLists ignore the result and rely on the
    /// exception.
    /// </summary>
    public virtual bool IsMailinglistValid(EntityHelper entityHelper, uint fkMailinglist)
    {
        var mailinglist = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == fkMailinglist);
        if (!mailinglist.Exists())
        {
            throw new Exception($"Mailinglist {fkMailinglist} doesn't exist");
        }

        if (string.IsNullOrEmpty(mailinglist.UnsubscribeTemplate))
        {
            throw new Exception($"Mailinglist {mailinglist.Label} is missing the UnsubscribeTemplate");
        }

        if (!mailinglist.Validation.HasValue)
        {
            throw new Exception($"Mailinglist {mailinglist.Label} is missing its validation setting");
        }

        return true;
    }

    /// <summary>
    /// Builds a new mailing from the model with the subject prefix. It then replaces the recipients
    /// found on the mailing lists with a single recipient for the current account. The
    /// recipient-empty check used by the other send methods is therefore not needed here.
    /// </summary>
    public virtual string SendTestMailing(CmsRequestContext requestContext, MailingDetailSendTestModel model)
    {
        using var entityHelper = EntityHelper.Create();
        entityHelper.Transaction();
        var mailingMessageContainer = CreateTestMailing(entityHelper, requestContext, model);
        var sendMailingThread = ValidateAndCreateMailingThread(entityHelper, requestContext, mailingMessageContainer);

        // The request must carry an account, because it supplies the salutation, the account id
        // and the fallback address.
        var account = requestContext.Account!;

        sendMailingThread.Attachments = GetAttachmentsForTemplate(entityHelper, mailingMessageContainer.MailingMessage);
        sendMailingThread.Recipients = new List<MailingRecipientModel>
        {
            new()
            {
                Aanhef = "Beste " + account.Name,
                Name = model?.Email ?? account.Name,
                Email = model?.Email ?? account.Email,
                Origin = MailingRecipientOrigin.Accounts,
                FkAccount = account.Id
            }
        };
        // Commit runs only after every check and save has succeeded. Any exception thrown earlier
        // leaves the helper to be disposed without a commit, and no task is queued.
        entityHelper.Commit();
        QueueSendTask(requestContext, sendMailingThread);
        // Success is reported as the string "true". Every failure surfaces as an exception.
        return "true";
    }

    /// <summary>
    /// The message is created with status Pending, and the default overload accepts Pending or
    /// Done, so a new mailing passes the state check.
    /// </summary>
    public virtual string SendNewMailing(CmsRequestContext requestContext, MailingDetailModel model)
    {
        using var entityHelper = EntityHelper.Create();
        entityHelper.Transaction();
        var mailingMessageContainer = CreateMailing(entityHelper, requestContext, model);
        var sendMailingThread = ValidateAndCreateMailingThread(entityHelper, requestContext, mailingMessageContainer);
        if (sendMailingThread.Recipients.IsEmpty())
        {
            throw new Exception("Recipient list is empty, not able to send anything");
        }

        entityHelper.Commit();
        QueueSendTask(requestContext, sendMailingThread);
        return "true";
    }

    /// <summary>
    /// Resumes a saved mailing. Only messages in state Sending or Done are accepted, so one still
    /// Pending is rejected. Members who already have a send-log row for this message are skipped,
    /// so only the rest are mailed.
    /// </summary>
    public virtual string SendContinueMailing(CmsRequestContext requestContext, MailingMessageModel model)
    {
        using var entityHelper = EntityHelper.Create();
        entityHelper.Transaction();
        var mailingMessageContainer = GetExistingMailing(entityHelper, requestContext, model);
        var sendMailingThread = ValidateAndCreateMailingThread(entityHelper, requestContext, mailingMessageContainer, [eMailingMessageStatus.Sending, eMailingMessageStatus.Done]);
        if (sendMailingThread.Recipients.IsEmpty())
        {
            throw new Exception("Recipient list is empty, not able to send anything");
        }

        entityHelper.Commit();
        QueueSendTask(requestContext, sendMailingThread);
        return "true";
    }

    /// <summary>
    /// Rebuilds a container from the database rather than from the model. Throws when the message
    /// is not found or has no linked mailing lists.
    /// </summary>
    public MailingMessageContainer GetExistingMailing(EntityHelper entityHelper, CmsRequestContext requestContext, MailingMessageModel model)
    {
        var mailing = entityHelper.FetchEntity<MailingMessageEntity>(MailingMessageFields.Id == model.Id) ?? throw new Exception("Mailing message entity not found");
        var projector = EntityProjector<SmtpProfile>.CreateFromModel();
        var query = new Query()
            .SetTable(DomainSmtpFields.Table)
            .AddJoin(DomainSmtpFields.Relations.Domain)
            .AddCondition(DomainSmtpFields.Id == mailing.FkSmtpProfile)
            .AddGroupingAndFields(projector);
        var smtpProfiles = projector.Merge(entityHelper, query) ?? throw new Exception("Smtp profile not found");

        // Reads FkCmsMailing from the link rows that SyncMailingLists writes, giving the mailing
        // list ids attached to this message.
        List<uint> fkMailingLists = entityHelper.FetchListSingleField<uint>(MailingMessageListsFields.FkCmsMailing, MailingMessageListsFields.FkCmsMailingMsg == mailing.Id);
        if (fkMailingLists.IsEmpty())
        {
            throw new Exception("No mailing lists referenced");
        }

        return new MailingMessageContainer
        {
            MailingMessage = mailing,
            FkMailingLists = fkMailingLists
        };
    }

    /// <summary>
    /// Maps the detail model onto an unsaved entity. The model's Id becomes FkMailingTemplate, and
    /// FkBeeTemplate becomes FkTemplate, which later picks the thread type. Sender fields come from
    /// the SMTP profile, and the domain ids come from the request context.
    /// </summary>
    protected virtual MailingMessageEntity CreateMailingMessageEntityFromModel(CmsRequestContext requestContext, SmtpProfile smtpProfile, MailingDetailModel model)
    {
        return new MailingMessageEntity
        {
            FkMailingTemplate = model.Id,
            FkSmtpProfile = model.FkSmtpProfile,
            Subject = model.Subject,
            UtmSource = model.UtmSource,
            UtmMedium = model.UtmMedium,
            UtmCampaign = model.UtmCampaign,
            Status = eMailingMessageStatus.Pending,
            MessageType = eMailingMessageType.Html,
            DateCreated = DateTime.Now,
            DateModified = DateTime.Now,
            SenderEmail = smtpProfile.AddressFrom,
            SenderName = smtpProfile.AddressFromName,
            SenderReplyTo = smtpProfile.AddressReplyTo,
            FkDomain = requestContext.Domain.Id,
            FkDomainDns = requestContext.DomainDns.Id,
            CssInline = model.CssInline,
            ViewPath = model.View,
            FkTemplate = model.FkBeeTemplate,
            Preheader = model.Preheader
        };
    }

    /// <summary>
    /// Returns the first profile that matches the model's FkSmtpProfile, and throws when none does.
    /// </summary>
    protected virtual SmtpProfile GetSmtpProfile(EntityHelper entityHelper, MailingDetailModel model)
    {
        var projector = EntityProjector<SmtpProfile>.CreateFromModel();
        var query = new Query()
            .SetTable(DomainSmtpFields.Table)
            .AddCondition(DomainSmtpFields.Id == model.FkSmtpProfile)
            .AddGroupingAndFields(projector);
        return projector.Merge(entityHelper, query).FirstOrDefault() ?? throw new Exception("SMTP profile not found");
    }

    /// <summary>
    /// The saved test message gets no list link rows and no incomplete-member check. The list ids
    /// are passed straight from the model into the container.
    /// </summary>
    public MailingMessageContainer CreateTestMailing(EntityHelper entityHelper, CmsRequestContext requestContext, MailingDetailSendTestModel model)
    {
        var smtpProfile = GetSmtpProfile(entityHelper, model);

        var mailingMessageEntity = CreateMailingMessageEntityFromModel(requestContext, smtpProfile, model);
        // A non-empty prefix is placed in front of the subject with one space, e.g. "TEST " + "June
        // news" gives "TEST June news". A null or empty prefix leaves the subject unchanged.
        var prefix = model.Prefix.Slim();
        if (prefix != null && !string.IsNullOrEmpty(prefix))
        {
            mailingMessageEntity.Subject = prefix + " " + mailingMessageEntity.Subject;
        }

        mailingMessageEntity.Save(entityHelper);
        return new()
        {
            MailingMessage = mailingMessageEntity,
            FkMailingLists = model.FkMailingLists
        };
    }

    /// <summary>
    /// The entity is saved first so its Id exists for the link rows and for the send-log join in
    /// the incomplete-member check.
    /// </summary>
    public MailingMessageContainer CreateMailing(EntityHelper entityHelper, CmsRequestContext requestContext, MailingDetailModel model)
    {
        var smtpProfile = GetSmtpProfile(entityHelper, model);
        var mailingMessageEntity = CreateMailingMessageEntityFromModel(requestContext, smtpProfile, model);

        mailingMessageEntity.Save(entityHelper);

        SyncMailingLists(entityHelper, model, mailingMessageEntity);

        // Any confirmed, unsent member on the chosen lists who lacks a salutation, name or email
        // aborts the whole mailing before commit.
        if (ValidateIncompleteMailingMembers(entityHelper, mailingMessageEntity.Id, model.FkMailingLists) > 0)
        {
            throw new Exception($"There are incomplete recipients addresses");
        }

        return new()
        {
            MailingMessage = mailingMessageEntity,
            FkMailingLists = model.FkMailingLists
        };
    }

    /// <summary>
    /// Validates each list before writing its link row. If a later list fails, the rows already
    /// written stay uncommitted, because the callers only commit after this method returns.
    /// </summary>
    protected void SyncMailingLists(EntityHelper entityHelper, MailingDetailModel model, MailingMessageEntity mailing)
    {
        foreach (var fkMailingList in model.FkMailingLists)
        {
            IsMailinglistValid(entityHelper, fkMailingList);
            new MailingMessageListsEntity
            {
                FkCmsMailingMsg = mailing.Id,
                FkCmsMailing = fkMailingList,
            }.Save(entityHelper);
        }
    }

    /// <summary>
    /// A set FkTemplate selects the Bee template thread service; otherwise the view-based base
    /// service is used. Both are built by the same generic helper.
    /// </summary>
    protected SendMailingThreadService GetThreadService(EntityHelper entityHelper, CmsRequestContext requestContext, MailingMessageContainer mailingMessageContainer, List<eMailingMessageStatus> allowedStates)
    {
        if (mailingMessageContainer.MailingMessage.FkTemplate.HasValue)
        {
            return CreateSendMailingThreadModel<SendBeeTemplateMailingThreadService>(
                requestContext,
                entityHelper,
                mailingMessageContainer.MailingMessage,
                mailingMessageContainer.FkMailingLists,
                allowedStates
            );
        }
        else
        {
            return CreateSendMailingThreadModel<SendMailingThreadService>(
                requestContext,
                entityHelper,
                mailingMessageContainer.MailingMessage,
                mailingMessageContainer.FkMailingLists,
                allowedStates
            );
        }
    }

    public virtual SendMailingThreadService ValidateAndCreateMailingThread(EntityHelper entityHelper, CmsRequestContext requestContext, MailingMessageContainer mailingContainer)
    {
        // The default allowed states are Pending and Done, which SendTestMailing and
        // SendNewMailing rely on.
        return ValidateAndCreateMailingThread(entityHelper, requestContext, mailingContainer, [eMailingMessageStatus.Pending, eMailingMessageStatus.Done]);
    }

    public virtual SendMailingThreadService ValidateAndCreateMailingThread(EntityHelper entityHelper, CmsRequestContext requestContext, MailingMessageContainer mailingContainer, List<eMailingMessageStatus> allowedStates)
    {
        // Copies the message and domain ids onto the thread. sendMailing later uses FkDomain and
        // FkDomainDns to find the cached entities. A message without either id is rejected here.
        var sendMailingThread = GetThreadService(entityHelper, requestContext, mailingContainer, allowedStates);
        var mailingMessage = mailingContainer.MailingMessage;
        sendMailingThread.FkMailingMessage = mailingMessage.Id;
        sendMailingThread.FkDomain = mailingMessage.FkDomain ?? throw new Exception("Domain not set");
        sendMailingThread.FkDomainDns = mailingMessage.FkDomainDns ?? throw new Exception("Domain dns not set");
        return sendMailingThread;
    }

    public virtual void QueueSendTask(CmsRequestContext requestContext, SendMailingThreadService sendmailThread)
    {
        // The logger is resolved now, while the request context is live, and captured for the
        // error callback.
        var logger = requestContext.GetService<ILogger<SendMailingService>>();
        MonitorExecutionService.ExecuteAsync(new()
        {
            Identifier = "SendMailing",
            MaxExecutionTime = Timeout.InfiniteTimeSpan,
            Action = () =>
            {
                sendMailing(sendmailThread);
            },
            Error = (ex) =>
            {
                // Errors are written to the application log. They also break into an attached
                // debugger and go to the captured ILogger when one was resolved.
                Logging.Log("SendMailing", ex);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                logger?.LogError(ex, ex.Message);
            },
        });
    }

    /// <summary>
    /// Runs on the background task. An id missing from either cache throws, and the monitor's Error
    /// callback then handles the exception.
    /// </summary>
    protected virtual void sendMailing(SendMailingThreadService sendmailThread)
    {
        var domain = DomainEntityCache.Collection.FirstOrDefault(d => d.Id == sendmailThread.FkDomain);
        var dns = DomainDnsEntityCache.Collection.FirstOrDefault(d => d.Id == sendmailThread.FkDomainDns);
        if (!domain.Exists())
        {
            throw new Exception("Domain not found");
        }

        if (!dns.Exists())
        {
            throw new Exception("Domain dns not found");
        }

        sendmailThread.Domain = domain;
        sendmailThread.DomainDns = dns;

        // A fresh scope and local request context give the thread services tied to this task, not
        // to the request that queued it. Both are disposed as soon as Start returns.
        using (var scope = ServiceScopeFactory.CreateScope())
        using (var requestContext = scope.CreateLocalRequestContext(sendmailThread.Domain, sendmailThread.DomainDns))
        {
            requestContext.Logging().Log("SendMailing", $"Send mailing started {sendmailThread.MailingMessage.Id}, with {sendmailThread.Recipients.Count} recipients");
            sendmailThread.Start(requestContext);
        }
    }

    /// <summary>
    /// The left join on the send log is limited to this message, so a null send-log id means the
    /// member has not been sent this message. For example, with members 1, 2 and 3 and a log row
    /// for 2, members 1 and 3 are returned, ordered by id. Only null is excluded by the field
    /// checks, so empty strings still pass.
    /// </summary>
    public virtual List<MailingRecipientModel> GetUnsendMembers(EntityHelper entityHelper, uint fkMailingMessage, List<uint> fkMailingLists)
    {
        var query = new Query()
            .SetTable(MailingMemberFields.Table)
            .AddJoin(MailingMemberFields.Relations.MailingList, MailingListFields.DateRemoved == null)
            .AddJoin(
                new Join(JoinType.LeftJoin,
                    MailingSendlogFields.FkMailingMember,
                    MailingMemberFields.Id,
                    MailingSendlogFields.FkMailingMessage == fkMailingMessage
                )
            )
            .AddCondition(
                MailingSendlogFields.Id == null
                & MailingMemberFields.FkMailinglist == new List<uint>(fkMailingLists)
                & MailingMemberFields.State == eMailingMemberStatus.Confirmed
                & (
                    MailingMemberFields.Aanhef != null
                    & MailingMemberFields.Email != null
                    & MailingMemberFields.Name != null
                )
            )
            .AddOrder(MailingMemberFields.Id);
        // ListValidation comes from the joined mailing list row, so each recipient carries its own
        // list's validation setting.
        var projector = new EntityProjectorMapping<MailingRecipientModel>()
            .Add(m => m.Aanhef, MailingMemberFields.Aanhef)
            .Add(m => m.Name, MailingMemberFields.Name)
            .Add(m => m.Email, MailingMemberFields.Email)
            .Add(m => m.FkMailingMember, MailingMemberFields.Id)
            .Add(m => m.FkMailinglist, MailingMemberFields.FkMailinglist)
            .Add(m => m.ListValidation, MailingListFields.Validation);

        return entityHelper.FetchProjection(projector, query);
    }


    /// <summary>
    /// Counts confirmed members with salutation, email and name set. It neither joins the mailing
    /// list table nor the send log, so removed lists and already-sent members are counted as well.
    /// </summary>
    public virtual int GetCountValidMailingListMember(EntityHelper entityHelper, List<uint> fkMailingLists)
    {
        var query = new Query()
            .SetTable(MailingMemberFields.Table)
            .AddCondition(
                MailingMemberFields.FkMailinglist == new List<uint>(fkMailingLists)
                & MailingMemberFields.State == eMailingMemberStatus.Confirmed
                & (
                    MailingMemberFields.Aanhef != null
                    & MailingMemberFields.Email != null
                    & MailingMemberFields.Name != null
                )
            );
        return entityHelper.Count(query);
    }

    /// <summary>
    /// Walks from template to its lists, skipping removed lists, and then to members. It keeps
    /// confirmed members missing at least one of salutation, email or name.
    /// </summary>
    protected virtual Query MailingTemplateInvalidMembersQuery(uint fkMailingTemplate)
    {
        var query = new Query()
            .SetTable(MailingTemplateFields.Table)
            .AddJoin(MailingTemplateFields.Relations.MailingTemplateLists)
            .AddJoin(MailingTemplateListsFields.Relations.MailingList, MailingListFields.DateRemoved == null)
            .AddJoin(MailingListFields.Relations.Members)
            .AddCondition(
                MailingTemplateFields.Id == fkMailingTemplate
                & MailingMemberFields.State == eMailingMemberStatus.Confirmed
                & (
                    MailingMemberFields.Aanhef == null
                    | MailingMemberFields.Email == null
                    | MailingMemberFields.Name == null
                )
            );
        return query;
    }

    public virtual bool MailingTemplateHasInvalidMembers(uint fkMailingTemplate)
    {
        using var entityHelper = EntityHelper.Create();
        Query query = MailingTemplateInvalidMembersQuery(fkMailingTemplate);
        return entityHelper.Count(query) > 0;
    }

    /// <summary>
    /// The projection is keyed on member id, and each row holds only the fields needed to show
    /// which member is incomplete.
    /// </summary>
    public virtual List<MailingRecipientModel> MailingTemplateInvalidMembers(uint fkMailingTemplate)
    {
        using var entityHelper = EntityHelper.Create();
        var projector = new EntityProjector<MailingRecipientModel>()
            .SetUnique(m => m.FkMailingMember, MailingMemberFields.Id)
            .Set(m => m.Name, MailingMemberFields.Name)
            .Set(m => m.Aanhef, MailingMemberFields.Aanhef)
            .Set(m => m.Email, MailingMemberFields.Email);
        Query query = MailingTemplateInvalidMembersQuery(fkMailingTemplate);

        return projector.Merge(entityHelper, query);
    }

    /// <summary>
    /// Opens its own EntityHelper for callers that have none and delegates to the overload below.
    /// </summary>
    public virtual int ValidateIncompleteMailingMembers(uint fkMailingMessage, List<uint> fkMailingLists)
    {
        using var entityHelper = EntityHelper.Create();
        return ValidateIncompleteMailingMembers(entityHelper, fkMailingMessage, fkMailingLists);
    }
    /// <summary>
    /// Mirrors GetUnsendMembers with the field test inverted. It counts unsent, confirmed members
    /// on active lists who lack a salutation, email or name.
    /// </summary>
    public virtual int ValidateIncompleteMailingMembers(EntityHelper entityHelper, uint fkMailingMessage, List<uint> fkMailingLists)
    {
        var query = new Query()
            .SetTable(MailingMemberFields.Table)
            .AddJoin(MailingMemberFields.Relations.MailingList, MailingListFields.DateRemoved == null)
            .AddJoin(
                new Join(JoinType.LeftJoin,
                    MailingSendlogFields.FkMailingMember,
                    MailingMemberFields.Id,
                    MailingSendlogFields.FkMailingMessage == fkMailingMessage
                )
            )
            .AddCondition(
                MailingSendlogFields.Id == null
                & MailingMemberFields.FkMailinglist == new List<uint>(fkMailingLists)
                & MailingMemberFields.State == eMailingMemberStatus.Confirmed
                & (
                    MailingMemberFields.Aanhef == null
                    | MailingMemberFields.Email == null
                    | MailingMemberFields.Name == null
                )
            )
            .AddOrder(MailingMemberFields.Id);
        return entityHelper.Count(query);
    }

    /// <summary>
    /// The checks run in order: the entity exists, any view path resolves, a template or view path
    /// is present, the allowed states are non-empty, and the status is one of them. Only then are
    /// SMTP settings loaded and the thread service resolved and filled.
    /// </summary>
    protected virtual T CreateSendMailingThreadModel<T>(
        CmsRequestContext requestContext,
        EntityHelper entityHelper,
        MailingMessageEntity mailingMessage,
        List<uint> fkMailingLists,
        List<eMailingMessageStatus> allowedStates
    )
        where T : SendMailingThreadService
    {
        if (!mailingMessage.Exists())
        {
            throw new Exception("Invalid mailing message entity");
        }

        // A view path is checked only when one is set. A mailing that relies only on FkTemplate
        // skips this check.
        if (!string.IsNullOrEmpty(mailingMessage.ViewPath) && !requestContext.GetService<IViewRenderService>()!.ValidateExistenceView(mailingMessage.ViewPath))
        {
            throw new Exception("View path not found");
        }

        if (!mailingMessage.FkTemplate.HasValue && string.IsNullOrEmpty(mailingMessage.ViewPath))
        {
            throw new Exception("Provided a template, or a view path");
        }

        if (allowedStates.IsEmpty())
        {
            throw new Exception("Allowed state not set");
        }

        // A missing status fails as well. For example, SendContinueMailing allows Sending and
        // Done, so a Pending message is rejected here.
        if (!mailingMessage.Status.HasValue || !allowedStates.Contains(mailingMessage.Status.Value))
        {
            throw new Exception("Mailing message isn't in the correct state");
        }

        var smtpSettings = requestContext.Smtp(entityHelper, mailingMessage.FkSmtpProfile) ?? throw new Exception("Smtp profile not found");

        var model = requestContext.GetService<T>();
        model.SmtpSettings = smtpSettings;
        model.MailingMessage = mailingMessage;
        model.Attachments = GetAttachmentsForTemplate(entityHelper, mailingMessage);
        model.Lists = entityHelper.FetchCollection<MailingListEntity>(MailingListFields.Id == fkMailingLists);
        // With no list ids, Recipients is set to null instead of querying. SendTestMailing then
        // assigns its own recipient list.
        model.Recipients = !fkMailingLists.IsEmpty() ? GetUnsendMembers(entityHelper, mailingMessage.Id, fkMailingLists) : null;
        // Campaign tracking is attached only when UtmSource is non-empty. For example, UtmSource
        // "news" with UtmMedium null still creates a Campaign whose medium is null.
        model.Campaign = string.IsNullOrEmpty(mailingMessage.UtmSource) ? null : new()
        {
            UtmSource = mailingMessage.UtmSource,
            UtmMedium = mailingMessage.UtmMedium,
            UtmCampaign = mailingMessage.UtmCampaign
        };

        return model;
    }

    /// <summary>
    /// Attachments come from the file rows of the message's FkMailingTemplate. Each row becomes a
    /// FileInfo on the path from MailingDetailService, with the mimetype found by FkMimetype. A
    /// FileInfo object can be created even when no file exists at that path.
    /// </summary>
    public virtual List<SmtpFileModel> GetAttachmentsForTemplate(EntityHelper entityHelper, MailingMessageEntity mailingMessage)
    {
        return entityHelper.FetchCollection<MailingTemplateFilesEntity>(MailingTemplateFilesFields.FkMailingTemplate == mailingMessage.FkMailingTemplate)
            .Select(m => new SmtpFileModel
            {
                Filename = m.Filename,
                File = new FileInfo(MailingDetailService.AttachmentPath(m)),
                Filetype = MimetypeService.FindMimetypeItem(m.FkMimetype)
            })
            .ToList();
    }

    /// <summary>
    /// Pairs a message with the list ids it is sent to. The new and test paths take the ids from
    /// the model, and the continue path takes them from the link table.
    /// </summary>
    public class MailingMessageContainer
    {
        public MailingMessageEntity MailingMessage { get; set; }
        public List<uint> FkMailingLists { get; set; }
    }
}
