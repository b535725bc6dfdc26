using Microsoft.Extensions.Configuration;

namespace QuaraNo.Cms.Mailing.Common.Bee
{
    /// <summary>
    /// The "Bee" section of the settings: the editor's client credentials, its auth URL and the
    /// placeholders that the sent HTML carries for the salutation and the unsubscribe URL.
    /// </summary>
    public class BeeSettings
    {
        public string ClientId { get; }
        public string ClientSecret { get; }
        public string AuthUrl { get; }
        public string SalutationTemplate { get; }
        public string UnsubscribeTemplate { get; }

        public BeeSettings(IConfiguration configuration)
        {
            var section = configuration.GetSection("Bee");
            ClientId = section["ClientId"];
            ClientSecret = section["ClientSecret"];
            AuthUrl = section["AuthUrl"];
            SalutationTemplate = section["SalutationTemplate"];
            UnsubscribeTemplate = section["UnsubscribeTemplate"];
        }
    }
}
