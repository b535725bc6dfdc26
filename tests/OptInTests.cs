/*
 * Covers double opt-in and unsubscribing through the shared Portal host. Saving a member on a
 * double-opt list writes an opt-in mail to the pickup folder, and the link in that mail confirms
 * the member only once. Keys that were altered, or re-encrypted for another list, are refused. The
 * unsubscribe test builds lists, members and a send log directly in the database and requests the
 * path that MailingPathHelpers builds. It then checks which members the request unsubscribes. Keys
 * are made and read with the EncryptedKey of a CmsRequestContext taken from a service scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.TrackMutations;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class OptInTests
    {
        private readonly Portal portal;
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        public OptInTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>A DoubleOpt list with MailingListNew's default texts and the seeded SMTP profile.</summary>
        private async Task<uint> OptInList(string label)
        {
            var fresh = await this.portal.Post("MailingListNew", new { });
            // Round-tripping the defaults through a dictionary sends back every field from
            // MailingListNew, changing only the label, the validation and the first offered SMTP
            // profile.
            var list = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(fresh.GetProperty("Data").GetRawText());
            list["Label"] = label + this.u;
            list["Validation"] = 2;
            list["FkDomainSmtpProfile"] = fresh.GetProperty("FormData").GetProperty("DomainSmtp")[0].GetProperty("Id").GetUInt32();
            return await this.portal.SaveList(list);
        }

        /// <summary>Saves a new member on the list and answers its id and the HTML body of the opt-in mail sent to it.</summary>
        private async Task<(uint Id, string Html)> SaveMember(uint list, string name)
        {
            var email = name + this.u + "@example.com";
            var member = (await this.portal.Post("MailingMemberSave", new { FkMailinglist = list, Name = name, Email = email, Aanhef = "Beste " + name })).GetProperty("Data");
            Assert.Equal((int)eMailingMemberStatus.Pending, member.GetProperty("State").GetInt32());
            // The mail is found by the address in its header, and Single fails unless exactly one
            // mail went to it. The suffix keeps the address unique in the shared folder.
            var eml = Directory.GetFiles(this.portal.MailFolder, "*.eml").Select(File.ReadAllText).Single(m => m.Contains("<" + email + ">"));
            Assert.Contains("Subject: Aanmelding nieuwsbrief Opt-in " + this.u, eml);
            // The body starts at the blank line that ends the headers. Convert.FromBase64String
            // skips the leading line breaks as white space.
            var body = eml.Substring(eml.IndexOf("\r\n\r\n", StringComparison.Ordinal));
            return (member.GetProperty("Id").GetUInt32(), Encoding.UTF8.GetString(Convert.FromBase64String(body)));
        }

        /// <summary>
        /// When there is no match, Groups[1].Value is empty, which is why callers assert that the
        /// result is not empty.
        /// </summary>
        private static string ConfirmUrl(string html) => Regex.Match(html, "<a href=\"(http://localhost(:\\d+)?/CmsMailing/Confirm/[^\"]+)\">Aanmelding bevestigen</a>").Groups[1].Value;

        private static eMailingMemberStatus Status(EntityHelper helper, uint id) => helper.FetchEntity<MailingMemberEntity>(MailingMemberFields.Id == id).Status;

        [Fact]
        public async Task OptInMailLinkConfirmsTheMemberOnce()
        {
            var (id, html) = await this.SaveMember(await this.OptInList("Opt-in "), "Anna");
            Assert.Contains("Beste Anna,<br />", html);
            var url = ConfirmUrl(html);
            Assert.NotEmpty(url);

            var confirm = await this.portal.Client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, confirm.StatusCode);
            Assert.Contains("Subscription confirmed", await confirm.Content.ReadAsStringAsync());
            using (var helper = EntityHelper.Create())
            {
                Assert.Equal(eMailingMemberStatus.Confirmed, Status(helper, id));
                // Confirming records exactly one Update mutation for the member.
                Assert.Equal(1, helper.Count<MutationEntity>(MutationFields.FkId == id & MutationFields.Type == "Update"));
            }

            // Following the same link a second time fails, so the key works only once.
            Assert.False((await this.portal.Client.GetAsync(url)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task ConfirmRefusesAKeyForAnotherListAndAnAlteredKey()
        {
            var other = await this.OptInList("Other ");
            var (id, html) = await this.SaveMember(await this.OptInList("Opt-in "), "Bert");
            // The key is the last path segment of the confirm link.
            var key = ConfirmUrl(html).Split('/').Last();
            using (var scope = this.portal.Services.CreateScope())
            {
                var encryptedKey = scope.ServiceProvider.GetRequiredService<CmsRequestContext>().EncryptedKey();
                var model = encryptedKey.DecryptObject<MailingService.MailingListValidationModel>(key);
                // The decrypted key gets another list's id and is encrypted again: properly
                // encrypted, but not matching the member's list, so it is answered with 400.
                model.FkMailingList = other;
                Assert.Equal(HttpStatusCode.BadRequest, (await this.portal.Client.GetAsync("/CmsMailing/Confirm/" + encryptedKey.EncryptObject(model))).StatusCode);
            }

            // Changing the last two characters breaks the key; it is answered with 404, and the
            // member stays pending.
            var altered = key.Substring(0, key.Length - 2) + (key.EndsWith("AA") ? "BB" : "AA");
            Assert.Equal(HttpStatusCode.NotFound, (await this.portal.Client.GetAsync("/CmsMailing/Confirm/" + altered)).StatusCode);
            using (var helper = EntityHelper.Create())
                Assert.Equal(eMailingMemberStatus.Pending, Status(helper, id));
        }

        [Fact]
        public async Task UnsubscribeLinkUnsubscribesTheAddressOnTheDomainsLists()
        {
            // Reading Client creates the client, so the host is running before its services and
            // database are used below.
            Assert.NotNull(this.portal.Client);
            var email = "leave" + this.u + "@example.com";
            using var scope = this.portal.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CmsRequestContext>();
            MailingSendlogEntity sendlog;
            MailingMemberEntity[] members;
            using (var helper = EntityHelper.Create())
            {
                var otherDomain = new DomainEntity { Name = "other" + this.u };
                otherDomain.Save(helper);
                // Creates three lists with a confirmed member sharing the same address, two on the
                // request's domain and one on a new domain.
                members = new[] { context.Domain.Id, context.Domain.Id, otherDomain.Id }.Select(domain =>
                {
                    var list = new MailingListEntity { Label = "Leave " + this.u, FkDomain = domain, Validation = eMailinglistValidation.NoValidation, UnsubscribeTemplate = "~/mailing/Unsubscribe/{0}" };
                    list.Save(helper);
                    var member = new MailingMemberEntity { FkMailinglist = list.Id, Name = "Leave", Email = email, Status = eMailingMemberStatus.Confirmed };
                    member.Save(helper);
                    return member;
                }).ToArray();
                var message = new MailingMessageEntity { Subject = "News " + this.u };
                message.Save(helper);
                // The send log belongs to the first member only.
                sendlog = new MailingSendlogEntity { FkMailingMessage = message.Id, FkMailingMember = members[0].Id, Email = email };
                sendlog.Save(helper);
            }

            // The first character, the ~ of the virtual path, is dropped to leave a path the
            // client can request.
            var path = MailingPathHelpers.UnsubscribeVirtualPath(context, sendlog, "~/mailing/Unsubscribe/{0}").Substring(1);
            var page = await this.portal.Client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("unsubscribed", await page.Content.ReadAsStringAsync());
            using (var helper = EntityHelper.Create())
            {
                // Both members on the request's domain are unsubscribed, not only the one in the
                // send log, while the other domain's member stays confirmed.
                Assert.Equal(new[] { eMailingMemberStatus.Unsubscribed, eMailingMemberStatus.Unsubscribed, eMailingMemberStatus.Confirmed }, members.Select(m => Status(helper, m.Id)));
                Assert.NotNull(helper.FetchEntity<MailingSendlogEntity>(MailingSendlogFields.Id == sendlog.Id).Unsubscribed);
            }

            // A key with the send log's id and message but the second member, who is not the one
            // in the log, is answered with 404.
            var unknown = context.EncryptedKey().EncryptObject(new UnsubscribeModel { Id = sendlog.Id, Msg = sendlog.FkMailingMessage, Mem = members[1].Id });
            Assert.Equal(HttpStatusCode.NotFound, (await this.portal.Client.GetAsync("/mailing/Unsubscribe/" + unknown)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await this.portal.Client.GetAsync(path.Substring(0, path.Length - 2) + (path.EndsWith("AA") ? "BB" : "AA"))).StatusCode);
        }
    }
}
