// Stand-in for the CMS framework's uploads and server-sent events (QuaraNo.Cms.Models, QuaraNo.Cms.Controllers, QuaraNo.Cms.Requests, QuaraNo.Cms.Signals).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Signals.Models;
using QuaraNo.Common.IO;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Models
{
    /// <summary>
    /// A file the portal uploaded earlier, referred to by its temporary key.
    /// </summary>
    public class TemporaryUploadedFileModel
    {
        public virtual string Filename { get; set; }
        public string TempFileKey { get; set; }

        // Each upload is kept as {PrivateStoragePath}/Temporary/{key}/{its own file name}.
        public static string Folder(string key)
        {
            return PathHelpers.Normalize(CmsApplicationInfo.Instance.PrivateStoragePath, "Temporary", key);
        }

        // Null when the key names no stored upload.
        public TemporaryFileActivity GetActivity(CmsRequestContext requestContext)
        {
            var folder = Guid.TryParseExact(TempFileKey, "N", out _) ? new DirectoryInfo(Folder(TempFileKey)) : null;
            var file = folder?.Exists == true ? folder.GetFiles().FirstOrDefault() : null;
            return file == null ? null : new TemporaryFileActivity { Filename = file.Name, TemporaryFile = file };
        }
    }

    /// <summary>
    /// The stored upload behind a temporary key.
    /// </summary>
    public class TemporaryFileActivity
    {
        public string Filename { get; set; }
        public FileInfo TemporaryFile { get; set; }

        public uint? GetFkMimetype(CmsRequestContext requestContext, EntityHelper entityHelper)
        {
            return requestContext.GetService<QuaraNo.Cms.Media.MimetypeHelper>().GetFkMimetype(entityHelper, TemporaryFile);
        }
    }
}

namespace QuaraNo.Cms.Controllers
{
    using QuaraNo.Cms.Models;

    public static class UploadControllerExtensions
    {
        // Stores each file under a new temporary key and answers the keys; a file whose type is not allowed
        // (when a list is given) is removed again and answered as a model error of its form field.
        // maxWidth is for images, which the allowed types here never are.
        public static object GetUploadResult(this Controller controller, EntityHelper entityHelper, List<IFormFile> files, int maxWidth, List<FileType> allowed, IUrlHelper url)
        {
            var result = new VerboseResponseResult<List<TemporaryUploadedFileModel>> { Data = new List<TemporaryUploadedFileModel>() };
            foreach (var file in files)
            {
                var key = Guid.NewGuid().ToString("N");
                var stored = new FileInfo(Path.Combine(Directory.CreateDirectory(TemporaryUploadedFileModel.Folder(key)).FullName, Path.GetFileName(file.FileName)));
                using (var stream = stored.Create())
                    file.CopyTo(stream);

                if (allowed != null && !allowed.Any(t => t.eMimeType == stored.MimeType().eMimeType))
                {
                    stored.Directory.Delete(true);
                    controller.ModelState.AddModelError(file.Name, $"{file.FileName}: this type of file is not allowed");
                    continue;
                }

                result.Data.Add(new TemporaryUploadedFileModel { Filename = stored.Name, TempFileKey = key });
            }

            if (controller.ModelState.IsValid)
                result.Succes = true;
            else
                result.SetError(controller.ModelState);
            return result;
        }
    }
}

namespace QuaraNo.Cms.Requests
{
    public static class EventStreamRequestExtensions
    {
        public static bool HasAcceptTypeEventStream(this HttpRequest request)
        {
            return request.Headers.Accept.ToString().Contains("text/event-stream", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace QuaraNo.Cms.Signals.Models
{
    public enum CmsClientTaskState
    {
        InProgress,
        Completed
    }

    public class CmsClientTaskResult
    {
        public string State { get; set; }
        public string Message { get; set; }
        public bool Succes { get; set; }
        public object Data { get; set; }
    }
}

namespace QuaraNo.Cms.Signals
{
    public static class SseControllerExtensions
    {
        // Answers a text/event-stream: the work runs on its own thread and each result it passes to its callback is
        // sent at once as an event named after its State, with the key as id and the result as JSON data.
        // When the work throws, onError is called and a final unsuccessful Completed event carries the message.
        public static IActionResult HandleWithSseMessages(this Controller controller, CancellationToken cancellation, string key, Action<Action<CmsClientTaskResult>> work, Action<Exception> onError)
        {
            return new SseResult(cancellation, key, work, onError);
        }

        private class SseResult : IActionResult
        {
            private readonly CancellationToken cancellation;
            private readonly string key;
            private readonly Action<Action<CmsClientTaskResult>> work;
            private readonly Action<Exception> onError;

            public SseResult(CancellationToken cancellation, string key, Action<Action<CmsClientTaskResult>> work, Action<Exception> onError)
            {
                this.cancellation = cancellation;
                this.key = key;
                this.work = work;
                this.onError = onError;
            }

            public async Task ExecuteResultAsync(ActionContext context)
            {
                var response = context.HttpContext.Response;
                response.ContentType = "text/event-stream";
                response.Headers.CacheControl = "no-cache";
                context.HttpContext.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
                await response.Body.FlushAsync(cancellation);

                async Task Send(CmsClientTaskResult message)
                {
                    await response.WriteAsync($"id: {key}\nevent: {message.State}\ndata: {JsonSerializer.Serialize(message)}\n\n", cancellation);
                    await response.Body.FlushAsync(cancellation);
                }

                try
                {
                    await Task.Run(() => work(message => Send(message).GetAwaiter().GetResult()), cancellation);
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                    if (!cancellation.IsCancellationRequested)
                        await Send(new CmsClientTaskResult { State = CmsClientTaskState.Completed.ToString(), Message = e.Message, Succes = false });
                }
            }
        }
    }
}
