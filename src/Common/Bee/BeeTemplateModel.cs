using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.Mailing.Common.Bee
{
    /// <summary>
    /// A Bee editor template: Template is the editor's JSON, HtmlTemplate the HTML that is sent.
    /// </summary>
    public class BeeTemplateModel
    {
        public uint? Id { get; set; }

        [Required()]
        public string Label { get; set; }

        public string Template { get; set; }

        public string HtmlTemplate { get; set; }
    }
}
