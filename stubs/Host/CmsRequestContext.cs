// Stand-in for the CMS framework's request context (QuaraNo.Cms): domain, DNS name and account of a request, and its services.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.CSP;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Session;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms
{
    /// <summary>Made per request (scoped). Sign-in stand-in: the account is always the settings' Cms:Account.</summary>
    public class CmsRequestContext : IDisposable
    {
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IConfiguration configuration;
        private IDomainEntity domain;
        private IDomainDnsEntity domainDns;
        private AccountEntity account;
        private IServiceScope ownedScope;

        public CmsRequestContext(IServiceProvider services, IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
        {
            this.Services = services;
            this.httpContextAccessor = httpContextAccessor;
            this.configuration = configuration;
            this.Stack = new CmsRequestContextStack(this);
        }

        public IServiceProvider Services { get; }

        public CmsRequestContextStack Stack { get; }

        public ContentSecurityPolicyDirective ContentSecurityPolicyDirective { get; } = new ContentSecurityPolicyDirective();

        /// <summary>Script sources registered for the page of this request.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public IDomainEntity Domain
        {
            get
            {
                if (this.domain == null)
                    this.LoadDomain();
                return this.domain;
            }
        }

        public IDomainDnsEntity DomainDns
        {
            get
            {
                if (this.domainDns == null)
                    this.LoadDomain();
                return this.domainDns;
            }
        }

        public AccountEntity Account
        {
            get
            {
                if (this.account == null)
                {
                    var entity = this.Services.GetRequiredService<ISessionHelper>().SessionProvider.SystemAccount;
                    this.account = entity.Exists() ? entity : null;
                }
                return this.account;
            }
        }

        public CmsAuthorizationRoles Roles
        {
            get
            {
                CmsAuthorizationRoles roles;
                return this.Account != null && Enum.TryParse(this.Account.Roles, true, out roles) ? roles : CmsAuthorizationRoles.None;
            }
        }

        /// <summary>The DNS name matching the request's host name; the seeded domain (Cms:Domain) when none matches.</summary>
        private void LoadDomain()
        {
            var host = this.httpContextAccessor.HttpContext?.Request.Host.Host;
            using (var helper = EntityHelper.Create())
            {
                var dns = host == null ? null : helper.FetchEntity<DomainDnsEntity>(DomainDnsFields.Name == host);
                if (!dns.Exists())
                    dns = helper.FetchEntity<DomainDnsEntity>(DomainDnsFields.Name == this.configuration["Cms:Domain:Dns"]);
                this.domainDns = dns;
                this.domain = helper.FetchEntity<DomainEntity>(DomainFields.Id == dns.FkDomain);
            }
        }

        internal void SetDomain(IDomainEntity domain, IDomainDnsEntity domainDns, IServiceScope scope)
        {
            this.domain = domain;
            this.domainDns = domainDns;
            this.ownedScope = scope;
        }

        public void Dispose()
        {
            var scope = this.ownedScope;
            this.ownedScope = null;
            scope?.Dispose();
        }
    }

    public class CmsRequestContextStack
    {
        private readonly CmsRequestContext parent;

        public CmsRequestContextStack(CmsRequestContext parent)
        {
            this.parent = parent;
        }

        /// <summary>A second context in its own service scope for the same domain; disposing it ends the scope.</summary>
        public CmsRequestContext CreateLocalRequestContext()
        {
            var scope = this.parent.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            return scope.CreateLocalRequestContext(this.parent.Domain, this.parent.DomainDns, scope);
        }
    }

    public static class CmsRequestContextExtensions
    {
        public static T GetService<T>(this CmsRequestContext requestContext)
        {
            return requestContext.Services.GetService<T>();
        }

        /// <summary>A request context for the given domain in a scope made outside a request (background work).</summary>
        public static CmsRequestContext CreateLocalRequestContext(this IServiceScope scope, IDomainEntity domain, IDomainDnsEntity domainDns)
        {
            return scope.CreateLocalRequestContext(domain, domainDns, null);
        }

        internal static CmsRequestContext CreateLocalRequestContext(this IServiceScope scope, IDomainEntity domain, IDomainDnsEntity domainDns, IServiceScope ownedScope)
        {
            var context = scope.ServiceProvider.GetRequiredService<CmsRequestContext>();
            context.SetDomain(domain, domainDns, ownedScope);
            return context;
        }

        public static ContentSecurityPolicyDirective ContentSecurityPolicy(this CmsRequestContext requestContext)
        {
            return requestContext.ContentSecurityPolicyDirective;
        }
    }
}

namespace QuaraNo.Cms.Extensions.RequestContext
{
    public static class RequestContextExtensions
    {
        public static bool IsAdmin(this CmsRequestContext requestContext)
        {
            return (requestContext.Roles & CmsAuthorizationRoles.Admin) != 0;
        }

        /// <summary>Whether the account holds the authorization (cms_account_authorization).</summary>
        public static bool IsAuthorized(this CmsRequestContext requestContext, uint fkAuthorization)
        {
            using var helper = EntityHelper.Create();
            return requestContext.Account != null && helper.Count<AccountAuthorizationEntity>(AccountAuthorizationFields.FkAccount == requestContext.Account.Id & AccountAuthorizationFields.FkAuthorization == fkAuthorization) > 0;
        }

        public static List<DomainEntity> DomainCache(this CmsRequestContext requestContext)
        {
            return requestContext.GetService<EntityCollectionCache<DomainEntity>>().Collection;
        }

        /// <summary>The authorizations (address books) a list can be linked to.</summary>
        public static List<AuthorizationEntity> AuthorizationCache(this CmsRequestContext requestContext)
        {
            return requestContext.GetService<EntityCollectionCache<AuthorizationEntity>>().Collection;
        }
    }
}

namespace QuaraNo.Cms.Logging
{
    public static class RequestContextLoggingExtensions
    {
        public static ApplicationLogging Logging(this CmsRequestContext requestContext)
        {
            return requestContext.GetService<ApplicationLogging>();
        }
    }
}

namespace QuaraNo.Cms.Html
{
    public static class HtmlHelperRequestContextExtensions
    {
        public static CmsRequestContext RequestContext(this IHtmlHelper htmlHelper)
        {
            return htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<CmsRequestContext>();
        }

        public static void RegisterScript(this IHtmlHelper htmlHelper, string src)
        {
            htmlHelper.RequestContext().Scripts.Add(src);
        }
    }
}
