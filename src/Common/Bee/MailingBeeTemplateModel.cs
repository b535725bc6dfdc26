namespace QuaraNo.Cms.Mailing.Common.Bee
{
    /// <summary>
    /// A mailing's own Bee template, with the mailing template it belongs to.
    /// </summary>
    public class MailingBeeTemplateModel : BeeTemplateViewModel
    {
        public uint? FkMailingTemplate { get; set; }
    }
}
