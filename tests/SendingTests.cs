/*
 * Runs the mailing send actions end to end against the shared Portal fixture. Each test first
 * builds its own list, members and Bee mailing template through the portal's actions, then posts a
 * send and polls for the outcome. The helpers are used in order: List, Member and Mailing set up
 * data; Done waits for the background send to mark its message Done; Log waits until every send
 * log row has a numeric state; Mails reads the .eml files the portal writes to its mail folder.
 * The suffix u keeps labels, subjects and addresses apart between tests that share the portal, and
 * Until caps every wait at about ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    /// <summary>
    /// Every class in the Portal collection gets the same Portal instance, and xUnit runs them one
    /// at a time. That matters because a test here changes the portal's shared configuration while
    /// it runs.
    /// </summary>
    [Collection("Portal")]
    public class SendingTests
    {
        /// <summary>
        /// The template covers each rewriting case the first test checks: relative "~/" links and
        /// images, an absolute link that must stay as it is, a link inside an mso conditional
        /// comment, and the [salutation] and [unsubscribe] placeholders.
        /// </summary>
        private const string Html = "<html><body><p>[salutation],</p><p>Read <a href=\"~/news\">the news</a> or <a href=\"https://example.org/x\">elsewhere</a>.</p><img src=\"~/logo.png\">"
            + "<!--[if mso]><v:rect href=\"~/mso\" style=\"width:1px\"></v:rect><![endif]--><p><a href=\"[unsubscribe]\">Unsubscribe</a></p></body></html>";
        /// <summary>
        /// Utm is the query as it appears in headers, in the plain-text part and inside the
        /// conditional comment. UtmHtml is the same query with each &amp; written as &amp;amp;, as
        /// it appears in HTML attributes. Both must match the UtmSource, UtmMedium and UtmCampaign
        /// fields set in Mailing.
        /// </summary>
        private const string Utm = "utm_source=mail&utm_medium=email&utm_campaign=june", UtmHtml = "utm_source=mail&amp;utm_medium=email&amp;utm_campaign=june";

        private readonly Portal portal;
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        public SendingTests(Portal portal)
        {
            this.portal = portal;
        }

        private Task<JsonElement> Data(string action, object body) => this.portal.Data(action, body);

        /// <summary>
        /// The first test expects the mail's unsubscribe URL to contain /mailing/Unsubscribe/
        /// followed by a key, which follows the {0} pattern set here.
        /// </summary>
        private Task<uint> List() => this.portal.SaveList(new { Label = "Send " + this.u, Validation = 1, UnsubscribeTemplate = "~/mailing/Unsubscribe/{0}" });

        /// <summary>Saves a complete member and answers its address.</summary>
        private async Task<string> Member(uint list, string name, string domain = "mailtest.example", string aanhef = null)
        {
            // The default salutation "Beste " plus the name is what [salutation] becomes in the
            // mail body. The address is built twice in the same way so the method can answer it
            // without reading the member back.
            await this.portal.Post("MailingMemberSave", new { FkMailinglist = list, Name = name, Email = name + this.u + "@" + domain, Aanhef = aanhef ?? "Beste " + name });
            return name + this.u + "@" + domain;
        }

        /// <summary>A Bee mailing template on the lists, with its Bee template; answers the fields the send actions take.</summary>
        private async Task<Dictionary<string, object>> Mailing(params uint[] lists)
        {
            // This dictionary is also the request body for the later send actions, so it gains Id
            // and FkBeeTemplate below. The UTM fields produce the Utm query, and Subject carries u
            // so each test's .eml files can be told apart.
            var fields = new Dictionary<string, object> { ["FkDomain"] = 1, ["Generator"] = 1, ["Subject"] = "News " + this.u, ["FkSmtpProfile"] = 1, ["UtmSource"] = "mail", ["UtmMedium"] = "email", ["UtmCampaign"] = "june", ["Preheader"] = "Preview text", ["FkMailingLists"] = lists };
            // The template must be saved first, because the Bee template save below needs its Id
            // as FkMailingTemplate.
            fields["Id"] = (await this.Data("MailingDetailsSave", fields)).GetProperty("Id").GetUInt32();
            await this.portal.Post("MailingDetailsBeeTemplateSave", new { FkMailingTemplate = fields["Id"], Label = "Bee " + this.u, Template = "{}", HtmlTemplate = Html });
            // The Bee template save links the template, so the details are read again to get
            // FkBeeTemplate. The send actions need it, and the test-mail test removes it to get a
            // refusal.
            fields["FkBeeTemplate"] = (await this.Data("MailingDetails", new { Id = fields["Id"] })).GetProperty("FkBeeTemplate").GetUInt32();
            return fields;
        }

        /// <summary>Reads until done or for about ten seconds; answers the last value read.</summary>
        private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
        {
            // The value is read at most 101 times (i from 0 to 100), with 100 ms pauses between
            // reads, which is roughly ten seconds. The last value is returned even when done never
            // held, so callers still assert on it.
            for (var i = 0; ; i++)
            {
                var value = await read();
                if (done(value) || i == 100)
                    return value;
                await Task.Delay(100);
            }
        }

        /// <summary>The newest message of the mailing template, once the background send has set it Done.</summary>
        private async Task<uint> Done(object template)
        {
            // The wait ends when the overview has a first entry and that entry is Done. The
            // assertion after it makes a timeout fail with a clear mismatch instead of returning a
            // message that has not finished.
            var messages = await Until(() => this.Data("GetMessageOverview", new { Id = template }), m => m.GetArrayLength() > 0 && m[0].GetProperty("State").GetInt32() == (int)eMailingMessageStatus.Done);
            Assert.Equal((int)eMailingMessageStatus.Done, messages[0].GetProperty("State").GetInt32());
            return messages[0].GetProperty("Id").GetUInt32();
        }

        /// <summary>The send log rows of a message, newest first, as "address state", once every row has its final state.</summary>
        private async Task<string[]> Log(uint message, int count)
        {
            // The wait ends only when there are exactly count rows and every State is a number.
            // Casting that number to MailingLogState turns it into its enum name, giving strings
            // like "address OK".
            var rows = await Until(() => this.Data("MailingSendLog", new { FkMailingMessage = message }), r => r.GetArrayLength() == count && r.EnumerateArray().All(l => l.GetProperty("State").ValueKind == JsonValueKind.Number));
            return rows.EnumerateArray().Select(r => r.GetProperty("Email").GetString() + " " + (MailingLogState)r.GetProperty("State").GetInt32()).ToArray();
        }

        /// <summary>The .eml files written for the address, their base64 parts decoded.</summary>
        private string[] Mails(string email) => !Directory.Exists(this.portal.MailFolder) ? new string[0] : Directory.GetFiles(this.portal.MailFolder, "*.eml").Select(File.ReadAllText)
            .Where(m => m.Contains("<" + email + ">"))
            .Select(m => Regex.Replace(m, @"(?<=base64\r\n\r\n)[A-Za-z0-9+/=\r\n]+", p => Encoding.UTF8.GetString(Convert.FromBase64String(p.Value)))).ToArray();

        /// <summary>
        /// Sends to two complete members and checks four things: the log, each member's single mail
        /// with its headers and rewritten body, the message counters, and the SendMailing activity
        /// reaching 100 percent.
        /// </summary>
        [Fact]
        public async Task BeeMailingGoesToEveryCompleteMemberInTheBackground()
        {
            var list = await this.List();
            var anna = await this.Member(list, "Anna");
            // A salutation left as its placeholder is text in the mail, not markup.
            var bert = await this.Member(list, "Bert", aanhef: "Beste <voornaam>");
            var mailing = await this.Mailing(list);
            // This action only queues the send, which is why Done polls for the message to finish.
            await this.portal.Post("MailingSaveAndSend", mailing);

            var message = await this.Done(mailing["Id"]);
            // Log rows come newest first, so the member added second comes first.
            Assert.Equal(new[] { bert + " OK", anna + " OK" }, await this.Log(message, 2));
            // The second member's salutation is expected HTML-escaped, as "Beste
            // &lt;voornaam&gt;".
            foreach (var (email, name) in new[] { (anna, "Anna"), (bert, "&lt;voornaam&gt;") })
            {
                // Mails keeps only files that contain "<address>", so each member must have
                // exactly one.
                var mail = Assert.Single(this.Mails(email));
                // The portal's own address on the domain's DNS name (localhost), the key encrypted per send log row.
                var unsubscribe = Regex.Match(mail, "List-Unsubscribe: <(http://localhost(?::\\d+)?)(/mailing/Unsubscribe/[^?>]+)\\?" + Utm + ">");
                // Group 1 is the site root, with an optional port, and the asserts below build
                // each expected absolute URL from it. Group 2 is the unsubscribe path with its
                // key.
                var site = unsubscribe.Groups[1].Value;
                // A failed match gives empty groups rather than throwing, so this assert still
                // fails clearly and prints the whole mail.
                Assert.True(unsubscribe.Success, mail);
                // Under the Development profile the subject is prefixed with "[Development]".
                Assert.Contains("Subject: [Development] News " + this.u, mail);
                // The preheader span is inserted just before the body content, ahead of the
                // salutation paragraph.
                Assert.Contains("<span style=\"display:none;\" class=\"preheader\">Preview text</span><p>Beste " + name + ",</p>", mail);
                // The relative link becomes site + /news with the escaped UTM query, while the
                // external link gets no query.
                Assert.Contains("<a href=\"" + site + "/news?" + UtmHtml + "\">the news</a> or <a href=\"https://example.org/x\">", mail);
                Assert.Contains("<img src=\"" + site + "/logo.png?" + UtmHtml + "\">", mail);
                // Inside the conditional comment the query keeps plain & characters, so Utm is
                // expected here rather than UtmHtml.
                Assert.Contains("<!--[if mso]><v:rect href=\"" + site + "/mso?" + Utm + "\" style=\"width:1px\"></v:rect><![endif]-->", mail);
                // The [unsubscribe] placeholder becomes the same URL as the List-Unsubscribe
                // header, with the UTM query added.
                Assert.Contains("<a href=\"" + site + unsubscribe.Groups[2].Value + "?" + UtmHtml + "\">Unsubscribe</a>", mail);
                // The plain-text part writes each link as "text (url)", and only the internal URL
                // carries UTM.
                Assert.Contains("Read the news (" + site + "/news?" + Utm + ") or elsewhere (https://example.org/x).", mail);
            }

            var details = await this.Data("GetMessageDetails", new { Id = message });
            // The counters are 2 members, 2 sent, 0 errors and 0 pending.
            Assert.Equal(new[] { 2, 2, 0, 0 }, new[] { "CountMembers", "CountSend", "CountError", "CountPending" }.Select(c => details.GetProperty(c).GetInt32()));
            Assert.Equal(list, details.GetProperty("MailingLists")[0].GetUInt32());
            // The activity is updated in the background, so this polls the database. The a?. check
            // covers the time before any matching row exists.
            var activity = await Until(() => Task.FromResult(Activity(message)), a => a?.Contains("\"Progress\":100") == true);
            Assert.Contains("\"Total\":2,\"Send\":2,\"Failed\":0,\"Handled\":2,\"FkMailing\":" + message + ",\"Progress\":100", activity);
        }

        /// <summary>
        /// Reads the SendMailing activity rows straight from the database and answers the Data of
        /// the last one for this message. The trailing comma in "FkMailing":id, stops message 12
        /// from matching 123.
        /// </summary>
        private static string Activity(uint message)
        {
            using var helper = EntityHelper.Create();
            return helper.FetchCollection<ActivityEntity>(ActivityFields.Label == "SendMailing").Select(a => a.Data).LastOrDefault(d => d.Contains("\"FkMailing\":" + message + ","));
        }

        /// <summary>
        /// A send is refused if any member lacks required data, or if the lists hold no members,
        /// and neither refusal may leave a message behind.
        /// </summary>
        [Fact]
        public async Task IncompleteMembersOrNoRecipientsRefuseTheWholeSend()
        {
            var list = await this.List();
            await this.Member(list, "Complete");
            // This member is saved directly as an entity, skipping MailingMemberSave, so it has no
            // Name while still being Confirmed.
            using (var helper = EntityHelper.Create())
                new MailingMemberEntity { FkMailinglist = list, Email = "noname" + this.u + "@mailtest.example", Status = eMailingMemberStatus.Confirmed }.Save(helper);
            var mailing = await this.Mailing(list);
            // PostAsync gives back the raw response so the failed status and its text body can be
            // checked. Post answers parsed JSON instead.
            var refused = await this.portal.PostAsync("MailingSaveAndSend", mailing);
            Assert.False(refused.IsSuccessStatusCode);
            Assert.Contains("incomplete recipients", await refused.Content.ReadAsStringAsync());

            // A fresh list has no members, which triggers the empty-recipient refusal.
            mailing["FkMailingLists"] = new[] { await this.List() };
            refused = await this.portal.PostAsync("MailingSaveAndSend", mailing);
            Assert.Contains("Recipient list is empty", await refused.Content.ReadAsStringAsync());

            // The overview is still empty, so neither refused send created a message.
            Assert.Equal(0, (await this.Data("GetMessageOverview", new { Id = mailing["Id"] })).GetArrayLength());
        }

        /// <summary>
        /// Continuing a finished message mails only members added after it was sent.
        /// </summary>
        [Fact]
        public async Task ContinueSendsOnlyToMembersThatJoinedSince()
        {
            var list = await this.List();
            var first = await this.Member(list, "First");
            var mailing = await this.Mailing(list);
            await this.portal.Post("MailingSaveAndSend", mailing);
            var message = await this.Done(mailing["Id"]);
            // Waiting for the log row makes sure the first send is fully finished before the new
            // member joins.
            await this.Log(message, 1);

            var joined = await this.Member(list, "Joined");
            // The member who joined after the send counts as pending for this message.
            Assert.Equal(1, (await this.Data("GetMessageDetails", new { Id = message })).GetProperty("CountPending").GetInt32());
            // MessageSendContinue adds to the same message, so its log grows to two rows, with the
            // newest first.
            await this.portal.Post("MessageSendContinue", new { Id = message });
            Assert.Equal(joined + " OK", (await this.Log(message, 2))[0]);
            // The first member still has exactly one mail, so nothing was sent to them a second
            // time.
            Assert.Single(this.Mails(first));
            Assert.Contains("<p>Beste Joined,</p>", Assert.Single(this.Mails(joined)));
        }

        /// <summary>
        /// Under Development, only mailtest.example addresses get a file, although every row is
        /// logged OK. Under Production, every address is mailed.
        /// </summary>
        [Fact]
        public async Task OnlyTheProductionProfileMailsAddressesOutsideMailtest()
        {
            var list = await this.List();
            var test = await this.Member(list, "Tess");
            // This address is outside the mailtest.example domain.
            var other = await this.Member(list, "Olaf", "example.org");
            var mailing = await this.Mailing(list);
            await this.portal.Post("MailingSaveAndSend", mailing);
            var message = await this.Done(mailing["Id"]);
            // Both rows are OK even though the outside address got no file.
            Assert.Equal(new[] { other + " OK", test + " OK" }, await this.Log(message, 2));
            Assert.Contains("Subject: [Development] News " + this.u, Assert.Single(this.Mails(test)));
            Assert.Empty(this.Mails(other));

            // The profile is read from the settings (Cms:Profile) at each send; this portal's is Development.
            var configuration = this.portal.Services.GetRequiredService<IConfiguration>();
            // The current value is kept so the finally block can put it back.
            var profile = configuration["Cms:Profile"];
            configuration["Cms:Profile"] = "Production";
            // The finally block restores the profile for the other tests that share this portal,
            // even if the wait throws.
            try
            {
                await this.portal.Post("MailingSaveAndSend", mailing);
                // A new send creates a new message, so the wait runs until the overview's newest
                // Id differs from the first message, and then until that message has both log
                // rows.
                await this.Log(await Until(async () => (await this.Data("GetMessageOverview", new { Id = mailing["Id"] }))[0].GetProperty("Id").GetUInt32(), id => id != message), 2);
            }
            finally
            {
                configuration["Cms:Profile"] = profile;
            }
            // Under Production the subject has no profile prefix, and the outside address now gets
            // its mail.
            Assert.Contains("Subject: News " + this.u, Assert.Single(this.Mails(other)));
            // The test address got one mail from each of the two sends.
            Assert.Equal(2, this.Mails(test).Length);
        }

        /// <summary>
        /// The same address on two lists is sent once. The second row is logged Duplicate.
        /// </summary>
        [Fact]
        public async Task AnAddressOnTwoListsIsSentOnceAndLoggedDuplicate()
        {
            var list = await this.List();
            var email = await this.Member(list, "Twice");
            var second = await this.List();
            // Using the same name and the same u gives the same address on the second list.
            await this.Member(second, "Twice");
            var mailing = await this.Mailing(list, second);
            await this.portal.Post("MailingSaveAndSend", mailing);
            Assert.Equal(new[] { email + " Duplicate", email + " OK" }, await this.Log(await this.Done(mailing["Id"]), 2));
            Assert.Single(this.Mails(email));
        }

        /// <summary>
        /// A test send goes only to the given address and adds Prefix to the subject. Without a Bee
        /// template it is refused.
        /// </summary>
        [Fact]
        public async Task SendTestMailsOneAddressWithThePrefixAndNeedsABeeTemplate()
        {
            var list = await this.List();
            var member = await this.Member(list, "Member");
            var mailing = await this.Mailing(list);
            var address = "tester" + this.u + "@mailtest.example";
            // Email and Prefix are the extra fields the test send reads.
            mailing["Email"] = address;
            mailing["Prefix"] = "[TEST]";
            await this.portal.Post("MailingSaveAndSendTest", mailing);
            var message = await this.Done(mailing["Id"]);
            Assert.Equal(new[] { address + " OK" }, await this.Log(message, 1));
            // Prefix comes after the profile prefix and before the subject.
            Assert.Contains("Subject: [Development] [TEST] News " + this.u, Assert.Single(this.Mails(address)));
            Assert.Empty(this.Mails(member));

            // Without FkBeeTemplate the action answers Succes false, with the error given under
            // the key FkTemplate.
            mailing.Remove("FkBeeTemplate");
            var answer = await this.portal.Post("MailingSaveAndSendTest", mailing);
            Assert.False(answer.GetProperty("Succes").GetBoolean());
            Assert.True(answer.GetProperty("Errors").TryGetProperty("FkTemplate", out _));
        }
    }
}
