// Stand-in for the CMS framework's OAuth and API services (QuaraNo.Cms.OAuthServices, QuaraNo.Cms.ApiService).
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.OAuthService.Common.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.OAuthServices.Common
{
    /// <summary>
    /// The access token an API call came with.
    /// </summary>
    public class AppAccessTokenModel
    {
        public uint? FkOauthToken { get; set; }
    }
}

namespace QuaraNo.Cms.OAuthServices
{
    public class OauthService
    {
        public OauthTokenEntity CreateAccessToken(EntityHelper entityHelper, OauthAppEntity app, uint fkAccount, string state, OauthTokenAccessType accessType, List<string> scopes, int validDays)
        {
            throw new NotImplementedException("issue 9");
        }
    }

    public class SimpleOauthService
    {
    }

    public static class OauthServiceCollectionExtensions
    {
        public static IServiceCollection AddOauthServices(this IServiceCollection services)
        {
            services.AddSingleton<OauthService>();
            return services;
        }
    }
}

namespace QuaraNo.Cms.ApiService
{
    public class ApiServiceExecuteService
    {
    }
}
