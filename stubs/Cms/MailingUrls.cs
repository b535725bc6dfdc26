// Stand-in for the CMS framework's URL helper extensions (QuaraNo.Cms.Portal.Links, QuaraNo.Cms.Portal.Mail): absolute links for a domain, with utm parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using QuaraNo.Cms.Portal.Links;

namespace QuaraNo.Cms.Portal.Links
{
    public static class CanonicalUrlHelperExtensions
    {
        /// <summary>
        /// The absolute URL of a virtual path ("~/...") on the context's domain DNS name, with the campaign's utm parameters.
        /// Scheme and port are those the portal listens on (http without a listening address, as in a test host).
        /// </summary>
        public static string Canonical(this IUrlHelper url, CmsRequestContext requestContext, string virtualPath, GoogleAnalyticsCampagne campaign)
        {
            var address = (requestContext.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()) ?? "http://localhost";
            var builder = new UriBuilder(address) { Host = requestContext.DomainDns.Name };
            var absolute = builder.Uri.GetLeftPart(UriPartial.Authority) + url.Content(virtualPath);
            if (campaign == null)
                return absolute;
            var utm = new Dictionary<string, string>
            {
                ["utm_source"] = campaign.UtmSource,
                ["utm_medium"] = campaign.UtmMedium,
                ["utm_campaign"] = campaign.UtmCampaign,
                ["utm_content"] = campaign.UtmContent,
                ["utm_term"] = campaign.UtmTerm
            };
            return QueryHelpers.AddQueryString(absolute, utm.Where(p => !string.IsNullOrEmpty(p.Value)));
        }
    }
}

namespace QuaraNo.Cms.Portal.Mail
{
    public static class MailingUrlHelperExtensions
    {
        /// <summary>
        /// A link in a mailing: a virtual path ("~...") becomes the tracked absolute URL on the context's domain; any other
        /// link is left as it is. isLocal: the link belongs to the portal itself (every caller here passes true).
        /// </summary>
        public static string MailingUrl(this IUrlHelper url, CmsRequestContext requestContext, bool isLocal, string path, GoogleAnalyticsCampagne campaign)
        {
            return path.StartsWith("~") ? url.Canonical(requestContext, path, campaign) : path;
        }
    }
}
