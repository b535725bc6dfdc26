// Stand-in for the CMS framework's exceptions (QuaraNo.Cms.Common): an exception that carries the HTTP status it is answered with.
using System;
using QuaraNo.Common;

namespace QuaraNo.Cms.Common
{
    public class CmsExceptionBase : Exception
    {
        public HttpStatusCodes StatusCode { get; }

        public CmsExceptionBase(HttpStatusCodes statusCode, string message)
            : base(message)
        {
            this.StatusCode = statusCode;
        }
    }

    public class InvalidRequestException : CmsExceptionBase
    {
        public InvalidRequestException()
            : base(HttpStatusCodes.BadRequest, "Invalid request")
        {
        }
    }

    public class PageNotFoundException : CmsExceptionBase
    {
        public PageNotFoundException()
            : base(HttpStatusCodes.NotFound, "Page not found")
        {
        }
    }
}
