// Stand-in for the CMS framework's services (QuaraNo.Cms.*): logging, session, the SMTP contract, domains,
// e-mail validation, signals.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Entities;
using QuaraNo.Common.Mail;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Logging
{
    public enum ApplicationLoggingLevel
    {
        Information,
        Error
    }

    /// <summary>
    /// Application log, written to the ASP.NET Core logger under the given category.
    /// </summary>
    public class ApplicationLogging
    {
        public readonly ILoggerFactory LoggerFactory;

        public ApplicationLogging(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
        }

        public void Log(string category, string message, ApplicationLoggingLevel level = ApplicationLoggingLevel.Information)
        {
            LoggerFactory.CreateLogger(category).Log(level == ApplicationLoggingLevel.Error ? LogLevel.Error : LogLevel.Information, message);
        }

        public void Log(string category, Exception exception)
        {
            LoggerFactory.CreateLogger(category).LogError(exception, exception.Message);
        }
    }
}

namespace QuaraNo.Cms.Session
{
    public interface ISessionHelper
    {
        SessionProvider SessionProvider { get; }
    }

    public class SessionProvider
    {
        public readonly string SystemAccountEmail;

        public SessionProvider(string systemAccountEmail)
        {
            SystemAccountEmail = systemAccountEmail;
        }

        /// <summary>
        /// The account that acts when there is no request: the portal's account from settings (Cms:Account).
        /// </summary>
        public AccountEntity SystemAccount
        {
            get
            {
                using var entityHelper = EntityHelper.Create();
                return entityHelper.FetchEntity<AccountEntity>(new Filter(AccountFields.Email, SystemAccountEmail));
            }
        }
    }

    public class SessionHelper : ISessionHelper
    {
        public SessionProvider SessionProvider { get; }

        public SessionHelper(IConfiguration configuration)
        {
            SessionProvider = new SessionProvider(configuration["Cms:Account:Email"]);
        }
    }
}

namespace QuaraNo.Cms.Common
{
    public interface ISmtpService
    {
        string SendMessage(SmtpSettings settings, string to, string subject, string html);
        string SendMessage(SmtpSettings settings, SmtpMessageModel message);
    }
}

namespace QuaraNo.Cms.Portal.Domain
{
    public class DomainHelper
    {
        /// <summary>
        /// The SMTP profiles of a domain (those without a domain when fkDomain is null).
        /// </summary>
        public List<DomainSmtpEntity> GetSmtpProfiles(uint? fkDomain)
        {
            using var entityHelper = EntityHelper.Create();
            return entityHelper.FetchCollection<DomainSmtpEntity>(DomainSmtpFields.FkDomain == fkDomain);
        }
    }
}

namespace QuaraNo.Cms.Validation
{
    /// <summary>
    /// An e-mail address check; an empty value passes (Required covers that).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CmsEmailAttribute : ValidationAttribute
    {
        public CmsEmailAttribute() : base("Invalid e-mail address")
        {
        }

        public override bool IsValid(object value)
        {
            var email = value as string;
            return string.IsNullOrEmpty(email) || new EmailAddressValidation().IsValid(ref email);
        }
    }
}

namespace QuaraNo.Cms.Signals
{
    public static class SignalServiceCollectionExtensions
    {
        /// <summary>
        /// No signal handlers exist in this stand-in yet; nothing to register.
        /// </summary>
        public static IServiceCollection AddSignalHandler(this IServiceCollection services)
        {
            return services;
        }
    }
}
