// Stand-in for the CMS framework's uploads and server-sent events (QuaraNo.Cms.Models, QuaraNo.Cms.Controllers, QuaraNo.Cms.Requests, QuaraNo.Cms.Signals).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Signals.Models;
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

        public TemporaryFileActivity GetActivity(CmsRequestContext requestContext)
        {
            throw new NotImplementedException("issue 6");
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
            throw new NotImplementedException("issue 6");
        }
    }
}

namespace QuaraNo.Cms.Controllers
{
    public static class UploadControllerExtensions
    {
        public static object GetUploadResult(this Controller controller, EntityHelper entityHelper, List<IFormFile> files, int maxWidth, List<FileType> allowed, IUrlHelper url)
        {
            throw new NotImplementedException("issue 6");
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
        public static IActionResult HandleWithSseMessages(this Controller controller, CancellationToken cancellation, string key, Action<Action<CmsClientTaskResult>> work, Action<Exception> onError)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
