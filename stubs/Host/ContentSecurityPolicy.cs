// Stand-in for the CMS framework's content security policy (QuaraNo.Cms.CSP): the directives a page adds for its request,
// answered by the host as the Content-Security-Policy header.
using System.Collections.Generic;
using System.Linq;

namespace QuaraNo.Cms.CSP
{
    /// <summary>The request's content security policy, per directive.</summary>
    public class ContentSecurityPolicyDirective
    {
        public ContentSecurityPolicy ConnectSrc { get; set; }

        public ContentSecurityPolicy FrameSrc { get; set; }

        public ContentSecurityPolicy ScriptSrc { get; set; }

        /// <summary>The header value of the directives that are set, each allowing the page's own origin too; null when none is.</summary>
        public string Header()
        {
            var parts = new[] { ("connect-src", this.ConnectSrc), ("frame-src", this.FrameSrc), ("script-src", this.ScriptSrc) }
                .Where(d => d.Item2 != null)
                .Select(d => string.Join(" ", new[] { d.Item1, "'self'" }.Concat(d.Item2.UnsafeInline ? new[] { "'unsafe-inline'" } : new string[0]).Concat(d.Item2.Domains)))
                .ToList();
            return parts.Count == 0 ? null : string.Join("; ", parts);
        }
    }

    public class ContentSecurityPolicy
    {
        public List<string> Domains { get; } = new List<string>();

        public bool UnsafeInline { get; set; }

        public void AddDomain(string domain)
        {
            if (!this.Domains.Contains(domain))
                this.Domains.Add(domain);
        }
    }
}
