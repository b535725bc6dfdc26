using System.Threading.Tasks;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    [Collection("Portal")]
    public class StartTests
    {
        private readonly Portal portal;

        public StartTests(Portal portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task MailingPageShowsTheCurrentDomain()
        {
            var response = await this.portal.Client.GetAsync("/CmsMailing/Mailing");
            var html = await response.Content.ReadAsStringAsync();

            Assert.True(response.IsSuccessStatusCode, html);
            Assert.Contains("<title>Mailing - localhost</title>", html);
        }

        [Fact]
        public void OrmSavesFetchesAndRollsBack()
        {
            Assert.NotNull(this.portal.Client);
            uint id;
            using (var helper = EntityHelper.Create())
            {
                var list = new MailingListEntity { Label = "Orm saved", Validation = eMailinglistValidation.DoubleOpt };
                Assert.True(list.IsNew);
                list.Save(helper);
                id = list.Id;
                Assert.True(id > 0);
            }

            using (var helper = EntityHelper.Create())
            {
                var list = helper.FetchEntity<MailingListEntity>(new Filter(MailingListFields.Id, id));
                Assert.Equal("Orm saved", list.Label);
                Assert.Equal(eMailinglistValidation.DoubleOpt, list.Validation);
                Assert.False(list.IsDirty);
            }

            using (var helper = EntityHelper.Create())
            {
                helper.Transaction();
                new MailingListEntity { Label = "Orm rolled back", Validation = eMailinglistValidation.NoValidation }.Save(helper);
            }

            using (var helper = EntityHelper.Create())
            {
                Assert.Null(helper.FetchEntity<MailingListEntity>(MailingListFields.Label == "Orm rolled back"));
            }
        }
    }
}
