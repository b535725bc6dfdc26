/*
 * Renders a mailing's HTML for one recipient from a stored Bee template. RenderHtml loads the
 * template HTML, fills the unsubscribe and salutation placeholders, and then parses the result
 * with AngleSharp. On the parsed document it inserts a hidden preheader and rewrites "~" href and
 * src values into mailing URLs. It also rewrites "~/" attribute values in tags written inside HTML
 * comments. All URL rewriting goes through MailingUrl with the inherited IsLocal and Campaign
 * values.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Logging;
using QuaraNo.Cms.Portal.Mail;
using QuaraNo.Orm.Entities;
using EntityHelper = QuaraNo.Orm.Entities.EntityHelper;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using QuaraNo.Cms.Mailing.Common.Bee;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using DocumentContexts;

namespace QuaraNo.Cms.Mailing;

public class SendBeeTemplateMailingThreadService : SendMailingThreadService
{
    /// <summary>
    /// Supplies the placeholder strings that RenderHtml replaces in the template.
    /// </summary>
    public readonly BeeSettings Settings;

    public SendBeeTemplateMailingThreadService(SendViewAsMessageService sendViewAsMessageService, 
        IServiceScopeFactory serviceScopeFactory, BeeSettings settings, 
        ApplicationLogging applicationLogging, CmsApplicationInfo applicationInfo)
        : base(serviceScopeFactory, sendViewAsMessageService, applicationLogging, applicationInfo)
    {
        Settings = settings;
    }

    private Tuple<uint, string> templateHtml = null;
    /// <summary>
    /// Loads the template HTML once per template and reuses it for every recipient; a message with
    /// another template loads that one. The id and HTML are kept as one pair, so threads never mix them.
    /// </summary>
    public override string RenderHtml(CmsRequestContext requestContext, MailingSendlogEntity entity, MailingListEntity mailingList, MailingMessageEntity mailingMessage)
    {
        // A message without a template cannot be rendered, so this throws before any lookup.
        var templateId = mailingMessage.FkTemplate ?? throw new Exception("Missing template");
        // The field is read once into a local, and the later steps use only this copy.
        var template = templateHtml;
        if (template == null || template.Item1 != templateId)
        {
            using (var helper = EntityHelper.Create())
            {
                // If no template row matches, the pair stores null HTML. The id still matches on
                // the next call, so no refetch happens, and the StringBuilder below starts empty.
                templateHtml = template = Tuple.Create(templateId, helper.FetchEntity<Willow.Cms.Mvc.Entities.MailingBeeTemplateEntity>(Willow.Cms.Mvc.Entities.MailingBeeTemplateFields.Id == templateId)?.HtmlTemplate);
            }
        }

        var mailHtml = new StringBuilder(template.Item2);

        if (!string.IsNullOrEmpty(entity.UnsubscribeUrl))
        {
            var url = requestContext.GetService<IUrlHelper>();
            string unsubscribeUrl = url.MailingUrl(requestContext, IsLocal, entity.UnsubscribeUrl, Campaign);
            // Replace swaps every occurrence of the placeholder. When the recipient has no
            // unsubscribe URL, the placeholder text is left in the HTML.
            mailHtml.Replace(Settings.UnsubscribeTemplate, unsubscribeUrl);
        }

        // Placeholders are replaced before parsing, so the greeting is HTML-encoded to stay text.
        mailHtml.Replace(Settings.SalutationTemplate, System.Net.WebUtility.HtmlEncode(entity.Aanhef));

        var parser = new HtmlParser();
        var document = parser.ParseDocument(mailHtml.ToString());

        // A preheader that is empty after Slim adds no span.
        var preHeader = mailingMessage.Preheader.Slim();
        if (!string.IsNullOrEmpty(preHeader))
        {
            AppendPreHeader(document, preHeader);
        }

        UpdateLinks(requestContext, document, requestContext);
        ValidateComments(requestContext, parser, document, requestContext);

        // Serialising the document element returns the html element with its head and body, but
        // not the doctype, which is a sibling node.
        return document.DocumentElement.OuterHtml;
    }

    /// <summary>
    /// Rebuilds comment text, which AngleSharp keeps as plain text, by tokenizing on '&lt;' and
    /// '&gt;'. Each part spans from its own index to the next part's index, or to the end of the
    /// string for the last part.
    /// </summary>
    protected virtual string ParseCommentTextFullUrl(CmsRequestContext context, IUrlHelper url, string value)
    {
        var analyser = new TokenTextAnalyser
        {
            TokenStart = '<',
            TokenEnd = '>',
            AllowNamespaceInName = true,
        };

        var parts = analyser.Tokenize(value.AsSpan());
        
        var builder = new StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var start = part.Index;
            var end = i < parts.Count - 1 ? parts[i + 1].Index : value.Length;
            var length = end - start;

            // Only tags with multiple parameters are rebuilt. The name is copied through EndName,
            // each parameter is re-emitted as key="value" with double quotes, and '>' is appended.
            // For example, <img src="~/a.png" alt="x"> becomes <img src="(mailing URL)" alt="x">.
            if (part.SegmentType == ParserSegmentType.Tag && part.Parameters == TagParameters.Multiple)
            {
                builder.Append(value.Substring(part.Index, part.EndName - part.Index + 1));

                var parameters = analyser.MultipleParameters(value, part, length);
                foreach(var kvp in parameters)
                {
                    builder.Append(" ");
                    // Here only values starting with "~/" are rewritten, whereas UpdateHref and
                    // UpdateSrc accept any leading "~".
                    if (kvp.Value.StartsWith("~/"))
                    {
                        var urlValue = url.MailingUrl(context, IsLocal, kvp.Value, Campaign);
                        builder.Append($"{kvp.Key}=\"{urlValue}\"");
                    }
                    else
                    {
                        builder.Append($"{kvp.Key}=\"{kvp.Value}\"");
                    }
                }

                builder.Append(analyser.TokenEnd);
            }
            else
                builder.Append(value.Substring(part.Index, length));
        }

        return builder.ToString();
    }

    protected virtual void AppendPreHeader(IHtmlDocument document, string preHeader)
    {
        var body = document.QuerySelector("body");

        // The span is hidden with inline display:none and becomes the body's first child, so it
        // precedes all template content.
        var preheader = document.CreateElement("span");
        preheader.TextContent = preHeader;
        preheader.SetAttribute("style", "display:none;");
        preheader.SetAttribute("class", "preheader");

        body.Prepend(preheader);
    }

    protected virtual void ValidateComments(CmsRequestContext requestContext, HtmlParser parser, IHtmlDocument document, CmsRequestContext context)
    {
        var url = requestContext.GetService<IUrlHelper>();

        // Every comment node is rewritten, and its TextContent is replaced whole.
        var comments = document.Descendants<IComment>();

        foreach( var comment in comments)
        {
            comment.TextContent = ParseCommentTextFullUrl(context, url, comment.TextContent);
        }
    }

    protected virtual void UpdateLinks(INodeList nodeList, IUrlHelper url, CmsRequestContext context)
    {
        foreach(var node in nodeList)
        {
            UpdateLinks(node, url, context);
        }
    }
    /// <summary>
    /// This is a depth-first walk: each element has its href and then its src updated before its
    /// children are visited.
    /// </summary>
    protected virtual void UpdateLinks(INode node, IUrlHelper url, CmsRequestContext context)
    {
        // Text, comment and other non-element nodes are skipped, and their children are not
        // visited.
        if (node is not IElement element)
            return;

        if (element.HasAttribute("href"))
        {
            UpdateHref(element, url, context);
        }

        if (element.HasAttribute("src"))
        {
            UpdateSrc(element, url, context);
        }

        if (node.HasChildNodes)
        {
            UpdateLinks(node.ChildNodes, url, context);
        }
    }
    /// <summary>
    /// Scans document.All twice, first for href and then for src, so an element with both
    /// attributes is updated in each pass.
    /// </summary>
    protected virtual void UpdateLinks(CmsRequestContext requestContext, IHtmlDocument document, CmsRequestContext context)
    {
        var url = requestContext.GetService<IUrlHelper>();
        var hrefElements = document.All.Where(m => m.HasAttribute("href"));
        foreach (var element in hrefElements)
        {
            UpdateHref(element, url, context);
        }

        var srcElements = document.All.Where(m => m.HasAttribute("src"));
        foreach (var element in srcElements)
        {
            UpdateSrc(element, url, context);
        }
    }

    protected virtual void UpdateHref(IElement element, IUrlHelper url, CmsRequestContext context)
    {
        string href = element.GetAttribute("href");
        
        if (href.StartsWith("~"))
        {
            element.SetAttribute("href", url.MailingUrl(context, IsLocal, href, Campaign));
        }
    }


    protected virtual void UpdateSrc(IElement element, IUrlHelper url, CmsRequestContext context)
    {
        string src = element.GetAttribute("src");

        // Same rule as UpdateHref, applied to src.
        if (src.StartsWith("~"))
        {
            element.SetAttribute("src", url.MailingUrl(context, IsLocal, src, Campaign));
        }
    }
}
