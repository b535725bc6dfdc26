// Stand-in for the CMS common library's HTML to plain text converter (QuaraNo.Common.Html).
using System;

namespace QuaraNo.Common.Html
{
    public class HtmlToText
    {
        public string Convert(string html)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
