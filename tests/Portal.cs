using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraNo.Cms.Mailing.Tests
{
    /// <summary>
    /// The program itself (Program, Startup), started once for all tests on a fresh SQLite file, with its mail
    /// written to a pickup folder and its private files in a folder of its own.
    /// </summary>
    public class Portal : WebApplicationFactory<Program>
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mailing-tests", Guid.NewGuid().ToString("N"));

        public string MailFolder => Path.Combine(this.Folder, "mail");

        private HttpClient client;

        public HttpClient Client => this.client ??= this.CreateClient();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            Directory.CreateDirectory(this.Folder);
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Cms"] = "Data Source=" + Path.Combine(this.Folder, "cms.db"),
                ["Cms:Smtp:PickupDirectory"] = this.MailFolder,
                ["Cms:PrivateStoragePath"] = Path.Combine(this.Folder, "storage")
            }));
        }

        /// <summary>Posts the body as JSON to a CmsMailing action, as the portal's screens do.</summary>
        public Task<HttpResponseMessage> PostAsync(string action, object body)
        {
            return this.Client.PostAsync("/CmsMailing/" + action, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        }

        /// <summary>Posts to a CmsMailing action and reads its JSON answer; any status but 200 fails the test.</summary>
        public async Task<JsonElement> Post(string action, object body)
        {
            var response = await this.PostAsync(action, body);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, action + ": " + (int)response.StatusCode + " " + text);
            return JsonDocument.Parse(text).RootElement;
        }

        /// <summary>Posts to a CmsMailing action and answers the Data of its JSON answer.</summary>
        public async Task<JsonElement> Data(string action, object body)
        {
            return (await this.Post(action, body)).GetProperty("Data");
        }

        /// <summary>Runs the requests as an editor: the settings' account without its Admin role for that while.</summary>
        public async Task AsEditor(Func<Task> requests)
        {
            using var accounts = EntityHelper.Create();
            var account = accounts.FetchEntity<AccountEntity>(AccountFields.Email == this.Services.GetRequiredService<IConfiguration>()["Cms:Account:Email"]);
            var roles = account.Roles;
            account.Roles = "Editor";
            account.Save(accounts);
            try
            {
                await requests();
            }
            finally
            {
                account.Roles = roles;
                account.Save(accounts);
            }
        }

        /// <summary>Saves a mailing list through MailingListSave and answers its id.</summary>
        public async Task<uint> SaveList(object list)
        {
            return (await this.Data("MailingListSave", list)).GetProperty("Id").GetUInt32();
        }
    }

    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<Portal>
    {
    }
}
