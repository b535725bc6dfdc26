/*
 * Tests that the mailing-list subscription monitor keeps a card for a monitored list while
 * confirmed members lack a salutation, and removes it once none do. Members are added through
 * MailingService, through posted portal actions, or by saving entities directly, and the Card
 * helper reads back the single card for a list after each step. The second test saves a member
 * without going through the service, then calls the monitor's Execute directly to check the
 * scheduled pass.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Portal.Cards;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    /// <summary>The subscription monitor raises a card for a monitored list whose confirmed members lack a salutation.</summary>
    [Collection("Portal")]
    public class MonitorTests
    {
        private readonly Portal portal;

        public MonitorTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Returns the id that SaveList gives the new list, so the other helpers can look the list
        /// up by it.
        /// </summary>
        private async Task<uint> NewList(string label, bool monitor)
        {
            return await this.portal.SaveList(new
            {
                Label = label,
                Validation = (int)eMailinglistValidation.NoValidation,
                MonitorSubscriptions = monitor,
                UnsubscribeTemplate = "~/mailing/Unsubscribe/{0}"
            });
        }

        /// <summary>Adds a member as the API does: no salutation.</summary>
        private uint AddMember(uint fkList, string email)
        {
            // The scope exists to resolve CmsRequestContext; both scope and helper are disposed
            // when the method returns.
            using var scope = this.portal.Services.CreateScope();
            using var helper = EntityHelper.Create();
            var list = helper.FetchEntity<MailingListEntity>(MailingListFields.Id == fkList);
            this.portal.Services.GetRequiredService<MailingService>()
                .AddMember(scope.ServiceProvider.GetRequiredService<CmsRequestContext>(), helper, list, "api", "Api member", email, null);
            // Filtering on both email and list keeps a member with the same email on another list
            // from matching.
            return helper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Email == email & MailingMemberFields.FkMailinglist == fkList).Id;
        }

        private static CardEntity Card(uint fkList)
        {
            using var helper = EntityHelper.Create();
            // A card belongs to a list through the monitor type's full name as Definition and the
            // list id as FkRef.
            var cards = helper.FetchCollection<CardEntity>(CardFields.Definition == typeof(MailinglistMonitorSubscriptionService).FullName & CardFields.FkRef == fkList);
            // More than one card for the same list fails the test, so repeated events must update
            // the existing card.
            Assert.True(cards.Count <= 1);
            return cards.Count == 0 ? null : cards[0];
        }

        [Fact]
        public async Task MembersWithoutSalutationRaiseOneCardThatGoesOnceNoneLack()
        {
            var list = await this.NewList("Monitor events", true);
            var first = this.AddMember(list, "monitor.first@example.com");
            var card = Card(list);
            Assert.Equal("Mailinglist name & salutation update required", card.Title);
            Assert.Equal("The mailinglist Monitor events has 1 record(s) that require an update", card.Text);
            Assert.Equal("~/CmsMailing/MailingMembers", card.Url);
            // Dropping the leading '~' turns "~/CmsMailing/MailingMembers" into a path the HTTP
            // client can request.
            var page = await this.portal.Client.GetAsync(card.Url.TrimStart('~'));
            Assert.True(page.IsSuccessStatusCode, card.Url);

            // A second member updates the list's one open card.
            var second = this.AddMember(list, "monitor.second@example.com");
            Assert.Contains("has 2 record(s)", Card(list).Text);

            // A state change counts only confirmed members.
            await this.portal.Post("MailingMemberDelete", new { Id = second });
            Assert.Contains("has 1 record(s)", Card(list).Text);

            // Saving a salutation for the last remaining member leaves no records to update, so
            // the card is removed.
            await this.portal.Post("MailingMemberSave", new { Id = first, FkMailinglist = list, Name = "Api member", Email = "monitor.first@example.com", Aanhef = "Dear" });
            Assert.Null(Card(list));
        }

        [Fact]
        public async Task ScheduledExecuteRaisesCardsForMonitoredListsOnly()
        {
            var monitored = await this.NewList("Monitor scheduled", true);
            var unmonitored = await this.NewList("Monitor off", false);
            // This list has a member without a salutation, yet the assertion below expects it
            // never gets a card.
            this.AddMember(unmonitored, "monitor.off@example.com");

            // Written behind the events' back: no card until the scheduled pass.
            using (var helper = EntityHelper.Create())
            {
                // Status is Confirmed so that the scheduled pass counts this member even though no
                // event raised a card.
                new MailingMemberEntity { FkMailinglist = monitored, Email = "monitor.quiet@example.com", Name = "Quiet", Status = eMailingMemberStatus.Confirmed, DateCreated = DateTime.Now }.Save(helper);
            }
            Assert.Null(Card(monitored));

            using (var scope = this.portal.Services.CreateScope())
            {
                // Execute runs with the scoped request context and the current time, so the test
                // does not wait for a scheduler.
                this.portal.Services.GetRequiredService<MailinglistMonitorSubscriptionService>().Execute(scope.ServiceProvider.GetRequiredService<CmsRequestContext>(), DateTime.Now);
            }
            Assert.Contains("Monitor scheduled has 1 record(s)", Card(monitored).Text);
            Assert.Null(Card(unmonitored));
        }
    }
}
