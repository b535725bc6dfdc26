// Stand-in for the CMS framework's Razor view rendering to a string (QuaraNo.Cms): IViewRenderService and the action context it renders in.
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraNo.Cms
{
    public interface IViewRenderService
    {
        bool ValidateExistenceView(string view);

        string RenderToString(string view, object model);

        string RenderToString(ActionContext actionContext, string view, object model, ViewDataDictionary viewData);
    }

    /// <summary>The action context of the current HTTP request; null outside a request (background work).</summary>
    public interface ICmsActionContextFactory
    {
        ActionContext ActionContext { get; }
    }

    public class CmsActionContextFactory : ICmsActionContextFactory
    {
        private readonly IHttpContextAccessor httpContextAccessor;

        public CmsActionContextFactory(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        public ActionContext ActionContext
        {
            get
            {
                var httpContext = this.httpContextAccessor.HttpContext;
                return httpContext == null ? null : new ActionContext(httpContext, httpContext.GetRouteData(), new ActionDescriptor());
            }
        }

        /// <summary>The scoped ActionContext for rendering without a request.</summary>
        public static ActionContext CreateDetached(IServiceProvider services)
        {
            return new ActionContext(new DefaultHttpContext { RequestServices = services }, new RouteData(), new ActionDescriptor());
        }
    }

    public class ViewRenderService : IViewRenderService
    {
        private readonly ICompositeViewEngine viewEngine;
        private readonly ITempDataProvider tempDataProvider;
        private readonly IServiceProvider services;

        public ViewRenderService(ICompositeViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProvider services)
        {
            this.viewEngine = viewEngine;
            this.tempDataProvider = tempDataProvider;
            this.services = services;
        }

        public bool ValidateExistenceView(string view)
        {
            return !string.IsNullOrEmpty(view) && this.viewEngine.GetView(null, view, true).Success;
        }

        public string RenderToString(string view, object model)
        {
            var actionContext = this.services.GetRequiredService<ICmsActionContextFactory>().ActionContext ?? this.services.GetRequiredService<ActionContext>();
            return this.RenderToString(actionContext, view, model, new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()));
        }

        public string RenderToString(ActionContext actionContext, string view, object model, ViewDataDictionary viewData)
        {
            var found = this.viewEngine.GetView(null, view, true);
            if (!found.Success)
                throw new InvalidOperationException("View not found: " + view);
            viewData.Model = model;
            using (var writer = new StringWriter())
            {
                var tempData = new TempDataDictionary(actionContext.HttpContext, this.tempDataProvider);
                var viewContext = new ViewContext(actionContext, found.View, viewData, tempData, writer, new HtmlHelperOptions());
                found.View.RenderAsync(viewContext).GetAwaiter().GetResult();
                return writer.ToString();
            }
        }
    }
}
