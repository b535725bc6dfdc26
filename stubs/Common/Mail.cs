// Stand-in for the CMS common library's mail models and address check (QuaraNo.Common.Mail).
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using QuaraNo.Common.Mimetypes;

namespace QuaraNo.Common.Mail
{
    // The connection and sender of one SMTP profile.
    public class SmtpSettings
    {
        public string Hostname { get; set; }

        public int Port { get; set; }

        public string AddressFrom { get; set; }

        public string AddressFromName { get; set; }

        public string AddressReplyTo { get; set; }

        public string PickupDirectory { get; set; }
    }

    public class SmtpMessageModel
    {
        public List<string> To { get; set; }

        public string Subject { get; set; }

        public string BodyHtml { get; set; }

        public string BodyPlain { get; set; }

        // URL for the List-Unsubscribe header; null for none.
        public string Unsubscribe { get; set; }

        public List<SmtpFileModel> Files { get; set; }
    }

    public class SmtpFileModel
    {
        public string Filename { get; set; }

        public FileInfo File { get; set; }

        public FileType Filetype { get; set; }
    }

    public class EmailAddressValidation
    {
        // Valid when the trimmed text is one bare address whose domain has a dot; email is left trimmed.
        public bool IsValid(ref string email)
        {
            email = email?.Trim();
            if (string.IsNullOrEmpty(email) || !MailAddress.TryCreate(email, out MailAddress address))
            {
                return false;
            }

            return address.Address == email && address.Host.Contains('.') && !address.Host.EndsWith(".");
        }
    }
}
