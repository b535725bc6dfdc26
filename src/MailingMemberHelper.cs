/*
 * Manages mailing list members for the CMS: it lists them with paging and filters, loads one
 * member with its list and tags, saves new or edited members and changes their status. Save and
 * UpdateState each work inside one transaction and register a MemberUpdate event that runs only
 * after the commit succeeds. Details has an overload that takes an existing helper, so Save can
 * reload the member in its own unit of work. The lookup of mailing list labels is held in a static
 * cache that is tied to the list modification date field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Mailing.Activities;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.Models;
using QuaraNo.Cms.Requests;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing
{
    public class MailingMemberHelper
    {
        public readonly MailingService MailingService;
        public readonly MailingListEvents MailingListEvents;

        public MailingMemberHelper(MailingService mailingService, MailingListEvents mailingListEvents)
        {
            MailingService = mailingService;
            MailingListEvents = mailingListEvents;
        }

        /// <summary>
        /// Shared by all instances; MethodCall loads every mailing list ordered by label in its own
        /// helper, and Dependencies names the field the cached result is tied to.
        /// </summary>
        static CacheMethodOutput<List<MailingListModel>> cacheMailinglists = new CacheMethodOutput<List<MailingListModel>>()
        {
            Dependencies = [
                MailingListFields.DateModified,
            ],
            MethodCall = delegate
            {
                using (EntityHelper entityHelper = EntityHelper.Create())
                {
                    return entityHelper.FetchProjection<MailingListModel>(EntityProjectorMapping<MailingListModel>.CreateFromModel(), new Query()
                        .SetTable(MailingListFields.Table)
                        .AddOrder(MailingListFields.Label)
                    );
                }
            }
        };

        /// <summary>
        /// Each read builds a new id-to-label dictionary from the cached list, so callers may
        /// change the result without touching the cache.
        /// </summary>
        public static Dictionary<uint, string> CachedMailinglists
        {
            get
            {
                return cacheMailinglists.GetObject().ToDictionary(k => k.Id.Value, v => v.Label);
            }
        }

        /// <summary>
        /// Returns members newest-modified first; the pager is handed to FetchProjection as well,
        /// so it drives paging besides the filters below.
        /// </summary>
        public List<MailingMemberModel> Overview(CmsRequestContext context, MailingMemberAutoloadModel pager)
        {
            using (var entityHelper = EntityHelper.Create())
            {
                var query = new Query()
                    .SetTable(MailingMemberFields.Table)
                    .AddOrder(MailingMemberFields.DateModified, OrderByDirection.Descending)
                ;

                // With ActiveListsOnly, the join condition drops members whose list has a removal
                // date; otherwise members of removed lists are included.
                if (pager?.Filter?.ActiveListsOnly == true)
                {
                    query.AddJoin(MailingMemberFields.Relations.MailingList, MailingListFields.DateRemoved == null);
                }
                else
                {
                    query.AddJoin(MailingMemberFields.Relations.MailingList);
                }

                // A template filter takes precedence over a single list id: members are then
                // limited to lists linked to that template through the template-lists relation.
                if (pager.FkMailingTemplate != null)
                {
                    query.AddJoin(MailingListFields.Relations.MailingTemplate).AddCondition(MailingTemplateListsFields.FkMailingTemplate == pager.FkMailingTemplate);
                }
                else if (pager.FkMailinglist != null)
                {
                    query.AddCondition(MailingMemberFields.FkMailinglist == pager.FkMailinglist);
                }

                var filter = pager?.Filter;

                if (filter != null)
                {
                    if (!filter.Mailinglist.IsEmpty())
                    {
                        query.AddCondition(MailingListFields.Id == filter.Mailinglist);
                    }

                    if (!filter.State.IsEmpty())
                    {
                        query.AddCondition(MailingMemberFields.State == filter.State);
                    }

                    if (!string.IsNullOrEmpty(filter.Query))
                    {
                        ConditionCollection conditionCollection = new ConditionCollection();
                        // Each space-separated word becomes a wildcard name match, and the matches
                        // are ORed together with an exact email match on the unsplit query; for
                        // example "jan de" finds names containing "jan" or "de", or an email equal
                        // to "jan de".
                        var words = filter.Query.Slim().Split(' ');

                        foreach (var word in words)
                        {
                            conditionCollection.AddWithOr(MailingMemberFields.Name % $"%{word}%");
                        }

                        conditionCollection.AddWithOr(MailingMemberFields.Email == filter.Query);
                        query.AddCondition(conditionCollection);
                    }

                    // Keeps members that lack any one of Aanhef, email or name, since the three
                    // null checks are combined with OR.
                    if (filter.InvalidOnly == true)
                    {
                        query.AddCondition(
                            MailingMemberFields.Aanhef == null
                            | MailingMemberFields.Email == null
                            | MailingMemberFields.Name == null
                        );
                    }
                }

                return entityHelper.FetchProjection(EntityProjectorMapping<MailingMemberModel>.CreateFromModel(), query, pager);
            }
        }

        public MailingMemberModel Details(MailingMemberModel model)
        {
            using (var entityHelper = EntityHelper.Create())
            {
                return Details(entityHelper, model);
            }
        }

        /// <summary>
        /// Left joins keep members without tags, and the grouping merges the joined rows into one
        /// model per member, with its tags collected.
        /// </summary>
        public MailingMemberModel Details(EntityHelper entityHelper, MailingMemberModel model)
        {
            EntityProjector<MailingMemberModel> projector = EntityProjector<MailingMemberModel>.CreateFromModel();

            var query = new Query()
                .SetTable(MailingMemberFields.Table)
                .AddJoin(MailingMemberFields.Relations.MailingList)
                .AddJoin(MailingMemberFields.Relations.MemberTags, JoinType.LeftOuterJoin)
                .AddJoin(MailingMemberTagFields.Relations.Tag, JoinType.LeftOuterJoin)
                .AddCondition(MailingMemberFields.Id == model.Id)
                .AddGroupingAndFields(projector)
            ;

            var record = projector.Merge(entityHelper, query)
                .FirstOrDefault();

            // Proposed is derived from the stored name on every load rather than read from the
            // table.
            record.Proposed = MailingExtensions.GetAanhef(record.Name);

            return record;
        }

        /// <summary>
        /// Runs in one transaction: the target list must exist, a new member is rejected when the
        /// same Slim-ed email is already on that list, then SyncMember writes the member and
        /// reports whether anything changed.
        /// </summary>
        public MailingMemberModel Save(CmsRequestContext requestContext, MailingMemberModel model)
        {
            using (var entityHelper = EntityHelper.Create())
            {
                entityHelper.Transaction();

                var mailingList = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == model.FkMailinglist) ?? throw new Exception("Invalid mailinglist");

                // Captured before SyncMember, which is expected to assign model.Id (checked
                // below), so this flag is the only remaining record that the member was new.
                bool createdMember = !model.Id.HasValue;

                if (createdMember)
                {
                    // Already exists in database
                    if (entityHelper.Count<MailingMemberEntity>(MailingMemberFields.Email == model.Email.Slim() & MailingMemberFields.FkMailinglist == mailingList.Id) > 0)
                    {
                        throw new Exception("Member already exists");
                    }
                }

                bool changes = MailingService.SyncMember(entityHelper, mailingList, model);

                // Without an id, neither the activity nor the update event could reference the
                // member.
                if (model.Id == null)
                {
                    throw new Exception("MailingMember ID is missing");
                }

                // Whether a confirmation is needed is decided before the activity is built, so the
                // activity record is created only when one is sent.
                bool sendConfirm = MailingService.ValidateSendConfirmationIfRequired(mailingList, model);

                if (sendConfirm)
                {
                    var activity = new MailingMemberActivity()
                    {
                        Source = "cms",
                        Account = requestContext.Account,
                        FkMailinglist = mailingList.Id,
                        Name = model.Name,
                        Email = model.Email,
                        Tags = model.Tags,
                        FkMailingMember = model.Id,
                        FkRefProp = model.Id,
                        Existing = !createdMember,
                    };

                    MailingService.SendConfirmationIfRequired(requestContext, entityHelper, mailingList, model, activity);
                    // The activity is saved in the same transaction, so it is committed together
                    // with the member.
                    activity.Save(entityHelper, requestContext);
                }

                if (changes)
                {
                    // Registered only when SyncMember reported changes, and run only after a
                    // successful commit, so listeners never see data that was rolled back.
                    entityHelper.OnCommitSuccesfull += () => MailingListEvents.MemberUpdate(mailingList.Id, model.Id.Value);
                }

                entityHelper.Commit();

                // Reloads through the same helper to return the member with its list and tags as
                // stored.
                return Details(entityHelper, new MailingMemberModel() { Id = model.Id });
            }
        }

        public MailingMemberModel Unsubscribe(CmsRequestContext requestContext, MailingMemberModel model)
        {
            return UpdateState(requestContext, model, eMailingMemberStatus.Unsubscribed);
        }

        public MailingMemberModel Delete(CmsRequestContext requestContext, MailingMemberModel model)
        {
            return UpdateState(requestContext, model, eMailingMemberStatus.Deleted);
        }

        /// <summary>
        /// Sets the status and saves only when that changes the entity (IsDirty); setting the
        /// current status again leaves DateModified unchanged and raises no event, but still
        /// returns the details.
        /// </summary>
        protected virtual MailingMemberModel UpdateState(CmsRequestContext requestContext, MailingMemberModel model, eMailingMemberStatus state)
        {
            using (var entityHelper = EntityHelper.Create())
            {
                entityHelper.Transaction();

                var member = entityHelper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Id == model.Id);

                if (member == null)
                {
                    throw new Exception("Invalid mailinglist member");
                }

                member.Status = state;

                if (member.IsDirty)
                {
                    member.DateModified = DateTime.Now;
                    member.Save(entityHelper);

                    // Queued to run after commit, like in Save, so the update notification follows
                    // only persisted status changes.
                    entityHelper.OnCommitSuccesfull += () => MailingListEvents.MemberUpdate(member.FkMailinglist, member.Id);
                }

                entityHelper.Commit();

                // Reloads through a new helper, after the transaction's own helper has committed.
                return Details(new MailingMemberModel() { Id = member.Id });
            }
        }
    }
}
