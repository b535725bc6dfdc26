// Stand-in for the CMS framework's application info (QuaraNo.Cms.Common): the profile and private storage path from settings.
using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace QuaraNo.Cms.Common
{
    public enum CmsApplicationProfile
    {
        Development,
        Production
    }

    /// <summary>
    /// The portal's settings from section "Cms"; Instance is set at startup (FrameworkSeed.Seed).
    /// </summary>
    public class CmsApplicationInfo
    {
        public static CmsApplicationInfo Instance { get; set; }

        private readonly IConfiguration configuration;

        public string PrivateStoragePath { get; }

        public CmsApplicationInfo(IConfiguration configuration)
        {
            this.configuration = configuration;
            PrivateStoragePath = Path.GetFullPath(Path.Combine(configuration["contentRoot"] ?? "", configuration["Cms:PrivateStoragePath"] ?? "storage"));
        }

        /// <summary>Setting Cms:Profile, read each time so that a changed setting counts.</summary>
        public CmsApplicationProfile ApplicationProfile => Enum.Parse<CmsApplicationProfile>(configuration["Cms:Profile"] ?? nameof(CmsApplicationProfile.Development), true);
    }
}
