/*
 * Drives the mailing list and member actions end to end through the shared Portal host, posting
 * JSON and checking the answers, and in places reading or changing rows directly through
 * EntityHelper. Each test builds its own lists, members and tags with the helper methods below.
 * Those helpers append the per-instance suffix u to labels, emails and tag names, so rows left by
 * other tests in the same database neither collide nor match searches. The "Portal" collection
 * gives every test one started application and database, and the assembly attribute in Portal
 * stops the tests from running in parallel.
 */
using System;
using System.Net;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class ListsAndMembersTests
    {
        private readonly Portal portal;
        /// <summary>
        /// xunit creates a new instance for each test, so each test gets its own eight-character
        /// suffix taken from a fresh GUID.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ListsAndMembersTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// The suffix goes straight after the given label, which is why callers pass labels with a
        /// trailing space, such as "Count ".
        /// </summary>
        private async Task<uint> NewList(string label, int validation = 1)
        {
            return await this.portal.SaveList(new { Label = label + this.u, Validation = validation, UnsubscribeTemplate = "~/mailing/Unsubscribe/{0}" });
        }

        private async Task<uint> NewMember(uint list, string name, string email, params string[] tags)
        {
            // Passing "count1" gives the address "count1" + u + "@example.com" and the salutation
            // "Beste " + name. With no tags, an empty array is sent.
            return (await this.Data("MailingMemberSave", new { FkMailinglist = list, Name = name, Email = email + this.u + "@example.com", Aanhef = "Beste " + name, Tags = tags })).GetProperty("Id").GetUInt32();
        }

        /// <summary>
        /// Only the id varies; the tests read just the returned state and never these fixed name,
        /// email and salutation values.
        /// </summary>
        private Task<JsonElement> Unsubscribe(uint id) => this.portal.Post("MailingMemberUnsubscribe", new { Id = id, Name = "N", Email = "n@example.com", Aanhef = "A" });

        private Task<JsonElement> Data(string action, object body) => this.portal.Data(action, body);

        private async Task<uint[]> Ids(string action, object body) => Ids(await this.portal.Post(action, body));

        /// <summary>
        /// Keeps the server's order of the Data array, and several tests compare that order exactly
        /// with Assert.Equal.
        /// </summary>
        private static uint[] Ids(JsonElement answer) => answer.GetProperty("Data").EnumerateArray().Select(m => m.GetProperty("Id").GetUInt32()).ToArray();

        /// <summary>
        /// With no name it lists the property names of an object, as with the Errors of a failed
        /// save; otherwise it lists the strings of the named array. Either way the result is sorted
        /// so the comparison does not depend on the server's order.
        /// </summary>
        private static string[] Names(JsonElement items, string name = null) => (name == null ? items.EnumerateObject().Select(e => e.Name) : items.GetProperty(name).EnumerateArray().Select(t => t.GetString())).OrderBy(n => n).ToArray();

        /// <summary>
        /// Single throws when the id is missing or appears twice, so it also checks that the list
        /// shows up exactly once.
        /// </summary>
        private static JsonElement Row(JsonElement answer, uint id) => answer.GetProperty("Data").EnumerateArray().Single(m => m.GetProperty("Id").GetUInt32() == id);

        [Fact]
        public async Task ListIsCreatedReadUpdatedAndRemoved()
        {
            // An empty body yields the defaults for a new list: the unsubscribe template and at
            // least one SMTP profile to choose from.
            var fresh = await this.portal.Post("MailingListNew", new { });
            Assert.Equal("~/mailing/Unsubscribe/{0}", fresh.GetProperty("Data").GetProperty("UnsubscribeTemplate").GetString());
            Assert.NotEmpty(fresh.GetProperty("FormData").GetProperty("DomainSmtp").EnumerateArray());

            var id = await this.NewList("Job list ");
            await this.portal.Post("MailingListSave", new { Id = id, Label = "Job list renamed " + this.u, Validation = 1, UnsubscribeTemplate = "x/{0}" });
            var details = await this.Data("MailingListDetails", new { Id = id });
            Assert.Equal("Job list renamed " + this.u, details.GetProperty("Label").GetString());
            Assert.Equal(1u, details.GetProperty("FkAccountOwner").GetUInt32());
            Assert.Contains(id, await this.Ids("MailingListOverview", new { }));

            // An editor saves the lists of the current domain, and is refused another domain's list, which stays as it was.
            var other = new QuaraNo.Cms.Entities.DomainEntity { Name = "lists-" + this.u };
            // The domain is saved directly, bypassing the actions, so that the next list belongs
            // to a domain other than the one the requests run on.
            using (var helper = EntityHelper.Create())
                other.Save(helper);
            var foreign = await this.portal.SaveList(new { Label = "Foreign " + this.u, FkDomain = other.Id, Validation = 1, UnsubscribeTemplate = "x/{0}" });
            await this.portal.AsEditor(async () =>
            {
                Assert.Equal("Job list by editor " + this.u, (await this.Data("MailingListSave", new { Id = id, Label = "Job list by editor " + this.u, Validation = 1, UnsubscribeTemplate = "x/{0}" })).GetProperty("Label").GetString());
                // PostAsync is used here because Post would fail the test on a non-200 answer; the
                // refusal is read from the raw body.
                var refused = await this.portal.PostAsync("MailingListSave", new { Id = foreign, Label = "Taken " + this.u, Validation = 1, UnsubscribeTemplate = "x/{0}" });
                Assert.Contains("Invalid mailing list", await refused.Content.ReadAsStringAsync());
            });
            var kept = await this.Data("MailingListDetails", new { Id = foreign });
            // The tuple compares label and domain in one assertion, proving the editor's refused
            // save changed neither.
            Assert.Equal(("Foreign " + this.u, other.Id), (kept.GetProperty("Label").GetString(), kept.GetProperty("FkDomain").GetUInt32()));

            // Delete only deactivates the list: it then drops out of the Inactive false overview
            // but still appears with Inactive true.
            Assert.True((await this.portal.Post("MailingListDelete", new { Id = id })).GetProperty("Succes").GetBoolean());
            Assert.DoesNotContain(id, await this.Ids("MailingListOverview", new { Filter = new { Inactive = false } }));
            Assert.Contains(id, await this.Ids("MailingListOverview", new { Filter = new { Inactive = true } }));
        }

        [Fact]
        public async Task ListSaveKeepsOptInFieldsOnlyForDoubleOptAndChecksTheModel()
        {
            // Both lists get the same body apart from Id and Validation; a null Id creates a new
            // list.
            object List(uint? id, int validation) => new { Id = id, Label = "Opt-in " + this.u, Validation = validation, FkDomain = 1, FkDomainSmtpProfile = 1, UnsubscribeTemplate = "u/{0}", OptInMessageSubject = "Subject", OptInMessageBody = "Body", ConfirmPath = "c/{0}" };
            var dbl = await this.Data("MailingListSave", List(null, 2));
            var plain = await this.Data("MailingListSave", List(null, 1));
            var fields = new[] { "OptInMessageSubject", "OptInMessageBody", "ConfirmPath", "FkDomainSmtpProfile" };
            // JsonElement.ToString gives the raw text of a number, so the profile id 1 compares as
            // "1".
            Assert.Equal(new[] { "Subject", "Body", "c/{0}", "1" }, fields.Select(f => dbl.GetProperty(f).ToString()));
            // Although the plain list was sent the same four values, it stores none of them.
            Assert.All(fields, f => Assert.Equal(JsonValueKind.Null, plain.GetProperty(f).ValueKind));

            // Validation is fixed at creation: saving the other value changes neither list.
            var resaved = await this.Data("MailingListSave", List(plain.GetProperty("Id").GetUInt32(), 2));
            Assert.Equal(1, resaved.GetProperty("Validation").GetInt32());
            Assert.Equal(JsonValueKind.Null, resaved.GetProperty("OptInMessageSubject").ValueKind);
            resaved = await this.Data("MailingListSave", List(dbl.GetProperty("Id").GetUInt32(), 1));
            Assert.Equal(2, resaved.GetProperty("Validation").GetInt32());
            Assert.Equal("Subject", resaved.GetProperty("OptInMessageSubject").GetString());

            // Validation 2 without FkDomain and FkDomainSmtpProfile fails, with errors for exactly
            // those two fields.
            var missing = await this.portal.Post("MailingListSave", new { Label = "Missing " + this.u, Validation = 2, UnsubscribeTemplate = "u" });
            Assert.False(missing.GetProperty("Succes").GetBoolean());
            Assert.Equal(new[] { "FkDomain", "FkDomainSmtpProfile" }, Names(missing.GetProperty("Errors")));
            var empty = await this.portal.Post("MailingListSave", new { });
            // An empty body reports errors for exactly these three fields.
            Assert.Equal(new[] { "Label", "UnsubscribeTemplate", "Validation" }, Names(empty.GetProperty("Errors")));
            using var helper = EntityHelper.Create();
            // Counting rows by label shows that the failed save left nothing behind.
            Assert.Equal(0, helper.Count<MailingListEntity>(MailingListFields.Label == "Missing " + this.u));
        }

        [Fact]
        public async Task OverviewCountsConfirmedMembersAndKeepsTheCountOfARemovedList()
        {
            var list = await this.NewList("Count ");
            var removed = await this.NewList("Count removed ");
            var empty = await this.NewList("Count empty ");
            await this.NewMember(list, "One", "count1");
            await this.NewMember(list, "Two", "count2");
            // The list now has three members, but because this one is unsubscribed the expected
            // count below is 2.
            await this.Unsubscribe(await this.NewMember(list, "Three", "count3"));
            await this.NewMember(removed, "Four", "count4");
            await this.portal.Post("MailingListDelete", new { Id = removed });

            // A filter with no properties shows only active lists, so the removed list is absent.
            var active = await this.portal.Post("MailingListOverview", new { Filter = new { } });
            Assert.Equal("2", Row(active, list).GetProperty("MemberCount").GetString());
            Assert.Equal("0", Row(active, empty).GetProperty("MemberCount").GetString());
            Assert.DoesNotContain(removed, Ids(active));
            var all = await this.portal.Post("MailingListOverview", new { Filter = new { Inactive = true } });
            // With Inactive true the removed list appears and still counts its one member.
            Assert.Equal("1", Row(all, removed).GetProperty("MemberCount").GetString());
            // Domain 999 is expected to have no lists, so the overview comes back empty.
            Assert.Empty(await this.Ids("MailingListOverview", new { Filter = new { FkDomain = new[] { 999 } } }));
        }

        [Fact]
        public async Task MemberIsSavedReadUnsubscribedAndDeleted()
        {
            var list = await this.NewList("Member job ");
            var id = await this.NewMember(list, "Jan de Vries", "jan", "Job" + this.u);
            var member = await this.Data("MailingMemberDetails", new { Id = id });
            // Each field is compared through ToString, so State 1 and Validation 1 compare as
            // text; Proposed must equal the salutation that was sent.
            Assert.Equal(new[] { "1", "1", "Member job " + this.u, "Beste Jan" }, new[] { "State", "Validation", "Mailinglist", "Proposed" }.Select(f => member.GetProperty(f).ToString()));
            Assert.Equal(new[] { "Job" + this.u }, Names(member, "Tags"));
            Assert.Equal(new[] { id }, await this.Ids("MailingMemberOverview", new { FkMailinglist = list }));

            // Unsubscribing yields state 2, and deleting then answers the member with state 3
            // instead of removing it.
            Assert.Equal(2, (await this.Unsubscribe(id)).GetProperty("Data").GetProperty("State").GetInt32());
            Assert.Equal(3, (await this.Data("MailingMemberDelete", new { Id = id })).GetProperty("State").GetInt32());
            Assert.Empty(await this.Ids("MailingMemberLogOverview", new { FkMember = id }));
        }

        [Fact]
        public async Task TagsAreAddedReusedIgnoringCaseUnlinkedAndSearched()
        {
            var list = await this.NewList("Tags ");
            string a = "alpha" + this.u, b = "beta" + this.u;
            var first = await this.NewMember(list, "First", "tag1", a);
            // The tags are the first tag in capitals and the second padded with spaces. The
            // search, itself in capitals, must return exactly the two lower-case tags, showing
            // that tags are reused ignoring case, trimmed, and searched ignoring case.
            var second = await this.NewMember(list, "Second", "tag2", a.ToUpperInvariant(), " " + b + " ");
            Assert.Equal(new[] { a, b }, Names(await this.portal.Post("SearchTags", new { search = this.u.ToUpperInvariant() }), "Data"));

            // Resaving with only the second tag also changes name, email and salutation; the next
            // check reads name and salutation back.
            var member = await this.Data("MailingMemberSave", new { Id = second, FkMailinglist = list, Name = "Second renamed", Email = "x@example.com", Aanhef = "Hallo", Tags = new[] { b } });
            Assert.Equal("Second renamed Hallo", member.GetProperty("Name") + " " + member.GetProperty("Aanhef"));
            Assert.Equal(new[] { b }, Names(member, "Tags"));
            // Exactly one tag link is left for the second member once the first tag is removed
            // from it.
            using (var helper = EntityHelper.Create())
                Assert.Equal(1, helper.Count<MailingMemberTagEntity>(MailingMemberTagFields.FkMailingMember == second));
            // Removing the link from the second member leaves the first member's link to the same
            // tag in place.
            Assert.Equal(new[] { a }, Names(await this.Data("MailingMemberDetails", new { Id = first }), "Tags"));

            // A search of spaces only still succeeds, but its Data is null.
            var none = await this.portal.Post("SearchTags", new { search = "  " });
            Assert.True(none.GetProperty("Succes").GetBoolean());
            Assert.Equal(JsonValueKind.Null, none.GetProperty("Data").ValueKind);
        }

        [Fact]
        public async Task DuplicateMemberIsRefused()
        {
            var list = await this.NewList("Duplicate ");
            await this.NewMember(list, "Once", "dup");
            // The same address on the same list with a different name is answered with status 500
            // and a plain text message.
            var response = await this.portal.PostAsync("MailingMemberSave", new { FkMailinglist = list, Name = "Twice", Email = "dup" + this.u + "@example.com", Aanhef = "Beste" });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Member already exists", await response.Content.ReadAsStringAsync());
            Assert.Single(await this.Ids("MailingMemberOverview", new { FkMailinglist = list }));
        }

        [Fact]
        public async Task MemberOverviewFilters()
        {
            var gone = await this.NewList("Filter gone ");
            var list = await this.NewList("Filter ");
            var anna = await this.NewMember(gone, "Anna Zwart", "anna");
            var bert = await this.NewMember(list, "Bert Wit", "bert");
            var cor = await this.NewMember(list, "Cor Groen", "cor");
            await this.Unsubscribe(bert);
            await this.portal.Post("MailingListDelete", new { Id = gone });
            using (var helper = EntityHelper.Create())
            {
                // The member's salutation is cleared directly in the database, so the save
                // action's own rules do not apply to it.
                var entity = helper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Id == cor);
                entity.Aanhef = null;
                entity.Save(helper);
            }

            // PageSize is 1 only when a page is given, so page 2 returns the second member of the
            // list.
            async Task<uint[]> Find(object filter, uint? fkList = null, int? page = null) => await this.Ids("MailingMemberOverview", new { FkMailinglist = fkList, Page = page, PageSize = page == null ? null : (int?)1, Filter = filter });
            var both = new[] { gone, list };
            Assert.Equal(new[] { bert, cor }, await Find(null, list));
            Assert.Equal(new[] { cor }, await Find(null, list, 2));
            Assert.Equal(new[] { bert, cor, anna }, await Find(new { Mailinglist = both }));
            Assert.Equal(new[] { bert }, await Find(new { Mailinglist = both, State = new[] { 2 } }));
            // Both members are found because each of their names contains one of the two words in
            // the query.
            Assert.Equal(new[] { bert, anna }, await Find(new { Mailinglist = both, Query = "zwart wit" }));
            Assert.Equal(new[] { anna }, await Find(new { Mailinglist = both, Query = "anna" + this.u + "@example.com" }));
            // A full address matches, but an address cut short before ".com" matches no one.
            Assert.Empty(await Find(new { Mailinglist = both, Query = "anna" + this.u + "@example" }));
            // This drops the member whose list was deleted earlier.
            Assert.Equal(new[] { bert, cor }, await Find(new { Mailinglist = both, ActiveListsOnly = true }));
            // Only the member whose salutation was cleared is returned.
            Assert.Equal(new[] { cor }, await Find(new { Mailinglist = both, InvalidOnly = true }));

            // Saves a mailing aimed at the remaining list, so the overview below can select
            // members by that mailing.
            var template = (await this.Data("MailingDetailsSave", new { FkDomain = 1, Generator = 1, Subject = "Filter " + this.u, FkSmtpProfile = 1, FkMailingLists = new[] { list } })).GetProperty("Id").GetUInt32();
            var byTemplate = await this.portal.Post("MailingMemberOverview", new { FkMailingTemplate = template });
            Assert.Equal(new[] { bert, cor }, Ids(byTemplate));
            // The selection includes the member without a salutation, and FormData reports Valid
            // as false.
            Assert.False(byTemplate.GetProperty("FormData").GetProperty("Valid").GetBoolean());
        }
    }
}
