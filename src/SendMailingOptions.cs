/*
 * Mailing send options; HtmlCssInline is true unless set otherwise.
 */
namespace QuaraNo.Cms.Mailing;

public class SendMailingOptions
{
    public bool HtmlCssInline { get; set; } = true;
}
