/*
 * Reads and writes mailing lists. The overview queries join members with a left outer join that
 * keeps only confirmed members, so a list with no such members still appears and its MemberCount
 * is built from the joined member ids alone. Reads that take an EntityHelper let a caller share
 * one helper across calls, while their parameterless twins create and dispose their own. Delete
 * and Save change a list inside a transaction and commit after the entity is stored; Save then
 * reads the list back through Details on the same helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing;

public class MailinglistHelper
{
  public List<MailingListModel> Overview(iPagerModel pager)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    EntityProjector<MailingListModel> projector =
      EntityProjector<MailingListModel>.CreateFromModel().Set(m => m.MemberCount,MailingMemberFields.Id.Aggregation());
    Query query = new Query().SetTable<MailingListFields>().AddJoin<MailingMemberFields>(MailingListFields.Relations.Members, JoinType.LeftOuterJoin,
      MailingMemberFields.State == null | MailingMemberFields.State == eMailingMemberStatus.Confirmed)
                  .AddOrder<MailingListFields>(MailingListFields.Label)
                  .UsePager(pager).AddGroupingAndFields(projector);
    return projector.Merge(entityHelper, query);
  }

  public List<MailingListModel> OverviewByDomain(CmsRequestContext requestContext, MailingAutoloadModel pager)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    EntityProjector<MailingListModel> projector =
      EntityProjector<MailingListModel>.CreateFromModel().Set(m => m.MemberCount, MailingMemberFields.Id.Aggregation());
    Query query = new Query().SetTable<MailingListFields>().AddJoin<QuaraNo.Cms.Entities.DomainEntity>(MailingListFields.Relations.Domain, JoinType.LeftOuterJoin)
      .AddJoin<MailingMemberFields>(MailingListFields.Relations.Members, JoinType.LeftOuterJoin,
        MailingMemberFields.State == null | MailingMemberFields.State == eMailingMemberStatus.Confirmed)
      .AddCondition(MailingListFields.FkDomain == requestContext.Domain.Id | MailingListFields.FkDomain == null)
      .AddOrder(MailingListFields.Label);

    // Without a pager or filter, neither narrowing below applies, so removed lists are listed as
    // well.
    if (pager?.Filter != null)
    {
      List<uint> fkDomainList = pager.Filter.FkDomain;
      if (fkDomainList != null && !fkDomainList.IsEmpty())
      {
        // A non-empty domain list narrows the result further, on top of the current-domain rule
        // above.
        query.AddCondition(MailingListFields.FkDomain == fkDomainList);
      }

      // When Inactive is null or false, lists with a removal date are hidden; only true shows
      // them.
      if (pager.Filter.Inactive != true)
      {
        query.AddCondition(MailingListFields.DateRemoved == null);
      }
    }
    
    query.UsePager(pager).AddGroupingAndFields(projector);

    return projector.Merge(entityHelper, query);
  }

  public List<MailingListModel> OverviewMonitorSubscriptions()
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    return OverviewMonitorSubscriptions(entityHelper);
  }

  public List<MailingListModel> OverviewMonitorSubscriptions(EntityHelper entityHelper)
  {
    EntityProjector<MailingListModel> projector = EntityProjector<MailingListModel>.CreateFromModel();
    Query query = new Query().SetTable<MailingListFields>()
      .AddCondition(MailingListFields.MonitorSubscriptions == true)
      .AddOrder(MailingListFields.Label);
    return projector.Merge(entityHelper, query);
  }

  /// <summary>
  /// Returns null when the list does not exist or does not monitor subscriptions, which
  /// MailingMemberUpdate uses to skip the list.
  /// </summary>
  public MailingListModel? OverviewMonitorSubscriptions(EntityHelper entityHelper, uint fkMailingList)
  {
    EntityProjector<MailingListModel> projector = EntityProjector<MailingListModel>.CreateFromModel();
    Query query = new Query().SetTable<MailingListFields>()
      .AddCondition(MailingListFields.MonitorSubscriptions == true)
      .AddCondition(MailingListFields.Id == fkMailingList)
      .AddOrder(MailingListFields.Label);
    return projector.Merge(entityHelper, query).FirstOrDefault();
  }

  public MailingListModel? Details(uint fkMailinglist)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    return Details(entityHelper, fkMailinglist);
  }

  /// <summary>
  /// Returns null when no list has this id.
  /// </summary>
  public MailingListModel? Details(EntityHelper entityHelper, uint fkMailinglist)
  {
    EntityProjector<MailingListModel> projector = EntityProjector<MailingListModel>.CreateFromModel();
    Query query = new Query().SetTable<MailingListFields>()
      .AddCondition(MailingListFields.Id == fkMailinglist);
    return projector.Merge(entityHelper, query).FirstOrDefault();
  }

  /// <summary>
  /// Acts as a soft delete: the row stays and only gets a removal date, which OverviewByDomain uses
  /// to hide it unless the filter asks for inactive lists. Returns true, or throws when the id
  /// matches no list.
  /// </summary>
  public virtual bool Delete(CmsRequestContext requestContext, MailingListModel model)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    entityHelper.Transaction();
    MailingListEntity entity = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == model.Id) ??
                               throw new Exception("Invalid mailing list");
    entity.DateRemoved = DateTime.Now;
    if (entity.IsDirty)
    {
      entity.DateModified = DateTime.Now;
      entity.Save(entityHelper);
    }

    entityHelper.Commit();
    return true;
  }

  public MailingListModel Save(CmsRequestContext requestContext, MailingListModel model)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    entityHelper.Transaction();
    bool isAdmin = requestContext.IsAdmin();

    // When no list matches the id, a new list is started, owned by the current account.
    MailingListEntity entity = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == model.Id) ?? new MailingListEntity
    {
      DateCreated = DateTime.Now, FkAccountOwner = requestContext.Account.Id.Value
    };
    // Non-admins only change the lists their overview shows: those of the current domain or of none.
    if (!isAdmin && !entity.IsNew && entity.FkDomain != null && entity.FkDomain != requestContext.Domain.Id)
      throw new Exception("Invalid mailing list");
    // The validation mode is set only on creation, so the model must carry one then. Later saves
    // keep the stored mode whatever the model says.
    if (entity.IsNew)
    {
      entity.Validation = model.Validation.Value;
    }

    bool isDoubleOpt = entity.Validation == eMailinglistValidation.DoubleOpt;

    entity.Label = model.Label;
    entity.MonitorSubscriptions = model.MonitorSubscriptions;
    // Non-admins cannot move a list to another domain or change its authorization. For them the
    // domain is forced to the current one and the stored authorization is kept.
    entity.FkDomain = isAdmin ? model.FkDomain : requestContext.Domain.Id;
    entity.FkAuthorization = isAdmin ? model.FkAuthorization : entity.FkAuthorization;
    // The opt-in fields are stored only for double opt-in lists. For any other mode they are
    // cleared, even if the model supplies them.
    entity.FkDomainSmtpProfile = isDoubleOpt ? model.FkDomainSmtpProfile : null;
    entity.OptInMessageBody = isDoubleOpt ? model.OptInMessageBody : null;
    entity.OptInMessageSubject = isDoubleOpt ? model.OptInMessageSubject : null;
    entity.ConfirmPath = isDoubleOpt ? model.ConfirmPath : null;
    entity.UnsubscribeTemplate = model.UnsubscribeTemplate;
    if (entity.IsDirty)
    {
      entity.DateModified = DateTime.Now;
      entity.Save(entityHelper);
    }

    entityHelper.Commit();
    // Returns the list as stored, read back on the same helper after the commit.
    return Details(entityHelper, entity.Id)!;
  }
}
