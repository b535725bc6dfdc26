namespace QuaraNo.Cms.Mailing.Controllers
{
    /// <summary>
    /// Paging model for the API tokens of one mailing list.
    /// </summary>
    public class MailingListApiAutoloadModel : AutoloadModel
    {
        public uint? FkMailingList { get; set; }
    }
}
