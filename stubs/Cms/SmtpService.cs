// Stand-in for the CMS framework's mail sender (QuaraNo.Cms.Common.SmtpService): System.Net.Mail to the profile's host and port,
// or one .eml file a message in the profile's pickup folder.
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using QuaraNo.Common.Mail;

namespace QuaraNo.Cms.Common
{
    public class SmtpService : ISmtpService
    {
        public string SendMessage(SmtpSettings settings, string to, string subject, string html)
        {
            return SendMessage(settings, new SmtpMessageModel { To = new() { to }, Subject = subject, BodyHtml = html });
        }

        /// <summary>Sends the message and answers its Message-ID.</summary>
        public string SendMessage(SmtpSettings settings, SmtpMessageModel message)
        {
            using var mail = new MailMessage { From = new MailAddress(settings.AddressFrom, settings.AddressFromName), Subject = message.Subject };
            message.To.ForEach(mail.To.Add);
            if (!string.IsNullOrEmpty(settings.AddressReplyTo))
                mail.ReplyToList.Add(settings.AddressReplyTo);
            if (message.BodyPlain != null)
                mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(message.BodyPlain, Encoding.UTF8, "text/plain"));
            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(message.BodyHtml ?? "", Encoding.UTF8, "text/html"));
            message.Files?.ForEach(f => mail.Attachments.Add(new Attachment(f.File.FullName, f.Filetype?.Mimetype ?? "application/octet-stream") { Name = f.Filename }));
            if (message.Unsubscribe != null)
                mail.Headers.Add("List-Unsubscribe", $"<{message.Unsubscribe}>");
            var id = $"<{Guid.NewGuid():N}@{mail.From.Host}>";
            mail.Headers.Add("Message-ID", id);

            using var client = new SmtpClient(settings.Hostname, settings.Port);
            if (!string.IsNullOrEmpty(settings.PickupDirectory))
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = Directory.CreateDirectory(settings.PickupDirectory).FullName;
            }
            client.Send(mail);
            return id;
        }
    }
}
