/*
 * Adds nothing to MailingListModel; its constructor only calls the base constructor.
 */
namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingListViewModel : MailingListModel
    {
        public MailingListViewModel() : base()
        {

        }
    }
}
