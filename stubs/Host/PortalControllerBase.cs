// Stand-in for the CMS framework's portal controller base (QuaraNo.Cms.Portal.Controllers): request context and JSON answers.
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Models;
using QuaraNo.Orm;

namespace QuaraNo.Cms.Portal.Controllers
{
    public abstract class PortalControllerBase : Controller
    {
        public CmsRequestContext RequestContext { get; }

        protected PortalControllerBase(CmsRequestContext requestContext)
        {
            this.RequestContext = requestContext;
        }

        protected VerboseResponseResult CreateResponse()
        {
            return new VerboseResponseResult();
        }

        protected VerboseResponseResult<T> CreateResponse<T>()
        {
            return new VerboseResponseResult<T>();
        }

        /// <summary>Answers the rows with the pager (Page, PageSize, Total) and the form data.</summary>
        protected IActionResult Autoload(IEnumerable data, iPagerModel pager = null, object formData = null)
        {
            return this.Json(new
            {
                Succes = true,
                Data = data,
                Pager = pager == null ? null : new { pager.Page, pager.PageSize, pager.Total },
                FormData = formData
            });
        }

        protected IViewRenderService GetRenderService()
        {
            return this.HttpContext.RequestServices.GetRequiredService<IViewRenderService>();
        }
    }
}
