/*
 * Prepares a page to host the Bee editor plugin. The call queues the plugin script and widens the
 * request's Content Security Policy so the browser will load the plugin's scripts, frames and
 * connections.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using QuaraNo.Cms.CSP;
using QuaraNo.Cms.Html;

namespace QuaraNo.Cms.Mailing.Common
{
    public static class HtmlHelperExtensions
    {
        public static HtmlString RegisterBeePlugin(this IHtmlHelper htmlHelper)
        {
            htmlHelper.RegisterScript("//app-rsrc.getbee.io/plugin/BeePlugin.js");

            var requestContext = htmlHelper.RequestContext();

            ContentSecurityPolicyDirective directive = requestContext.ContentSecurityPolicy();
            // Each source list is created only if it is still null, so any domains added earlier
            // in the request are kept.
            directive.ConnectSrc ??= new ContentSecurityPolicy();
            directive.ConnectSrc.AddDomain("*.getbee.io");

            directive.FrameSrc ??= new ContentSecurityPolicy();
            directive.FrameSrc.AddDomain("*.getbee.io");

            directive.ScriptSrc ??= new ContentSecurityPolicy();
            directive.ScriptSrc.AddDomain("*.getbee.io");
            // Inline scripts are also allowed on the script source list.
            directive.ScriptSrc.UnsafeInline = true;

            // Razor writes nothing for a null HtmlString, so the call adds no markup to the page.
            return null;
        }
    }
}
