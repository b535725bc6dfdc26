// Stand-in for the CMS framework's own data (QuaraNo.Cms.Portal): fills the framework tables the module only reads, from settings section "Cms".
using Microsoft.Extensions.Configuration;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.OAuthService.Common.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Portal
{
    public static class FrameworkSeed
    {
        /// <summary>
        /// Each table is filled only when it is empty: one domain with its DNS name and one SMTP profile, the account,
        /// the address book it holds, and one OAuth app with its scope.
        /// </summary>
        public static void Seed(IConfiguration configuration)
        {
            CmsApplicationInfo.Instance = new CmsApplicationInfo(configuration);

            var cms = configuration.GetSection("Cms");
            using var entityHelper = EntityHelper.Create();
            entityHelper.Transaction();

            var domain = entityHelper.FetchEntity<DomainEntity>(new Filter(DomainFields.Name, cms["Domain:Name"]));
            if (entityHelper.Count(new Query().SetTable(DomainFields.Table)) == 0)
            {
                domain = new DomainEntity { Name = cms["Domain:Name"] };
                domain.Save(entityHelper);
            }

            if (domain != null && entityHelper.Count(new Query().SetTable(DomainDnsFields.Table)) == 0)
            {
                new DomainDnsEntity { FkDomain = domain.Id, Name = cms["Domain:Dns"] }.Save(entityHelper);
            }

            if (domain != null && entityHelper.Count(new Query().SetTable(DomainSmtpFields.Table)) == 0)
            {
                new DomainSmtpEntity
                {
                    FkDomain = domain.Id,
                    Hostname = cms["Smtp:Hostname"],
                    Port = cms.GetValue<int>("Smtp:Port"),
                    AddressFrom = cms["Smtp:AddressFrom"],
                    AddressFromName = cms["Smtp:NameFrom"],
                    PickupDirectory = cms["Smtp:PickupDirectory"]
                }.Save(entityHelper);
            }

            if (entityHelper.Count(new Query().SetTable(AccountFields.Table)) == 0)
            {
                new AccountEntity { Name = cms["Account:Name"], Email = cms["Account:Email"], Roles = cms["Account:Roles"] }.Save(entityHelper);
            }

            // The address book, held by the settings' account; the OAuth app with its scope.
            var account = entityHelper.FetchEntity<AccountEntity>(AccountFields.Email == cms["Account:Email"]);
            if (account != null && entityHelper.Count(new Query().SetTable(AuthorizationFields.Table)) == 0)
            {
                var addressBook = new AuthorizationEntity { Label = cms["AddressBook"], AuthorizationType = AuthorizationType.Adressbook };
                addressBook.Save(entityHelper);
                new AccountAuthorizationEntity { FkAccount = account.Id, FkAuthorization = addressBook.Id }.Save(entityHelper);
            }

            if (entityHelper.Count(new Query().SetTable(OauthAppFields.Table)) == 0)
            {
                var app = new OauthAppEntity { Label = cms["OAuthApp:Label"], Description = cms["OAuthApp:Description"], Active = true };
                app.Save(entityHelper);
                var scope = new OauthScopeEntity { Scope = cms["OAuthApp:Scope"] };
                scope.Save(entityHelper);
                new OauthAppScopeEntity { FkOauthApp = app.Id, FkOauthScope = scope.Id }.Save(entityHelper);
            }

            entityHelper.Commit();
        }
    }
}
