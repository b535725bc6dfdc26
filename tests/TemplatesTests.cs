/*
 * Runs the mailing template actions through the shared Portal fixture. The tests cover saving and
 * reading back lists and attachments, deleting a removed attachment's file only on commit,
 * filtering the overview by domain for admins and editors, saving and linking Bee templates and
 * the domain starting template, the Bee token request against a locally started auth server, the
 * page's plugin script and policy header, and preview rendering. Domain reads the current domain
 * from a new template's defaults. Upload gives a temporary key that Save turns into an attachment
 * stored under storage/Mailing/Attachments by its Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BeeAuth;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Common.Bee;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class TemplatesTests
    {
        /// <summary>
        /// These bytes are the uploaded file's content, and the first test compares the stored file
        /// against them.
        /// </summary>
        private static readonly byte[] Sheet = { 0x50, 0x4B, 3, 4, 42 };
        private readonly Portal portal;
        /// <summary>
        /// The full 32-character GUID keeps labels, subjects and domain names unique to each test.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N");

        public TemplatesTests(Portal portal)
        {
            this.portal = portal;
        }

        private async Task<uint> Domain()
        {
            // MailingNew answers a new template's defaults, and its FkDomain is the current
            // domain.
            return (await this.portal.Post("MailingNew", new { })).GetProperty("Data").GetProperty("FkDomain").GetUInt32();
        }

        // Uploads the file as the portal's screens do and answers its temporary key.
        private async Task<string> Upload(string filename)
        {
            // The form uses the "FileUpload" field and the filename, as the portal's screens send
            // them.
            var form = new MultipartFormDataContent { { new ByteArrayContent(Sheet), "FileUpload", filename } };
            var answer = JsonDocument.Parse(await (await this.portal.Client.PostAsync("/CmsMailing/ImportUpload", form)).Content.ReadAsStringAsync()).RootElement;
            // One file was uploaded, so its key is the first entry of Data.
            return answer.GetProperty("Data")[0].GetProperty("TempFileKey").GetString();
        }

        private async Task<JsonElement> Save(object model)
        {
            var answer = await this.portal.Post("MailingDetailsSave", model);
            // On failure the whole answer is shown, errors included.
            Assert.True(answer.GetProperty("Succes").GetBoolean(), answer.ToString());
            return answer.GetProperty("Data");
        }

        private async Task<uint> SaveTemplate(uint domain, string subject)
        {
            return (await this.Save(new { FkDomain = domain, FkSmtpProfile = 1, Generator = 1, Subject = subject + " " + this.u })).GetProperty("Id").GetUInt32();
        }

        private string AttachmentPath(JsonElement attachment)
        {
            // The stored file is named only by the attachment's Id, with no extension.
            return Path.Combine(this.portal.Folder, "storage", "Mailing", "Attachments", attachment.GetProperty("Id").GetUInt32().ToString());
        }

        [Fact]
        public async Task TemplateIsSavedWithItsListAndAttachmentAndReadBack()
        {
            var domain = await this.Domain();
            // The list is saved directly on the same domain, so the domain options below should
            // include it.
            var list = new MailingListEntity { Label = "Templates " + this.u, FkDomain = domain, Validation = eMailinglistValidation.NoValidation };
            using (var helper = EntityHelper.Create())
                list.Save(helper);
            // The SMTP profile used below is also taken from these options.
            var options = (await this.portal.Post("MailingDomainOptions", new { FkDomain = domain })).GetProperty("FormData");
            Assert.Contains(options.GetProperty("MailingLists").EnumerateArray(), l => l.GetProperty("Id").GetUInt32() == list.Id);

            var saved = await this.Save(new
            {
                FkDomain = domain, Generator = 1, Subject = "News " + this.u,
                FkSmtpProfile = options.GetProperty("SmtpProfiles")[0].GetProperty("Id").GetUInt32(),
                FkMailingLists = new[] { list.Id },
                Attachments = new[] { new { Filename = "prices.xlsx", TempFileKey = await this.Upload("prices.xlsx") } }
            });

            var details = (await this.portal.Post("MailingDetails", new { Id = saved.GetProperty("Id").GetUInt32() })).GetProperty("Data");
            Assert.Equal("News " + this.u, details.GetProperty("Subject").GetString());
            Assert.Equal(new[] { list.Id }, details.GetProperty("FkMailingLists").EnumerateArray().Select(l => l.GetUInt32()));
            var attachment = Assert.Single(details.GetProperty("Attachments").EnumerateArray());
            Assert.Equal("prices.xlsx", attachment.GetProperty("Filename").GetString());
            // The stored file holds exactly the uploaded bytes.
            Assert.Equal(Sheet, File.ReadAllBytes(this.AttachmentPath(attachment)));
        }

        [Fact]
        public async Task RemovedAttachmentFileIsDeletedOnlyAfterTheCommit()
        {
            var saved = await this.Save(new { FkDomain = await this.Domain(), FkSmtpProfile = 1, Generator = 1, Subject = "Attachment " + this.u, Attachments = new[] { new { Filename = "a.xlsx", TempFileKey = await this.Upload("a.xlsx") } } });
            var path = this.AttachmentPath(saved.GetProperty("Attachments")[0]);
            // The saved data is read back as a model and its attachments cleared, which tells Save
            // to remove the attachment.
            var model = saved.Deserialize<MailingDetailModel>();
            model.Attachments = new List<MailingDetailsAttachmentModel>();

            using (var scope = this.portal.Services.CreateScope())
            using (var helper = EntityHelper.Create())
            {
                // The transaction is never committed before the helper is disposed, and the reads
                // below show that nothing from it was kept.
                helper.Transaction();
                // The service comes from the root provider, while the request context comes from
                // the scope created for this call.
                this.portal.Services.GetRequiredService<MailingDetailService>().Save(helper, scope.ServiceProvider.GetRequiredService<CmsRequestContext>(), model);
                // Inside the uncommitted transaction the file still exists, because deletion waits
                // for the commit.
                Assert.True(File.Exists(path));
            }
            // Rolled back: the attachment and its file are still there.
            var details = (await this.portal.Post("MailingDetails", new { model.Id })).GetProperty("Data");
            Assert.Single(details.GetProperty("Attachments").EnumerateArray());
            Assert.True(File.Exists(path));

            // Saved through the action, the change is committed and the file is gone.
            await this.Save(model);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task OverviewFiltersOnDomainForAdminsOnlyAndShowsRemovedOnRequest()
        {
            var domain = await this.Domain();
            var other = new DomainEntity { Name = "templates-" + this.u };
            using (var helper = EntityHelper.Create())
                other.Save(helper);
            var own = await this.SaveTemplate(domain, "Own");
            var foreign = await this.SaveTemplate(other.Id, "Other");
            var removed = await this.SaveTemplate(domain, "Removed");
            // A removed template drops out of the overview unless Inactive is asked for.
            await this.portal.Post("MailingDetailsDelete", new { Id = removed });
            var mine = new[] { own, foreign, removed };
            // The result is limited to the three templates this test made, so templates from other
            // tests don't change it. The portal's order is kept.
            async Task<IEnumerable<uint>> Overview(object filter) => (await this.portal.Post("MailingOverview", new { Filter = filter }))
                .GetProperty("Data").EnumerateArray().Select(t => t.GetProperty("Id").GetUInt32()).Where(mine.Contains).ToList();

            // Templates come newest first.
            Assert.Equal(new[] { foreign, own }, await Overview(new { }));
            Assert.Equal(new[] { foreign }, await Overview(new { FkDomain = new[] { other.Id } }));
            // With Inactive, the removed template is listed too.
            Assert.Equal(new[] { removed, foreign, own }, await Overview(new { Inactive = true }));

            // The same requests by an editor: only the current domain's templates, whatever the filter asks.
            await this.portal.AsEditor(async () =>
            {
                Assert.Equal(new[] { own }, await Overview(new { FkDomain = new[] { other.Id } }));
                Assert.Equal(new[] { removed, own }, await Overview(new { Inactive = true }));
            });
        }

        [Fact]
        public async Task BeeTemplateIsSavedAndLinkedAndTheDomainStartingTemplateSeedsTheOthers()
        {
            // A Bee template saved on its own can be read back by its Id.
            var bee = (await this.portal.Post("BeeTemplateSave", new { Label = "Bee " + this.u, Template = "{}", HtmlTemplate = "<p>Bee</p>" })).GetProperty("Data");
            Assert.Equal("<p>Bee</p>", (await this.portal.Post("BeeDetails", new { Id = bee.GetProperty("Id").GetUInt32() })).GetProperty("Data").GetProperty("HtmlTemplate").GetString());

            var domain = await this.Domain();
            var mailing = await this.SaveTemplate(domain, "Bee");
            // Reads the Bee template linked to the mailing template.
            async Task<JsonElement> Linked() => (await this.portal.Post("MailingDetailsBeeTemplate", new { Id = mailing })).GetProperty("Data");
            // Without an Id, a new Bee template is created and linked.
            var saved = await this.portal.Post("MailingDetailsBeeTemplateSave", new { FkMailingTemplate = mailing, Template = "{\"v\":1}", HtmlTemplate = "<p>1</p>" });
            Assert.True(saved.GetProperty("Succes").GetBoolean());
            var first = await Linked();
            Assert.Equal("{\"v\":1}", first.GetProperty("Template").GetString());
            // The answer is the mailing as saved in that transaction, already linked.
            Assert.Equal(first.GetProperty("Id").GetUInt32(), saved.GetProperty("Data").GetProperty("FkBeeTemplate").GetUInt32());

            var id = first.GetProperty("Id").GetUInt32();
            // With the Id, the same row is updated in place instead of a new one being created.
            await this.portal.Post("MailingDetailsBeeTemplateSave", new { FkMailingTemplate = mailing, Id = id, Template = "{\"v\":2}", HtmlTemplate = "<p>2</p>" });
            var second = await Linked();
            Assert.Equal(id, second.GetProperty("Id").GetUInt32());
            Assert.Equal("<p>2</p>", second.GetProperty("HtmlTemplate").GetString());

            // The u value makes this starting template distinguishable from one saved by an
            // earlier run.
            var start = "{\"start\":\"" + this.u + "\"}";
            await this.portal.Post("MailingDetailsBeeTemplateSaveAsDomainTemplate", new { FkMailingTemplate = mailing, Template = start });
            // A template saved after that on the same domain is offered the starting template. Its
            // Id is null because no Bee template is stored for it yet.
            var seeded = (await this.portal.Post("MailingDetailsBeeTemplate", new { Id = await this.SaveTemplate(domain, "Fresh") })).GetProperty("Data");
            Assert.Equal(start, seeded.GetProperty("Template").GetString());
            Assert.Equal(JsonValueKind.Null, seeded.GetProperty("Id").ValueKind);
        }

        [Fact]
        public async Task BeeTokenComesFromTheAuthServerAndItsErrorIsABadRequest()
        {
            var settings = this.portal.Services.GetRequiredService<BeeSettings>();
            async Task<HttpResponseMessage> Token(string secret)
            {
                // The auth server is started at the scheme, host and port of the configured
                // AuthUrl, with the portal's client id and the given secret. If the secret differs
                // from the portal's, the token request is refused. Await using disposes the server
                // when Token returns.
                await using var server = BeeAuthServer.Create(new[] { "--urls", new Uri(settings.AuthUrl).GetLeftPart(UriPartial.Authority), "--Bee:ClientId", settings.ClientId, "--Bee:ClientSecret", secret });
                await server.StartAsync();
                var response = await this.portal.PostAsync("BeeToken", new { });
                // The server is stopped before returning so the second call can start one at the
                // same address.
                await server.StopAsync();
                return response;
            }

            var answer = JsonDocument.Parse(await (await Token(settings.ClientSecret)).Content.ReadAsStringAsync()).RootElement;
            Assert.False(string.IsNullOrEmpty(answer.GetProperty("Data").GetProperty("access_token").GetString()));

            var refused = await Token("not-" + settings.ClientSecret);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // The error is passed through as a plain-text body.
            Assert.Equal("Invalid client credentials", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MailingPageLoadsTheBeePluginThatItsPolicyAllows()
        {
            var response = await this.portal.Client.GetAsync("/CmsMailing/Mailing");
            Assert.Contains("<script src=\"//app-rsrc.getbee.io/plugin/BeePlugin.js\"></script>", await response.Content.ReadAsStringAsync());
            // The response must carry exactly one policy header, with exactly this value.
            Assert.Equal("connect-src 'self' *.getbee.io; frame-src 'self' *.getbee.io; script-src 'self' 'unsafe-inline' *.getbee.io",
                Assert.Single(response.Headers.GetValues("Content-Security-Policy")));
        }

        [Fact]
        public async Task PreviewRendersTheViewWithItsCssInline()
        {
            // A mailing's view is the site's own: this one is written into the content root and compiled when rendered.
            var file = Path.Combine(this.portal.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "TemplatesTestsPreview.cshtml");
            // The view's model is a send log entity, and the page shows its Aanhef. The style rule
            // is expected to be moved inline.
            File.WriteAllText(file, "@model QuaraNo.Cms.Mailing.Entities.MailingSendlogEntity\n<html><head><style>p { color: #c00; }</style></head><body><p>@Model.Aanhef</p></body></html>");
            try
            {
                var model = new Dictionary<string, object> { ["FkDomain"] = 1, ["FkSmtpProfile"] = 1, ["Generator"] = 1, ["Subject"] = "Preview", ["View"] = "~/TemplatesTestsPreview.cshtml" };
                var html = (await this.portal.Post("MailingPreview", model)).GetProperty("Data").GetString();
                // A preview has no recipient, so Aanhef is "Beste bezoeker", and the p rule
                // becomes a style attribute on the paragraph.
                Assert.Contains("<p style=\"color: #c00\">Beste bezoeker</p>", html);

                // This path has no view file, so the preview is refused with an error under the
                // View key.
                model["View"] = "~/TemplatesTestsMissing.cshtml";
                var missing = await this.portal.Post("MailingPreview", model);
                Assert.False(missing.GetProperty("Succes").GetBoolean());
                Assert.Equal("View path not found", missing.GetProperty("Errors").GetProperty("View")[0].GetString());
            }
            finally
            {
                // The written view is deleted even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
