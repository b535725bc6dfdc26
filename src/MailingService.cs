/*
 * Manages mailing list membership: adding subscribers with or without double opt-in, confirming
 * them through an encrypted key, removing and unsubscribing them, and bulk importing them from
 * spreadsheets. Adding a member runs AddMember, then GetDetails, then SyncMember, which writes the
 * member row and its tag links through SyncMailingMemberTags, then SendConfirmationIfRequired. For
 * double opt-in lists that last step mails a link whose key carries the activity id and list id.
 * ConfirmSubscription later decrypts that key and moves the member from Pending to Confirmed. Each
 * MailingMemberActivity records progress: 0 means a confirmation mail went out and is awaited, 100
 * means done, and -1 means failed. Import, and the Validate and Unsubscribe overloads that take no
 * EntityHelper, create their own helper.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Logging;
using QuaraNo.Cms.Mailing.Activities;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.Models;
using QuaraNo.Cms.Session;
using QuaraNo.Cms.Signals;
using QuaraNo.Cms.Smtp;
using QuaraNo.Cms.Validation;
using QuaraNo.Common;
using QuaraNo.Common.Convert;
using QuaraNo.Common.IO;
using QuaraNo.Common.Mail;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Common.Threading;
using QuaraNo.IO;
using QuaraNo.IO.Excel;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using static QuaraNo.Cms.Mailing.MailingService;

namespace QuaraNo.Cms.Mailing
{
    public class MailingService
    {
        public readonly ApplicationLogging ApplicationLogging;
        public readonly ISessionHelper SessionHelper;
        public readonly MailingMutationHandler MailingMutationHandler;
        public readonly MailingListEvents MailingListEvents;
        public readonly ICmsActivitiesService CmsActivitiesService;
        /// <summary>
        /// A single static validator is shared by every service instance. IsValid takes the address
        /// by ref, so the email variable after the call is the form the validator leaves, and later
        /// lookups use that form.
        /// </summary>
        private static EmailAddressValidation _emailAddressValidation = new EmailAddressValidation();

        /// <summary>
        /// Every mailing list ordered by label, reduced to id, label and domain. The value comes
        /// from the cache object built in the constructor, which is declared dependent on
        /// MailingListFields.DateModified.
        /// </summary>
        public virtual List<MailingListCacheDetails> CacheMailingLists => _CacheMailingLists.GetObject();
        private CacheMethodOutput<List<MailingListCacheDetails>> _CacheMailingLists;

        /// <summary>
        /// Maps the id to the label for lists whose Validation equals NoValidation, ordered by
        /// label. Validation is read through GetValueOrDefault, so a null value compares as the
        /// enum's default value.
        /// </summary>
        public virtual Dictionary<uint, string> CacheMailingListsNoValidation => _CacheMailingListsNoValidation.GetObject();
        private CacheMethodOutput<Dictionary<uint, string>> _CacheMailingListsNoValidation;

        public MailingService(ApplicationLogging applicationLogging, ISessionHelper sessionHelper, MailingMutationHandler mailingMutationHandler, MailingListEvents mailingListEvents,
            ICmsActivitiesService activitiesService)
        {
            // Each cache delegate opens its own EntityHelper and disposes it once the list has
            // been materialised by ToList or ToDictionary, so no connection outlives the call.
            _CacheMailingLists = new CacheMethodOutput<List<MailingListCacheDetails>>()
            {
                Dependencies = new() { MailingListFields.DateModified },
                MethodCall = () =>
                {
                    using (var entityHelper = EntityHelper.Create())
                        return entityHelper.FetchCollection<MailingListEntity>().OrderBy(m => m.Label)
                            .Select(m => new MailingListCacheDetails()
                            {
                                Id = m.Id,
                                Label = m.Label,
                                FkDomain = m.FkDomain
                            }).ToList();
                }
            };

            _CacheMailingListsNoValidation = new CacheMethodOutput<Dictionary<uint, string>>()
            {
                Dependencies = new() { MailingListFields.DateModified },
                MethodCall = () =>
                {
                    using (var entityHelper = EntityHelper.Create())
                        return entityHelper.FetchCollection<MailingListEntity>().Where(e => e.Validation.GetValueOrDefault() == eMailinglistValidation.NoValidation).OrderBy(m => m.Label)
                        .ToDictionary(k => k.Id, v => v.Label);
                }
            };

            ApplicationLogging = applicationLogging;
            SessionHelper = sessionHelper;
            MailingMutationHandler = mailingMutationHandler;
            MailingListEvents = mailingListEvents;
            CmsActivitiesService = activitiesService;
        }

        /// <summary>
        /// Resolves the list by its label and hands over to the entity overload. A missing list is
        /// logged, with a placeholder text when the name is null, and then raised as an exception
        /// rather than returning false.
        /// </summary>
        public bool AddMemberConfirmed(CmsRequestContext requestContext, EntityHelper entityHelper, string mailingList, string name, string email, iActivity activity)
        {
            // Validation will be skipped

            var mailingListEntity = entityHelper.FetchEntity<MailingListEntity>(new Filter(MailingListFields.Label, mailingList));
            if (!mailingListEntity.Exists())
            {
                ApplicationLogging.Log("MailingList", string.Format("Requested mailinglist '{0}' does not exist", mailingList ?? "(No name provided)"), ApplicationLoggingLevel.Error);
                throw new Exception("Requested mailinglist does not exist");
            }

            return AddMemberConfirmed(requestContext, entityHelper, mailingListEntity, name, email, activity);
        }

        /// <summary>
        /// Writes the member straight to Confirmed, with no confirmation mail and no activity of
        /// its own; the caller's activity only supplies FkActivity. An empty name after Slim or an
        /// address that fails validation throws before anything is read. The method returns true
        /// whenever it does not throw.
        /// </summary>
        public bool AddMemberConfirmed(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity mailingEntity, string name, string email, iActivity activity)
        {
            email = email.Slim();
            if (string.IsNullOrEmpty(name = name.Slim()))
                throw new Exception("No name provided");

            if (!_emailAddressValidation.IsValid(ref email))
                throw new Exception("Invalid email adress");

            // The lookup uses the address as IsValid left it, so a member is matched on the same
            // form that gets stored.
            var mailingMemberEntity = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.FkMailinglist, mailingEntity.Id) & new Filter(MailingMemberFields.Email, email));

            // We need to create the subscriber
            if (mailingMemberEntity == null)
            {
                mailingMemberEntity = new MailingMemberEntity();
                mailingMemberEntity.DateCreated = DateTime.Now;
                mailingMemberEntity.FkMailinglist = mailingEntity.Id;
            }

            // Only new members or members not yet Confirmed are written. A member who is already
            // Confirmed keeps the stored name and FkActivity, and nothing is saved. For example, a
            // Pending member added again here becomes Confirmed with the new name.
            if (mailingMemberEntity.IsNew || mailingMemberEntity.Status != eMailingMemberStatus.Confirmed)
            {
                mailingMemberEntity.Name = name;
                mailingMemberEntity.Email = email;
                mailingMemberEntity.DateModified = DateTime.Now;
                mailingMemberEntity.Status = eMailingMemberStatus.Confirmed;
                mailingMemberEntity.FkActivity = activity.Id;
                mailingMemberEntity.Save(entityHelper);
            }

            return true;
        }

        /// <summary>
        /// This overload resolves the list by label, like the confirmed variant, and throws when no
        /// list exists.
        /// </summary>
        public bool AddMember(CmsRequestContext requestContext, EntityHelper entityHelper, string mailingList, string name, string email)
        {
            var mailingListEntity = entityHelper.FetchEntity<MailingListEntity>(new Filter(MailingListFields.Label, mailingList));
            if (!mailingListEntity.Exists())
            {
                ApplicationLogging.Log("MailingList", string.Format("Requested mailinglist '{0}' does not exist", mailingList ?? "(No name provided)"), ApplicationLoggingLevel.Error);

                throw new Exception("Requested mailinglist does not exist");
            }

            return AddMember(requestContext, entityHelper, mailingListEntity, name, email);
        }

        /// <summary>
        /// Members added without a source are recorded with source "Unknown" and no tags.
        /// </summary>
        public bool AddMember(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity mailingList, string name, string email)
        {
            return AddMember(requestContext, entityHelper, mailingList, "Unknown", name, email, null);
        }

        /// <summary>
        /// The API model supplies name, email and tags unchanged.
        /// </summary>
        public bool AddMember(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity mailingList, string source, MailinglistMemberApiModel apiModel)
        {
            return AddMember(requestContext, entityHelper, mailingList, source, apiModel.Name, apiModel.Email, apiModel.Tags);
        }

        /// <summary>
        /// This is the main add path. Input checks throw before any transaction is opened. After
        /// that point failures are not rethrown: they end up on the activity, and the result is
        /// whatever saving the activity returns. The activity records whether the member already
        /// existed and which confirmation step followed.
        /// </summary>
        public virtual bool AddMember(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity mailingList, string source, string name, string email, List<string> tags)
        {
            email = email.Slim();
            if (string.IsNullOrEmpty(name = name.Slim()))
                throw new Exception("No name provided");

            if (!_emailAddressValidation.IsValid(ref email))
                throw new Exception("Invalid email adress");

            // A transaction is started only when the helper is not already in one. Otherwise trans
            // stays null and committing is left to the caller that opened the transaction.
            var trans = entityHelper.InTransaction == false ? entityHelper.Transaction() : null;
            // When there is no request context, the activity is attributed to the session
            // provider's system account.
            var activity = new MailingMemberActivity()
            {
                Account = requestContext?.Account ?? SessionHelper.SessionProvider.SystemAccount,
                FkMailinglist = mailingList.Id,
                Source = source,
                Name = name,
                Email = email,
                Tags = tags,
            };

            // Any exception from syncing, mailing or event registration is caught below and stored
            // as Progress -1 with the message. The finally block still commits, so rows written
            // before the failure are kept when this method owns the transaction.
            try
            {
                // activity.Existing ends true when the member was already on the list.
                var isNew = false;
                // Returns null when this email is not yet on this list. In that case a fresh
                // model, with no Id, is built from the input.
                var model = GetDetails(entityHelper, mailingList, email);
                if (model == null)
                {
                    model = new MailingMemberModel()
                    {
                        FkMailinglist = mailingList.Id,
                        Name = name,
                        Email = email,
                        Tags = tags?.ToList()
                    };
                    isNew = true;
                }

                // The new tags are appended to the member's current tags. Duplicates are removed
                // later, because SyncMailingMemberTags uses Distinct. For a new member a copy of the
                // tags is already in the model, so they appear twice there before that step; the
                // caller's list, which the activity records, is left as it is.
                if (!tags.IsEmpty())
                {
                    (model.Tags ??= new List<string>()).AddRange(tags);
                }

                // SyncMember creates or updates the row and assigns model.Id. The activity's
                // member references are taken from that Id afterwards.
                SyncMember(entityHelper, mailingList, model, activity);
                activity.FkMailingMember = model.Id;
                activity.FkRefProp = model.Id;

                activity.Existing = isNew == false;
                SendConfirmationIfRequired(requestContext, entityHelper, mailingList, model, activity);

                // The member-update event is queued to run only after a successful commit, and
                // only when the member received an id.
                if (model.Id.HasValue)
                    entityHelper.OnCommitSuccesfull += () => MailingListEvents.MemberUpdate(mailingList.Id, model.Id.Value);
            }
            catch (Exception e)
            {
                activity.Progress = -1;
                activity.Error = e.Message;
            }
            finally
            {
                // The commit happens in finally, so it runs on both the success path and the
                // caught-failure path.
                trans?.Commit();
            }

            // The activity is saved after the commit step. Its Save result becomes the return
            // value, even when the member work failed.
            return activity.Save(entityHelper, requestContext);
        }

        /// <summary>
        /// A side-effect-free predicate that mirrors SendConfirmationIfRequired. It is true only
        /// for a DoubleOpt list whose subscriber state is not Confirmed; a null validation,
        /// NoValidation or any other value gives false.
        /// </summary>
        public virtual bool ValidateSendConfirmationIfRequired(MailingListEntity mailingList, MailingMemberModel subscriber)
        {
            switch (mailingList.Validation)
            {
                case eMailinglistValidation.NoValidation: return false;
                case eMailinglistValidation.DoubleOpt: return subscriber.State != eMailingMemberStatus.Confirmed;
            }

            return false;
        }

        /// <summary>
        /// Sets the activity's outcome from the list's validation mode. No validation finishes the
        /// activity at 100. Double opt-in sends a mail for unconfirmed subscribers, and
        /// SendValidationEmail then sets 0 or -1. An unknown mode is marked failed.
        /// </summary>
        public virtual void SendConfirmationIfRequired(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity mailingList, MailingMemberModel subscriber, MailingMemberActivity activity)
        {
            switch (mailingList.Validation)
            {
                // A list without a validation setting is handled exactly like NoValidation.
                case null:
                case eMailinglistValidation.NoValidation:
                    activity.Progress = 100;
                    break;

                case eMailinglistValidation.DoubleOpt:

                    // Send double optin mails
                    if (subscriber.State != eMailingMemberStatus.Confirmed)
                        SendValidationEmail(requestContext, entityHelper, activity, mailingList, subscriber);
                    else
                        activity.Progress = 100;
                    break;

                // Any enum value other than the ones above fails the activity instead of throwing.
                default:
                    activity.Progress = -1;
                    activity.Error = "Unhandled validation type";
                    break;
            }
        }

        /// <summary>
        /// Reads one member, with its tags, by list and email. The tag joins are left joins, so a
        /// member without tags is still returned. The projector's grouping merges the joined rows
        /// into one model per member, and FirstOrDefault yields null when the email is not on the
        /// list.
        /// </summary>
        public virtual MailingMemberModel GetDetails(EntityHelper entityHelper, MailingListEntity mailingList, string email)
        {
            var projector = EntityProjector<MailingMemberModel>.CreateFromModel();
            var query = new Query()
                .SetTable(MailingListFields.Table)
                .AddJoin(MailingListFields.Relations.Members)
                .AddJoin(MailingMemberFields.Relations.MemberTags, JoinType.Left)
                .AddJoin(MailingMemberTagFields.Relations.Tag, JoinType.Left)
                .AddCondition(MailingMemberFields.FkMailinglist == mailingList.Id & MailingMemberFields.Email == email)
                .AddGroupingAndFields(projector);

            return projector.Merge(entityHelper, query).FirstOrDefault();
        }

        /// <summary>
        /// Without an activity, a newly created member gets a null FkActivity.
        /// </summary>
        public virtual bool SyncMember(EntityHelper entityHelper, MailingListEntity mailingList, MailingMemberModel model)
        {
            return SyncMember(entityHelper, mailingList, model, null);
        }

        /// <summary>
        /// Creates or updates the member row from the model and returns whether anything was
        /// written. A new row starts Pending on a DoubleOpt list and Confirmed otherwise. Email is
        /// set only at creation, while Name and Aanhef are overwritten on every call. For example,
        /// an existing member with an unchanged name, Aanhef and tags causes no save and returns
        /// false.
        /// </summary>
        public virtual bool SyncMember(EntityHelper entityHelper, MailingListEntity mailingList, MailingMemberModel model, MailingMemberActivity? activity)
        {
            var changes = 0;
            var now = DateTime.Now;
            // The member is looked up by model.Id. When the fetch yields nothing, a new entity is
            // built with list, creation date, activity, normalised email and initial status.
            var mailingMemberEntity = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.Id, model.Id))
                ?? new MailingMemberEntity()
                {
                    FkMailinglist = mailingList.Id,
                    DateCreated = now,
                    FkActivity = activity?.Id,
                    Email = model.Email.NormalizeResponse(MailingMemberFields.Email),
                    Status = mailingList.Validation.GetValueOrDefault() == eMailinglistValidation.DoubleOpt ? eMailingMemberStatus.Pending : eMailingMemberStatus.Confirmed
                };

            mailingMemberEntity.Name = model.Name.NormalizeResponse(MailingMemberFields.Name);
            // A null Aanhef stays null instead of going through NormalizeResponse.
            mailingMemberEntity.Aanhef = model.Aanhef?.NormalizeResponse(MailingMemberFields.Aanhef);
            if (mailingMemberEntity.IsDirty)
            {
                mailingMemberEntity.DateModified = now;
                mailingMemberEntity.Save(entityHelper);

                changes++;
            }

            // Tags are synced after the member save, so that for a new member
            // mailingMemberEntity.Id is available for the link rows.
            var relationChanges = SyncMailingMemberTags(entityHelper, mailingMemberEntity, model.Tags);
            if (relationChanges)
                changes++;

            // Touch dateModified
            if (changes > 0)
            {
                mailingMemberEntity.DateModified = now;
                mailingMemberEntity.Save(entityHelper);
                changes++;
            }

            // The model is given the row's id, so callers such as AddMember can refer to the
            // member afterwards.
            model.Id = mailingMemberEntity.Id;

            return changes > 0;
        }

        /// <summary>
        /// Makes the member's tag links equal the given names. Names go through Slim, duplicates
        /// are removed and empty names are skipped. A name is matched against current links without
        /// regard to case and kept when found. Otherwise the tag is fetched or created and a new
        /// link is saved. Any old link not kept is deleted, so a null or empty list removes all
        /// links. Example: old {news, sport} with input ["News", "promo", ""] keeps news, links
        /// promo and deletes sport, so it returns true.
        /// </summary>
        protected virtual bool SyncMailingMemberTags(EntityHelper entityHelper, MailingMemberEntity mailingMemberEntity, List<string>? tags)
        {
            var changes = 0;
            var projector = EntityProjector<TagRelationModel>.CreateFromModel();
            var query = new Query()
                .SetTable(MailingMemberFields.Table)
                .AddJoin(MailingMemberFields.Relations.MemberTags)
                .AddJoin(MailingMemberTagFields.Relations.Tag)
                .AddCondition(MailingMemberFields.Id == mailingMemberEntity.Id);

            // oldTags holds one TagRelationModel for each existing link of this member, including
            // the link row id needed for deletion.
            var oldTags = projector.Merge(entityHelper, query);
            var newTags = new List<TagRelationModel>();

            if (!tags.IsEmpty())
            {
                // Add missing tags
                foreach (var tag in tags.Select(t => t.Slim()).Distinct())
                {
                    if (string.IsNullOrEmpty(tag))
                        continue;

                    // The case-insensitive match means "News" reuses an existing "news" link, and
                    // no new tag or link is written.
                    var existingTag = oldTags.FirstOrDefault(e => e.Tag.Equals(tag, StringComparison.InvariantCultureIgnoreCase));
                    if (existingTag != null)
                    {
                        newTags.Add(existingTag);
                        continue;
                    }

                    var tagEntity = entityHelper.FetchEntity<TagEntity>(new Filter(TagFields.Tag, tag));
                    if (tagEntity == null)
                    {
                        tagEntity = new TagEntity()
                        {
                            Tag = tag,
                            DateCreated = DateTime.Now,
                            DateModified = DateTime.Now
                        };
                    }
                    // Only a newly built tag is saved here; a fetched tag is written only when
                    // IsDirty reports changes.
                    if (tagEntity.IsDirty)
                        tagEntity.Save(entityHelper);

                    // A link row is saved for every name that had no matching link. Kept links
                    // were already handled above and are not duplicated.
                    var memberTag = new MailingMemberTagEntity()
                    {
                        FkTag = tagEntity.Id,
                        FkMailingMember = mailingMemberEntity.Id
                    };

                    memberTag.Save(entityHelper);
                    newTags.Add(new TagRelationModel()
                    {
                        Tag = tag,
                        FkTag = tagEntity.Id,
                        FkMemberTag = memberTag.Id
                    });

                    changes++;
                }
            }

            // Remove tags
            var removedTags = oldTags.Except(newTags);
            // Except uses default equality, and TagRelationModel does not override Equals, so
            // entries are compared by reference. Kept entries are the same objects taken from
            // oldTags and drop out, and new entries were never in oldTags. That leaves exactly the
            // old links that are no longer wanted.
            foreach (var removedTag in removedTags)
            {
                entityHelper.DeleteEntities<MailingMemberTagEntity>(new Filter(MailingMemberTagFields.Id, removedTag.FkMemberTag));
                changes++;
            }

            return changes > 0;
        }

        /// <summary>
        /// The row shape read for one member-tag link: the tag's id and text, and the id of the
        /// link row itself. SyncMailingMemberTags deletes by FkMemberTag.
        /// </summary>
        public class TagRelationModel
        {
            [EntityProjector(true)]
            [TagField(TagFieldIndex.FkTag)]
            public uint? FkTag { get; set; }

            [TagField(TagFieldIndex.Tag)]
            public string? Tag { get; set; }

            [MailingMemberTagField(MailingMemberTagFieldIndex.Id)]
            public uint? FkMemberTag { get; set; }
        }

        /// <summary>
        /// Unpacks the member entity into the id, name and email overload.
        /// </summary>
        public bool SendValidationEmail(CmsRequestContext requestContext, EntityHelper entityHelper, MailingMemberActivity activity, MailingListEntity mailingList, MailingMemberEntity subscriber)
        {
            return SendValidationEmail(requestContext, entityHelper, activity, mailingList, subscriber.Id, subscriber.Name, subscriber.Email);
        }

        /// <summary>
        /// subscriber.Id must have a value, which SyncMember assigns before AddMember calls this.
        /// </summary>
        public bool SendValidationEmail(CmsRequestContext requestContext, EntityHelper entityHelper, MailingMemberActivity activity, MailingListEntity mailingList, MailingMemberModel subscriber)
        {
            return SendValidationEmail(requestContext, entityHelper, activity, mailingList, subscriber.Id.Value, subscriber.Name, subscriber.Email);
        }

        /// <summary>
        /// Sends the opt-in mail through the SMTP profile of the list's domain. A missing profile
        /// throws before the try, so the caller sees it. On success the message id is stored and
        /// Progress becomes 0, the only state that ConfirmSubscription accepts. On failure,
        /// including an empty message id, the error is logged, Progress becomes -1, the member's
        /// ErrorCount goes up and false is returned.
        /// </summary>
        public bool SendValidationEmail(CmsRequestContext requestContext, EntityHelper entityHelper, MailingMemberActivity activity, MailingListEntity mailingList, uint fkMailingMember, string name, string email)
        {
            var smtpService = requestContext.GetService<ISmtpService>();
            var smtpSettings = requestContext.Smtp(entityHelper, mailingList.FkDomainSmtpProfile);
            if (smtpSettings == null)
                throw new Exception("Smtp profile is missing");

            // The activity is saved first when it has no id, because the confirmation key embeds
            // activity.Id.
            if (activity != null)
            {
                if (activity.Id == null)
                    activity.Save(entityHelper, requestContext);
            }

            // ConfirmPath is a format string whose {0} receives the encrypted key holding the
            // activity id and list id. ConfirmSubscription decrypts this key later.
            var url = string.Format(mailingList.ConfirmPath, requestContext.EncryptedKey().EncryptObject(new MailingListValidationModel()
            {
                FkActivity = activity.Id,
                FkMailingList = mailingList.Id
            }));

            // In both subject and body templates, {0} is the name, {1} the email, {2} the
            // confirmation url and {3} the list label.
            var subject = string.Format(mailingList.OptInMessageSubject, name, email, url, mailingList.Label);
            var body = string.Format(mailingList.OptInMessageBody, name, email, url, mailingList.Label);
            try
            {
                var html = RenderSubscribeHtml(requestContext, "~/Mailing/Views/CmsMailing/Template/BBCodeMailing.cshtml", body);
                // MailAddress.ToString yields the display-name-plus-address form, so the recipient
                // name appears in the To header.
                activity.MsgId = smtpService.SendMessage(smtpSettings, new MailAddress(email, name).ToString(), subject, html);
                if (string.IsNullOrEmpty(activity.MsgId))
                    throw new Exception("Failed to send confirmation email to " + email);

                activity.Progress = 0;

                return true;
            }
            catch (Exception e)
            {
                ApplicationLogging.Log("Mailing", e);
                activity.Progress = -1;
                // The failure is recorded on the member row itself by incrementing ErrorCount from
                // 0 when it is null. ConfirmSubscription resets ErrorCount to 0.
                var subscriber = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.Id, fkMailingMember));
                if (subscriber.Exists())
                {
                    subscriber.ErrorCount = (subscriber.ErrorCount ?? 0) + 1;
                    subscriber.DateModified = DateTime.Now;
                    subscriber.Save(entityHelper);
                }

                return false;
            }
        }

        /// <summary>
        /// Renders the BBCodeMailing template through IViewRenderService, with the formatted body
        /// wrapped in a BBCodeMailingModel, and returns the HTML string that is sent.
        /// </summary>
        public virtual string RenderSubscribeHtml(CmsRequestContext requestContext, string viewPath, string body)
        {
            var render = requestContext.GetService<IViewRenderService>();
            return render.RenderToString("~/Mailing/Views/CmsMailing/Template/BBCodeMailing.cshtml", new BBCodeMailingModel()
            {
                Body = body
            });
        }

        /// <summary>
        /// Handles the confirmation link. The activity named in the key must exist and still be at
        /// Progress 0, so a link works once: success moves it to 100, and a failed send leaves it
        /// at -1. The list and member must match both the activity and the key. Only a Pending
        /// member changes; it becomes Confirmed with its errors cleared, the activity is completed
        /// and an Update mutation is recorded.
        /// </summary>
        public void ConfirmSubscription(EntityHelper entityHelper, CmsRequestContext requestContext, string key)
        {
            var model = requestContext.EncryptedKey().DecryptObject<MailingListValidationModel>(key);
            MailingListEntity mailingEntity = null;
            MailingMemberEntity mailingMemberEntity = null;
            var activity = CmsActivitiesService.FetchById<MailingMemberActivity>(entityHelper, model.FkActivity);
            if (activity == null)
                throw new InvalidRequestException();

            // Repeat clicks after a successful confirmation land here, because the activity is
            // then at 100.
            if (activity.Progress != 0)
                throw new Exception("Activity already processed");

            // The list is taken from the activity. A key whose list id differs from the activity's
            // list is rejected.
            if ((mailingEntity = entityHelper.FetchEntity<MailingListEntity>(new Filter(MailingListFields.Id, activity.FkMailinglist))) == null ||
                mailingEntity.Id != model.FkMailingList)
                throw new InvalidRequestException();

            // The member must be the one linked to the activity and must belong to that same list.
            if (!(mailingMemberEntity = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.Id, activity.FkMailingMember) & new Filter(MailingMemberFields.FkMailinglist, mailingEntity.Id))).Exists())
                throw new InvalidRequestException();

            // Members in any other status, such as already Confirmed or Unsubscribed, are left
            // unchanged without an error, and the activity stays at 0.
            switch (mailingMemberEntity.Status)
            {
                case eMailingMemberStatus.Pending:
                    mailingMemberEntity.Status = eMailingMemberStatus.Confirmed;
                    mailingMemberEntity.ErrorCount = 0;
                    mailingMemberEntity.DateModified = DateTime.Now;
                    if (entityHelper.Save(mailingMemberEntity) == false)
                        throw new Exception("Failed to save subscription");

                    activity.Progress = 100;
                    if (!activity.Save(entityHelper, requestContext))
                        throw new Exception("Failed to update confirmation");

                    MailingMutationHandler.AddMutation(requestContext, entityHelper, mailingMemberEntity.Id, TypeOfMutation.Update);
                    break;
            }
        }

        /// <summary>
        /// The payload carried inside the confirmation key. The JsonProperty attributes give it the
        /// short names "a" and "l" when Newtonsoft serialises it.
        /// </summary>
        public class MailingListValidationModel
        {
            [JsonProperty("a")]
            public uint? FkActivity { get; set; }

            [JsonProperty("l")]
            public uint? FkMailingList { get; set; }
        }

        /// <summary>
        /// Marks the member as Deleted, keeping the row, and records a Delete mutation. Returns
        /// false when the address is not on the list; a nonexistent list throws instead.
        /// </summary>
        public bool RemoveSubscription(CmsRequestContext requestContext, EntityHelper entityHelper, MailingListEntity list, string email)
        {
            if (!list.Exists())
                throw new Exception("Invalid list");

            var subscription = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.FkMailinglist, list.Id) & new Filter(MailingMemberFields.Email, email.Slim()));
            if (subscription.Exists())
            {
                subscription.Status = eMailingMemberStatus.Deleted;
                subscription.DateModified = DateTime.Now;
                subscription.Save(entityHelper);
                MailingMutationHandler.AddMutation(requestContext, entityHelper, subscription.Id, TypeOfMutation.Delete);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens a helper only for this lookup and disposes it afterwards.
        /// </summary>
        public MailingSendlogEntity Validate(UnsubscribeModel model)
        {
            using (var entityHelper = EntityHelper.Create())
                return Validate(entityHelper, model);
        }

        /// <summary>
        /// Returns what FetchEntity yields for all three conditions together, so a send log is
        /// found only when its id, member and message ids all match the model.
        /// </summary>
        public MailingSendlogEntity Validate(EntityHelper entityHelper, UnsubscribeModel model)
        {
            return entityHelper.FetchEntity<MailingSendlogEntity>(
                new Filter(MailingSendlogFields.Id, model.Id) &
                new Filter(MailingSendlogFields.FkMailingMember, model.Mem) &
                new Filter(MailingSendlogFields.FkMailingMessage, model.Msg));
        }

        public delegate void UnsubscribeManualDelegate(MailingSendlogEntity sendlog);

        /// <summary>
        /// Runs the unsubscribe in a fresh helper and transaction. The inner method either returns
        /// true or throws, so the commit happens exactly when it succeeds and an exception
        /// propagates without a commit.
        /// </summary>
        public bool Unsubscribe(MailingSendlogEntity sendlog, UnsubscribeManualDelegate? unsubscribeCallback)
        {
            using (var entityHelper = EntityHelper.Create())
            {
                entityHelper.Transaction();
                if (Unsubscribe(entityHelper, sendlog, unsubscribeCallback))
                {
                    entityHelper.Commit();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes the member behind a send log. The message, member and list must all exist,
        /// otherwise it throws. A Confirmed or Pending member becomes Unsubscribed. On a list with
        /// a domain, the same address is also unsubscribed from every Pending or Confirmed
        /// membership on lists of that domain. The send log gets its first unsubscribe time. It
        /// returns true on every path that does not throw.
        /// </summary>
        public bool Unsubscribe(EntityHelper entityHelper, MailingSendlogEntity sendlog, UnsubscribeManualDelegate? unsubscribeCallback)
        {
            var message = entityHelper.FetchEntity<MailingMessageEntity>(new Filter(MailingMessageFields.Id, sendlog.FkMailingMessage));
            if (!message.Exists())
                throw new Exception("Mailing message doesn't exist");

            var member = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.Id, sendlog.FkMailingMember));
            if (!member.Exists())
                throw new Exception("Member doesnt exist");

            var mailingList = entityHelper.FetchEntity<MailingListEntity>(new Filter(MailingListFields.Id, member.FkMailinglist));
            if (!mailingList.Exists())
                throw new Exception("Mailinglist of member not found");

            switch (member.Status)
            {
                // Members already Unsubscribed, Deleted or in another state are not rewritten, so
                // their DateModified is preserved.
                case eMailingMemberStatus.Confirmed:
                case eMailingMemberStatus.Pending:
                    member.Status = eMailingMemberStatus.Unsubscribed;
                    member.DateModified = DateTime.Now;
                    member.Save(entityHelper);
                    break;
            }

            // Example: with lists A and B in one domain, unsubscribing from A also sets the same
            // email's Pending or Confirmed membership on B to Unsubscribed. Lists in other domains
            // are untouched.
            if (mailingList.FkDomain.HasValue == true)
            {
                // Only set all other members that are pending or confirmed, but on the same domains
                var query = new Query()
                    .SetTable(MailingMemberFields.Table)
                    .AddJoin(MailingMemberFields.Relations.MailingList)
                    .AddCondition(
                        (MailingMemberFields.Email == member.Email) & (MailingListFields.FkDomain == mailingList.FkDomain) &
                        ((MailingMemberFields.State == eMailingMemberStatus.Pending) | (MailingMemberFields.State == eMailingMemberStatus.Confirmed)));

                // A direct update that writes Unsubscribed to every member row matched by the
                // query, without loading them as entities.
                entityHelper.UpdateDirect(new MailingMemberEntity()
                {
                    Status = eMailingMemberStatus.Unsubscribed
                }, query);
            }


            // The manual callback runs only for NoValidation lists. Its exceptions are logged and
            // swallowed, so a failing callback does not stop the send log from being updated.
            switch (mailingList.Validation)
            {
                case eMailinglistValidation.NoValidation:
                    try
                    {
                        unsubscribeCallback?.Invoke(sendlog);
                    }
                    catch (Exception e)
                    {
                        ApplicationLogging.Log("MailingUnsubscribe", e);
                    }
                    break;
            }

            // Only the first unsubscribe time is kept, so repeated clicks do not move the
            // timestamp.
            if (!sendlog.Unsubscribed.HasValue)
                sendlog.Unsubscribed = DateTime.Now;

            if (sendlog.IsDirty)
                sendlog.Save(entityHelper);

            return true;
        }

        /// <summary>
        /// Same as the full overload without progress reporting.
        /// </summary>
        public ImportStats Import(CmsRequestContext requestContext, ImportMailingFileModel model, FileInfo file)
        {
            return Import(requestContext, model, file, null);
        }

        /// <summary>
        /// Imports members from an xls or xlsx sheet: column 0 is the name, 1 the email and an
        /// optional 2 the Aanhef. Each row is counted as Invalid, Exists, Unsubscribed or New. New
        /// members are saved straight as Confirmed with no confirmation mail. Everything runs in
        /// one transaction, which is committed only when model.Test is not true, so a test run
        /// reports counts without keeping any rows.
        /// </summary>
        public ImportStats Import(CmsRequestContext requestContext, ImportMailingFileModel model, FileInfo file, Action<string> onUpdate)
        {
            if (model == null || model.FkMailing == null)
                throw new ArgumentNullException();

            using (var entityHelper = EntityHelper.Create())
            {
                entityHelper.Transaction();
                var stats = new ImportStats()
                {
                    Test = model.Test == true
                };

                // The duplicate check covers the non-null ids from ValidateExistsOn, or the target
                // list alone when that is empty.
                var validateExistsOn = new List<uint>();
                if (!model.ValidateExistsOn.IsEmpty())
                    validateExistsOn.AddNotNull(model.ValidateExistsOn);
                else
                    validateExistsOn.Add(model.FkMailing.Value);

                // This check triggers when ValidateExistsOn is non-empty but holds only nulls,
                // because AddNotNull then adds nothing.
                if (validateExistsOn.IsEmpty())
                    throw new Exception("Can't import without validating an existing list");

                var progressPercentage = new ProgressPercentage();
                // Progress is reported to onUpdate as text such as "40%". The maximum is the
                // sheet's record count.
                progressPercentage.OnUpdate += percentage => onUpdate?.Invoke($"{percentage}%");

                iWillowDataFile datafile = null;

                var filetype = file.MimeType();
                // Any MIME type other than xlsx or xls throws before a single row is read.
                switch (filetype.eMimeType)
                {
                    case eMimeType.xlsx:
                    case eMimeType.xls:
                        var excelFile = new ExcelFile(filetype)
                        {
                            Filename = file.FullName
                        };
                        progressPercentage.SetMax(excelFile.Count);
                        datafile = excelFile;
                        break;

                    default:
                        throw new Exception("Unsupported filetype");
                }

                var row = 0;
                foreach (iWillowDataCollectionRecord record in datafile)
                {
                    // Records missing a name or email cell are skipped before the row counter
                    // moves, so they neither count as the header nor as Invalid.
                    if (record == null || record[0] == null || record[1] == null)
                        continue;

                    var name = record[0];
                    var email = record[1];
                    // Only the first counted record is skipped as a header, and only when
                    // HasHeader is true. Example: header, A, B gives row values 1, 2, 3, and A
                    // reports progress 2.
                    if (row++ == 0 && model.HasHeader == true)
                        continue; // Skip header

                    progressPercentage.SetValue(row);

                    var memberName = name.To<string>();
                    var memberEmail = email.To<string>();
                    var aanhef = record.Fields.Count >= 3 ? record[2].To<string>() : null;

                    // Empty names or emails after Slim, and addresses the validator rejects, each
                    // count as Invalid.
                    if (string.IsNullOrEmpty(memberName = memberName.Slim()))
                    {
                        stats.Invalid++;
                        continue;
                    }

                    if (string.IsNullOrEmpty(memberEmail = memberEmail.Slim()))
                    {
                        stats.Invalid++;
                        continue;
                    }

                    if (!_emailAddressValidation.IsValid(ref memberEmail))
                    {
                        stats.Invalid++;
                        continue;
                    }

                    // Check whether the user already exists
                    if (!validateExistsOn.IsEmpty() && entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.FkMailinglist, validateExistsOn) & new Filter(MailingMemberFields.Email, memberEmail)).Exists())
                    {
                        stats.Exists++;
                        continue;
                    }

                    // Check whether the user has unsubscribed before
                    if (!model.ValidateUnsubscribedOn.IsEmpty() && entityHelper.FetchEntity<MailingMemberEntity>(
                        new Filter(MailingMemberFields.FkMailinglist, model.ValidateUnsubscribedOn) & new Filter(MailingMemberFields.Email, memberEmail) &
                        new Filter(MailingMemberFields.State, eMailingMemberStatus.Unsubscribed)).Exists())
                    {
                        stats.Unsubscribed++;
                        continue;
                    }

                    // Fetch or create a new entity on this mailinglist
                    var mailingMemberEntity = entityHelper.FetchEntity<MailingMemberEntity>(new Filter(MailingMemberFields.FkMailinglist, model.FkMailing.Value) & new Filter(MailingMemberFields.Email, memberEmail))
                        ?? new MailingMemberEntity()
                        {
                            FkMailinglist = model.FkMailing.Value,
                            Name = memberName,
                            Email = memberEmail,
                            DateCreated = DateTime.Now,
                            DateModified = DateTime.Now,
                            Status = eMailingMemberStatus.Confirmed
                        };

                    // The Aanhef comes from the sheet, or from GetAanhef when that cell is absent.
                    // An existing member's Aanhef is replaced only when empty, and its name is
                    // never changed by the import.
                    if (mailingMemberEntity.IsNew || string.IsNullOrEmpty(mailingMemberEntity.Aanhef))
                        mailingMemberEntity.Aanhef = aanhef ?? mailingMemberEntity.GetAanhef();

                    // An existing member that reached this point is counted as Exists as well.
                    if (mailingMemberEntity.IsNew)
                        stats.New++;
                    else
                        stats.Exists++;

                    // Save if dirty
                    if (mailingMemberEntity.IsDirty)
                    {
                        mailingMemberEntity.DateModified = DateTime.Now;
                        mailingMemberEntity.Save(entityHelper);
                    }
                }

                // Without this commit, a test run's writes are never committed.
                if (model.Test != true)
                    entityHelper.Commit();

                return stats;
            }
        }
    }
}
