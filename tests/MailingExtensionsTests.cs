/*
 * Checks that GetAanhef turns a name into a Dutch salutation for names with a title, initials, a
 * combined title or extra spaces.
 */
using QuaraNo.Cms.Mailing.Common;
using Xunit;

namespace QuaraNo.Cms.Mailing.Tests
{
    public class MailingExtensionsTests
    {
        [Theory]
        [InlineData("de heer J. Jansen", "Geachte heer Jansen")]
        [InlineData("Mevrouw Jansen", "Geachte mevrouw Jansen")]
        [InlineData("de heer/mevrouw Jansen", "Geachte heer/mevr. Jansen")]
        [InlineData("  Piet   Jansen ", "Beste Piet")]
        [InlineData("J. Jansen", "Geachte Jansen")]
        public void GetAanhefBuildsTheSalutationFromTheName(string name, string salutation)
        {
            Assert.Equal(salutation, name.GetAanhef());
        }
    }
}
