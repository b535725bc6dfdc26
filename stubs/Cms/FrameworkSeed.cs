// Stand-in for the CMS framework's own data (QuaraNo.Cms.Portal): fills the framework tables the module only reads, from settings section "Cms".
using Microsoft.Extensions.Configuration;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Portal
{
    public static class FrameworkSeed
    {
        /// <summary>
        /// Each table is filled only when it is empty: one domain with its DNS name and one SMTP profile, and the account.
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

            entityHelper.Commit();
        }
    }
}
