namespace QuaraNo.Cms.Mailing.Models
{
    /// <summary>
    /// Model of the BBCode mail view: the body text with BBCode and line breaks.
    /// </summary>
    public class BBCodeMailingModel
    {
        public string Body { get; set; }
    }
}
