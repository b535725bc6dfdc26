/*
 * Integration tests of the mailing member API that OAuth apps call. Each test creates a mailing
 * list through the portal's admin endpoints and links the app labelled "website" to it. It then
 * reads that link's access token from the list's API overview and calls
 * /api/MailingMemberApiService with the token as bearer. The tests share the "Portal" collection
 * fixture and its database, so every label and address carries a per-test random suffix. The
 * assertions cover the overview row, the members the API returns, the stored member status and the
 * opt-in mail written to the portal's mail folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class ApiTests
    {
        private readonly Portal portal;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 8-hex-character
        /// suffix; it keeps labels and addresses apart in the shared database, so Single() only
        /// sees this test's rows.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ApiTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>A list in the seeded address book (or in none), NoValidation or DoubleOpt with the seeded SMTP profile.</summary>
        private async Task<uint> List(string label, bool addressBook, bool doubleOpt = false)
        {
            // The MailingListNew template supplies the list's default Data; its FormData holds the
            // choices for SMTP profile and address book used below.
            var fresh = await this.portal.Post("MailingListNew", new { });
            var form = fresh.GetProperty("FormData");
            var list = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(fresh.GetProperty("Data").GetRawText());
            list["Label"] = label + this.u;
            // Validation is sent as its number: 2 when doubleOpt is set, 1 otherwise.
            list["Validation"] = doubleOpt ? 2 : 1;
            list["FkDomainSmtpProfile"] = form.GetProperty("DomainSmtp")[0].GetProperty("Id").GetUInt32();
            // A list saved without an address book is the case AddApp refuses in the second test.
            list["FkAuthorization"] = addressBook ? form.GetProperty("AddressBooks")[0].GetProperty("Id").GetUInt32() : null;
            return await this.portal.SaveList(list);
        }

        private async Task<HttpResponseMessage> AddApp(uint list)
        {
            var apps = (await this.portal.Post("MailingListApiOAuthApps", new { })).GetProperty("FormData").GetProperty("OAuthApps");
            // Single throws unless exactly one offered app has the label "website".
            var app = apps.EnumerateArray().Single(a => a.GetProperty("Label").GetString() == "website").GetProperty("Id").GetUInt32();
            // The raw response is returned so callers can assert either the JSON Succes flag or
            // the refusal text.
            return await this.portal.PostAsync("MailingListApiOAuthAppsAdd", new { FkCmsMailing = list, FkOAuthApp = app });
        }

        /// <summary>Calls a method of the member API as an app does, with the token as bearer.</summary>
        private Task<HttpResponseMessage> Api(string method, string token, object body = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/MailingMemberApiService/" + method)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return this.portal.Client.SendAsync(request);
        }

        private async Task<string> LinkedToken(uint list)
        {
            Assert.True(JsonDocument.Parse(await (await this.AddApp(list)).Content.ReadAsStringAsync()).RootElement.GetProperty("Succes").GetBoolean());
            var rows = (await this.portal.Post("MailingListApiOverview", new { FkMailingList = list })).GetProperty("Data");
            // Takes the first overview row, the link just made on this new list.
            return rows[0].GetProperty("AccessToken").GetString();
        }

        [Fact]
        public async Task AppTokenOfAListAddsAndReadsItsMembers()
        {
            var list = await this.List("Api ", true);
            Assert.True(JsonDocument.Parse(await (await this.AddApp(list)).Content.ReadAsStringAsync()).RootElement.GetProperty("Succes").GetBoolean());

            // Single asserts that linking the app produced exactly one API row for the list.
            var row = (await this.portal.Post("MailingListApiOverview", new { FkMailingList = list })).GetProperty("Data").EnumerateArray().Single();
            Assert.Equal("Website sign-up form", row.GetProperty("AppDescription").GetString());
            Assert.Equal(1, row.GetProperty("AccessType").GetInt32());
            Assert.Equal("Admin", row.GetProperty("Name").GetString());
            // The token is expected to be valid for 1825 days from today; only the date parts are
            // compared.
            Assert.Equal(DateTime.Now.AddDays(1825).Date, row.GetProperty("DateValidTill").GetDateTime().Date);
            var token = row.GetProperty("AccessToken").GetString();

            var email = "api" + this.u + "@example.com";
            var add = await this.Api("AddMember", token, new { Name = "Api Member", Email = email, Tags = new[] { "Web" + this.u } });
            // AddMember answers with the bare body "true".
            Assert.Equal("true", await add.Content.ReadAsStringAsync());

            var members = JsonDocument.Parse(await (await this.Api("Members", token)).Content.ReadAsStringAsync()).RootElement;
            var member = members.EnumerateArray().Single();
            Assert.Equal("Api Member", member.GetProperty("Name").GetString());
            Assert.Equal(email, member.GetProperty("Email").GetString());
            Assert.Equal("Web" + this.u, member.GetProperty("Tags").EnumerateArray().Single().GetString());
            using var helper = EntityHelper.Create();
            // The list was created without double opt-in, so an API-added member is stored
            // Confirmed at once.
            Assert.Equal(eMailingMemberStatus.Confirmed, helper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Email == email).Status);
        }

        [Fact]
        public async Task ListWithoutAddressBookIsRefusedAndUnknownTokensAreUnauthorized()
        {
            var list = await this.List("Api no book ", false);
            var refused = await this.AddApp(list);
            Assert.False(refused.IsSuccessStatusCode);
            Assert.Equal("Mailinglist requires an authorization", await refused.Content.ReadAsStringAsync());
            // A refused link leaves the list with no API rows.
            Assert.Empty((await this.portal.Post("MailingListApiOverview", new { FkMailingList = list })).GetProperty("Data").EnumerateArray());

            // A token that was never issued is answered 401 before any member data is read.
            Assert.Equal(HttpStatusCode.Unauthorized, (await this.Api("Members", "unknown" + this.u)).StatusCode);
        }

        [Fact]
        public async Task DoubleOptListLeavesTheApiMemberPendingWithAnOptInMail()
        {
            var token = await this.LinkedToken(await this.List("Api double ", true, true));
            var email = "pending" + this.u + "@example.com";
            Assert.True((await this.Api("AddMember", token, new { Name = "Pending Member", Email = email })).IsSuccessStatusCode);

            using var helper = EntityHelper.Create();
            Assert.Equal(eMailingMemberStatus.Pending, helper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Email == email).Status);
            // Exactly one .eml file in the mail folder may address this member; the random suffix
            // keeps other tests' mails from matching.
            Assert.Single(Directory.GetFiles(this.portal.MailFolder, "*.eml").Select(File.ReadAllText), m => m.Contains("<" + email + ">"));
        }
    }
}
