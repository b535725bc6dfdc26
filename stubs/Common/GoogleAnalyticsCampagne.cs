// Stand-in for the CMS common library's campaign model (QuaraNo): the utm parameters added to links in a mailing.
namespace QuaraNo
{
    public class GoogleAnalyticsCampagne
    {
        public string UtmSource { get; set; }

        public string UtmMedium { get; set; }

        public string UtmCampaign { get; set; }

        public string UtmContent { get; set; }

        public string UtmTerm { get; set; }
    }
}
