// Stand-in for the CMS framework's OAuth and API services (QuaraNo.Cms.OAuthServices, QuaraNo.Cms.ApiService).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using QuaraNo.Cms.OAuthService.Common.Entities;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Cms.OAuthServices.Common;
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
        /// <summary>Stores a new access token (random, 256 bits as hex) of the app for the account, valid for validDays.</summary>
        public OauthTokenEntity CreateAccessToken(EntityHelper entityHelper, OauthAppEntity app, uint fkAccount, string state, OauthTokenAccessType accessType, List<string> scopes, int validDays)
        {
            var token = new OauthTokenEntity
            {
                FkOauthApp = app.Id,
                FkAccount = fkAccount,
                AccessType = accessType,
                AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                DateValidTill = DateTime.Now.AddDays(validDays)
            };
            token.Save(entityHelper);
            return token;
        }
    }

    public class SimpleOauthService
    {
        /// <summary>The stored, unexpired token the request carries as "Authorization: Bearer ..."; null for any other.</summary>
        public AppAccessTokenModel GetAccessToken(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            using var entityHelper = EntityHelper.Create();
            var token = entityHelper.FetchEntity<OauthTokenEntity>(OauthTokenFields.AccessToken == header.Substring(7).Trim());
            return token != null && token.DateValidTill > DateTime.Now ? new AppAccessTokenModel { FkOauthToken = token.Id } : null;
        }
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
    /// <summary>
    /// Answers /api/{service}/{method}: the module's registered service of that type name and its public method that takes
    /// the access token; the other parameters get the request context and the JSON body. No valid token answers 401, and
    /// so does an UnauthorizedAccessException of the method; its result is answered as JSON.
    /// </summary>
    public class ApiServiceExecuteService
    {
        public async Task Execute(HttpContext context)
        {
            var services = context.RequestServices;
            var type = Assembly.Load(services.GetRequiredService<IWebHostEnvironment>().ApplicationName).GetTypes()
                .FirstOrDefault(t => t.Name == (string)context.GetRouteValue("service"));
            var method = type?.GetMethods().FirstOrDefault(m => m.Name == (string)context.GetRouteValue("method")
                && m.GetParameters().Any(p => p.ParameterType == typeof(AppAccessTokenModel))
                && m.GetParameters().All(p => p.ParameterType == typeof(AppAccessTokenModel) || p.ParameterType == typeof(CmsRequestContext) || p.ParameterType.Assembly == type.Assembly));
            var service = method == null ? null : services.GetService(type);
            if (service == null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            var token = services.GetRequiredService<SimpleOauthService>().GetAccessToken(context.Request);
            try
            {
                if (token == null)
                    throw new UnauthorizedAccessException();
                var json = services.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions;
                var args = new List<object>();
                foreach (var p in method.GetParameters())
                    args.Add(p.ParameterType == typeof(AppAccessTokenModel) ? token
                        : p.ParameterType == typeof(CmsRequestContext) ? services.GetRequiredService<CmsRequestContext>()
                        : await JsonSerializer.DeserializeAsync(context.Request.Body, p.ParameterType, json));
                await context.Response.WriteAsJsonAsync(method.Invoke(service, BindingFlags.DoNotWrapExceptions, null, args.ToArray(), null), json);
            }
            catch (UnauthorizedAccessException)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            }
        }
    }
}
