// Stand-in for the Bee editor's auth server: POST /loginV2 with the configured client id and secret (settings "Bee")
// answers a fresh random token; any other client gets an error body.
using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BeeAuth
{
    public static class BeeAuthServer
    {
        public record Credentials(string client_id, string client_secret);

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            var bee = app.Configuration.GetSection("Bee");
            app.MapPost("/loginV2", (Credentials credentials) =>
                credentials.client_id == bee["ClientId"] && credentials.client_secret == bee["ClientSecret"]
                    ? Results.Json(new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), v2 = true })
                    : Results.Json(new { code = 5001, message = "Invalid client credentials", status_code = 401 }, statusCode: 401));
            return app;
        }
    }
}
