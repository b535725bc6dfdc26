/*
 * Integration tests of the spreadsheet member import. A minimal .xlsx is built in memory and
 * posted to /CmsMailing/ImportUpload, which answers with a TempFileKey. ImportMailingFileConfirm
 * is then requested as a text/event-stream and read until its Completed event. That event's Data
 * holds the New, Exists, Invalid and Unsubscribed counts and the Test flag. Lists and members are
 * seeded and checked directly through the ORM's EntityHelper, outside the portal. Other tests
 * cover refusals: a wrong file type, an upload without the file part, an unknown key, and a
 * confirm without the event-stream Accept header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class ImportTests
    {
        private readonly Portal portal;

        public ImportTests(Portal portal)
        {
            this.portal = portal;
        }

        // A one-sheet .xlsx with the rows as inline strings.
        private static byte[] Xlsx(params string[][] rows)
        {
            // Only three parts are written: the workbook, its relationship to the sheet, and the
            // sheet. Cells carry inline strings, so no shared string table is referenced.
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var parts = new Dictionary<string, string>
            {
                ["xl/workbook.xml"] = $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(c => $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(c)}</t></is></c>")) + "</row>"))
                    + "</sheetData></worksheet>"
            };
            // The bytes are taken after the ZipArchive is disposed, because disposal writes the
            // zip's central directory. MemoryStream.ToArray still works on the closed stream.
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open()))
                        writer.Write(part.Value);
            return stream.ToArray();
        }

        private async Task<JsonElement> Upload(byte[] content, string filename)
        {
            // The part is named "FileUpload"; the refusal test expects an error under that same
            // key.
            var form = new MultipartFormDataContent { { new ByteArrayContent(content), "FileUpload", filename } };
            var response = await this.portal.Client.PostAsync("/CmsMailing/ImportUpload", form);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        // Confirms as an event stream and reads it to its Completed event; answers the events' data in order.
        private async Task<List<JsonElement>> Confirm(object model)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/CmsMailing/ImportMailingFileConfirm") { Content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json") };
            // Without this Accept header the server answers 500 "SSE not supported", as the last
            // test checks.
            request.Headers.Accept.ParseAdd("text/event-stream");
            // ResponseHeadersRead lets the events be read as they arrive instead of after the
            // whole body is buffered.
            using var response = await this.portal.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType.MediaType);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            // Cancels a hung read after one minute instead of blocking the test run.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            var events = new List<JsonElement>();
            for (var line = await reader.ReadLineAsync(timeout.Token); line != null; line = await reader.ReadLineAsync(timeout.Token))
            {
                // Only "data: " lines carry events; the 6-character prefix is cut off before
                // parsing.
                if (line.StartsWith("data: "))
                    events.Add(JsonDocument.Parse(line.Substring(6)).RootElement);
                // Stops at Completed without waiting for the server to close the stream, so in
                // that case the last element is the Completed event.
                if (events.Count > 0 && events[^1].GetProperty("State").GetString() == "Completed")
                    break;
            }
            return events;
        }

        private static uint List(string label, params (string Email, eMailingMemberStatus Status)[] members)
        {
            using var helper = EntityHelper.Create();
            // NoValidation lists are seeded with members named "Someone", so the tests can tell a
            // kept member from an overwritten one.
            var list = new MailingListEntity { Label = label, Validation = eMailinglistValidation.NoValidation };
            list.Save(helper);
            foreach (var member in members)
                new MailingMemberEntity { FkMailinglist = list.Id, Name = "Someone", Email = member.Email, Status = member.Status }.Save(helper);
            return list.Id;
        }

        private static List<MailingMemberEntity> Members(uint list)
        {
            using var helper = EntityHelper.Create();
            return helper.FetchCollection<MailingMemberEntity>(new Filter(MailingMemberFields.FkMailinglist, list)).ToList();
        }

        /// <summary>
        /// Rows after the header: Piet is new without a salutation; Smit is new with one;
        /// "not-an-address" is invalid; "there." is seeded in the target list; "left." is seeded as
        /// unsubscribed on a separate check list.
        /// </summary>
        private static byte[] SampleFile(string u) => Xlsx(
            new[] { "Name", "E-mail", "Salutation" },
            new[] { "Piet Jansen", $"piet.{u}@example.com" },
            new[] { "mevrouw Smit", $"smit.{u}@example.com", "Dear Ms Smit" },
            new[] { "No Address", "not-an-address" },
            new[] { "Already There", $"there.{u}@example.com" },
            new[] { "Left Before", $"left.{u}@example.com" });

        [Fact]
        public async Task ImportCountsSkipsAndStoresNewMembersConfirmed()
        {
            var u = Guid.NewGuid().ToString("N");
            var target = List("Import target " + u, ($"there.{u}@example.com", eMailingMemberStatus.Confirmed));
            var check = List("Import check " + u, ($"left.{u}@example.com", eMailingMemberStatus.Unsubscribed));

            var upload = await Upload(SampleFile(u), "members.xlsx");
            Assert.True(upload.GetProperty("Succes").GetBoolean(), upload.ToString());
            var file = upload.GetProperty("Data")[0];
            Assert.Equal("members.xlsx", file.GetProperty("Filename").GetString());

            // HasHeader keeps the first row out of the import. Naming the check list in
            // ValidateUnsubscribedOn makes "left." count as Unsubscribed instead of New.
            var events = await Confirm(new { File = new { TempFileKey = file.GetProperty("TempFileKey").GetString() }, FkMailing = target, HasHeader = true, ValidateUnsubscribedOn = new[] { check } });

            // At least one progress event must report "100%" before completion.
            Assert.Contains(events, e => e.GetProperty("State").GetString() == "InProgress" && e.GetProperty("Message").GetString() == "100%");
            var completed = events[^1];
            Assert.True(completed.GetProperty("Succes").GetBoolean(), completed.ToString());
            var stats = completed.GetProperty("Data");
            // Expected counts are 2 new (Piet, Smit), 1 existing, 1 invalid, 1 unsubscribed, and
            // not a test run.
            Assert.Equal((2, 1, 1, 1, false), (stats.GetProperty("New").GetInt32(), stats.GetProperty("Exists").GetInt32(), stats.GetProperty("Invalid").GetInt32(), stats.GetProperty("Unsubscribed").GetInt32(), stats.GetProperty("Test").GetBoolean()));

            var members = Members(target).ToDictionary(m => m.Email);
            // 3 = the seeded "there." member plus Piet and Smit; the unsubscribed and invalid rows
            // are not stored.
            Assert.Equal(3, members.Count);
            // Piet's row has no salutation and is expected to get "Beste Piet", built from his
            // first name; Smit's given salutation is kept as is.
            Assert.Equal(("Piet Jansen", "Beste Piet", eMailingMemberStatus.Confirmed), (members[$"piet.{u}@example.com"].Name, members[$"piet.{u}@example.com"].Aanhef, members[$"piet.{u}@example.com"].Status));
            Assert.Equal(("Dear Ms Smit", eMailingMemberStatus.Confirmed), (members[$"smit.{u}@example.com"].Aanhef, members[$"smit.{u}@example.com"].Status));
            // The existing member keeps its seeded name rather than the sheet's "Already There".
            Assert.Equal("Someone", members[$"there.{u}@example.com"].Name);
        }

        [Fact]
        public async Task TestModeCountsButLeavesTheListAsItWas()
        {
            var u = Guid.NewGuid().ToString("N");
            var target = List("Import test mode " + u, ($"there.{u}@example.com", eMailingMemberStatus.Confirmed));
            var key = (await Upload(SampleFile(u), "dry.xlsx")).GetProperty("Data")[0].GetProperty("TempFileKey").GetString();

            // Test mode without ValidateUnsubscribedOn, so nothing marks "left." as unsubscribed.
            var stats = (await Confirm(new { File = new { TempFileKey = key }, FkMailing = target, HasHeader = true, Test = true }))[^1].GetProperty("Data");

            // "left." now counts as new, giving 3 new beside 1 existing and 1 invalid.
            Assert.Equal((3, 1, 1, true), (stats.GetProperty("New").GetInt32(), stats.GetProperty("Exists").GetInt32(), stats.GetProperty("Invalid").GetInt32(), stats.GetProperty("Test").GetBoolean()));
            // After the test run the list still holds only its seeded member.
            Assert.Equal($"there.{u}@example.com", Assert.Single(Members(target)).Email);
        }

        [Fact]
        public async Task UploadRefusesOtherTypesAndEmptyUploads()
        {
            // Only .xlsx uploads are expected to pass; a .csv is refused with an error under
            // FileUpload.
            var refused = await Upload(Encoding.UTF8.GetBytes("name;email"), "members.csv");
            Assert.False(refused.GetProperty("Succes").GetBoolean());
            Assert.True(refused.GetProperty("Errors").TryGetProperty("FileUpload", out _), refused.ToString());

            // A multipart body without a FileUpload part is refused as well.
            var empty = await this.portal.Client.PostAsync("/CmsMailing/ImportUpload", new MultipartFormDataContent { { new StringContent("x"), "Other" } });
            Assert.False(JsonDocument.Parse(await empty.Content.ReadAsStringAsync()).RootElement.GetProperty("Succes").GetBoolean());
        }

        [Fact]
        public async Task ConfirmAnswersUnknownKeysAsModelErrorAndRefusesWithoutEventStream()
        {
            var target = List("Import refused " + Guid.NewGuid().ToString("N"));
            // Sent as a plain request without the event-stream header, yet the unknown key comes
            // back as a model error on File rather than the SSE refusal.
            var unknown = await this.portal.Post("ImportMailingFileConfirm", new { File = new { TempFileKey = Guid.NewGuid().ToString("N") }, FkMailing = target });
            Assert.False(unknown.GetProperty("Succes").GetBoolean());
            Assert.True(unknown.GetProperty("Errors").TryGetProperty("File", out _), unknown.ToString());

            var key = (await Upload(Xlsx(new[] { "Piet", "piet@example.com" }), "plain.xlsx")).GetProperty("Data")[0].GetProperty("TempFileKey").GetString();
            // A valid key without the event-stream Accept header gets 500 with the text "SSE not
            // supported".
            var refused = await this.portal.PostAsync("ImportMailingFileConfirm", new { File = new { TempFileKey = key }, FkMailing = target });
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Equal("SSE not supported", await refused.Content.ReadAsStringAsync());
            // The refused confirm must not have imported the row.
            Assert.Empty(Members(target));
        }
    }
}
