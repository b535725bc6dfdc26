/*
 * Checks that the mailing page loads through the portal's HTTP client and shows the current
 * domain, localhost, in its title.
 */
using System.Threading.Tasks;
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
    }
}
