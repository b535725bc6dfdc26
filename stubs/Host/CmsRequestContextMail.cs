// Stand-in for the CMS framework's request context services for mail and links (QuaraNo.Cms): the SMTP profile of a request
// and encrypted link keys (AES-GCM with the key from settings Cms:EncryptionKey, URL-safe).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Common.Mail;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms
{
    public class CmsEncryptedKey
    {
        private readonly byte[] key;

        public CmsEncryptedKey(string secret)
        {
            this.key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        }

        /// <summary>The value as JSON, encrypted and authenticated: nonce, tag and cipher text, base64url.</summary>
        public string EncryptObject(object value)
        {
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            var data = new byte[28 + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, 12));
            using (var aes = new AesGcm(this.key, 16))
                aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
            return WebEncoders.Base64UrlEncode(data);
        }

        /// <summary>A key that was not made by EncryptObject with this secret (altered, unknown) is a page not found.</summary>
        public T DecryptObject<T>(string key)
        {
            try
            {
                var data = WebEncoders.Base64UrlDecode(key);
                var plain = new byte[data.Length - 28];
                using (var aes = new AesGcm(this.key, 16))
                    aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception)
            {
                throw new PageNotFoundException();
            }
        }
    }

    public static class CmsRequestContextMailExtensions
    {
        /// <summary>The SMTP profile row as settings; null when there is no such row. A relative pickup folder is under the content root.</summary>
        public static SmtpSettings Smtp(this CmsRequestContext requestContext, EntityHelper entityHelper, uint? fkSmtpProfile)
        {
            var profile = entityHelper.FetchEntity<DomainSmtpEntity>(DomainSmtpFields.Id == fkSmtpProfile);
            if (profile == null)
                return null;
            return new SmtpSettings
            {
                Hostname = profile.Hostname,
                Port = profile.Port,
                AddressFrom = profile.AddressFrom,
                AddressFromName = profile.AddressFromName,
                AddressReplyTo = profile.AddressReplyTo,
                PickupDirectory = string.IsNullOrEmpty(profile.PickupDirectory) ? null
                    : Path.Combine(requestContext.GetService<IWebHostEnvironment>().ContentRootPath, profile.PickupDirectory)
            };
        }

        public static CmsEncryptedKey EncryptedKey(this CmsRequestContext requestContext)
        {
            return new CmsEncryptedKey(requestContext.GetService<IConfiguration>()["Cms:EncryptionKey"]);
        }
    }
}
