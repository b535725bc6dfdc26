// Stand-in for the CMS common library's HTML to plain text converter (QuaraNo.Common.Html).
using System.Net;
using System.Text.RegularExpressions;

namespace QuaraNo.Common.Html
{
    public class HtmlToText
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// The text of an HTML document: head, style, script and comments dropped, line breaks at br and block ends,
        /// a link as "text (url)", entities decoded.
        /// </summary>
        public string Convert(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            var text = Regex.Replace(html, @"<!--.*?-->|<(head|style|script)\b.*?</\1\s*>", "", Options);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<a\b[^>]*?\bhref\s*=\s*[""']?([^""'\s>]+)[^>]*>(.*?)</a\s*>", m => m.Groups[2].Value + " (" + m.Groups[1].Value + ")", Options);
            text = Regex.Replace(text, @"<br\b[^>]*>|</?(p|div|h[1-6]|tr|li|ul|ol|table)\b[^>]*>", "\n", Options);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            text = Regex.Replace(text, @"[ \t\u00a0]*\n[ \t\u00a0]*", "\n");
            return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
        }
    }
}
