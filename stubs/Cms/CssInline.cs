// Stand-in for the CMS framework's CSS inlining (QuaraNo.Cms.Html.CssInlineHelper, QuaraNo.Cms.Portal.Mail.SendViewAsMessageService): PreMailer.Net.
namespace QuaraNo.Cms.Html
{
    public class CssInlineHelper
    {
        /// <summary>The HTML with the rules of its style blocks written into the style attributes of the elements they match.</summary>
        public string MoveCssInline(string html)
        {
            return PreMailer.Net.PreMailer.MoveCssInline(html).Html;
        }
    }
}

namespace QuaraNo.Cms.Portal.Mail
{
    public class SendViewAsMessageService
    {
        public string MoveCssInline(string html)
        {
            return new QuaraNo.Cms.Html.CssInlineHelper().MoveCssInline(html);
        }
    }
}
