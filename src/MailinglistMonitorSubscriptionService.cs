/*
 * Keeps cards per mailing list in step with member data. For each list that monitors
 * subscriptions, a card is added while confirmed members lack Aanhef or Name, and open
 * notifications are removed once none do. Execute walks all such lists, while MailingMemberUpdate
 * handles a single list. Both paths end in UpdateCards, which does the count and the card change
 * inside WaitForLock keyed by the list id.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.Portal.Cards;
using QuaraNo.Common.Threading;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing;

[CartDefinition(Related = CardsDefinitionRelates.PerDomain)]
public class MailinglistMonitorSubscriptionService : Threading.CmsSchedularInstance
{
  public readonly MailinglistHelper MailinglistHelper;
  public readonly CardHelper CardHelper;
  public readonly ILock<MailingListEntity, uint> MailingListEntityLock;

  public MailinglistMonitorSubscriptionService(MailinglistHelper mailinglistHelper, CardHelper cardHelper,
    ILock<MailingListEntity, uint> mailingListEntityLock)
  {
    MailinglistHelper = mailinglistHelper;
    CardHelper = cardHelper;
    MailingListEntityLock = mailingListEntityLock;
  }

  public void MailingMemberUpdate(uint fkMailingList, uint fkMailingMember)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    MailingListModel? mailingList = MailinglistHelper.OverviewMonitorSubscriptions(entityHelper, fkMailingList);
    if (mailingList == null)
    {
      // A list that is missing or does not monitor subscriptions gets no card work.
      return;
    }

    UpdateCards(entityHelper, CardHelper, mailingList);
  }

  public void Execute(CmsRequestContext context, DateTime moment)
  {
    using EntityHelper entityHelper = EntityHelper.Create();
    List<MailingListModel> mailingLists = MailinglistHelper.OverviewMonitorSubscriptions(entityHelper);

    foreach (MailingListModel mailingList in mailingLists)
    {
      UpdateCards(entityHelper, CardHelper, mailingList);
    }
  }

  public void UpdateCards(EntityHelper entityHelper, CardHelper cardHelper, MailingListModel mailingList)
  {
    MailingListEntityLock.WaitForLock(mailingList.Id!.Value, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30),
      cancellation =>
      {
        // Counts the confirmed members of this list that have no Aanhef or no Name. For example, 5
        // confirmed members of which 2 lack a Name give 2, and the card reports 2 record(s).
        int missingCount = entityHelper.Count(
          new Query().SetTable<MailingListFields>()
            .AddJoin<MailingMemberFields>(MailingListFields.Relations.Members)
            .AddCondition(MailingListFields.Id == mailingList.Id & MailingMemberFields.State == eMailingMemberStatus.Confirmed &
                          (MailingMemberFields.Aanhef == null | MailingMemberFields.Name == null)));
        if (missingCount > 0)
        {
          cardHelper.AddCard<MailinglistMonitorSubscriptionService>(mailingList.Id!.Value,
            "Mailinglist name & salutation update required",
            $"The mailinglist {mailingList.Label} has {missingCount} record(s) that require an update",
            "~/CmsMailing/MailingMembers");
        }
        else
        {
          // When every confirmed member is complete, open notifications for this list are removed,
          // so the card goes away once its records are fixed.
          cardHelper.DeleteExistingOpenNotifications<MailinglistMonitorSubscriptionService>(entityHelper,
            mailingList.Id!.Value);
        }
      });
  }
}
