// Stand-in for the CMS framework's action attributes (QuaraNo.Cms.Authentication, .Requests, .Session, .Controllers, .Portal).
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraNo.Cms.Authentication
{
    [Flags]
    public enum CmsAuthorizationRoles
    {
        None = 0,
        Admin = 1,
        Editor = 2
    }

    /// <summary>Refuses (403) a request whose account has none of the roles; the action's attribute overrides the controller's.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizationRequiredAttribute : Attribute, IAuthorizationFilter
    {
        public bool Required { get; }

        public CmsAuthorizationRoles Roles { get; }

        public AuthorizationRequiredAttribute(CmsAuthorizationRoles roles)
        {
            this.Required = true;
            this.Roles = roles;
        }

        public AuthorizationRequiredAttribute(bool required)
        {
            this.Required = required;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (context.Filters.OfType<AuthorizationRequiredAttribute>().Last() != this || !this.Required)
                return;
            var requestContext = context.HttpContext.RequestServices.GetRequiredService<CmsRequestContext>();
            if (requestContext.Account == null || (requestContext.Roles & this.Roles) == 0)
                context.Result = new StatusCodeResult(403);
        }
    }
}

namespace QuaraNo.Cms.Requests
{
    /// <summary>Marks an action that the portal's screens call with a JSON post.</summary>
    public class AjaxRequestAttribute : Attribute
    {
    }
}

namespace QuaraNo.Cms.Session
{
    /// <summary>Marks an action that refreshes the session; sessions are not kept by the stand-in.</summary>
    public class SessionUpdateAttribute : Attribute
    {
    }

    /// <summary>Marks an action whose session is validated; every request is the settings' account in the stand-in.</summary>
    public class SessionRequestValidatorAttribute : Attribute
    {
    }
}

namespace QuaraNo.Cms.Controllers
{
    /// <summary>Removes the model errors of the named fields before the action runs.</summary>
    public class IgnoreModelErrorsAttribute : ActionFilterAttribute
    {
        private readonly string[] fields;

        public IgnoreModelErrorsAttribute(params string[] fields)
        {
            this.fields = fields;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            foreach (var field in this.fields)
                context.ModelState.Remove(field);
        }
    }
}

namespace QuaraNo.Cms.Portal
{
    public enum FancyButtonIcon
    {
        None,
        Mailing
    }

    /// <summary>Describes the action's node in the portal menu.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PortalNodeAttribute : Attribute
    {
        public string Name { get; set; }

        public string Tabgroup { get; set; }

        public int Order { get; set; }

        public bool Hide { get; set; }

        public FancyButtonIcon Icon { get; set; }
    }
}
