/*
 * Relays mailing member updates to OnMemberUpdate subscribers, swallowing any exception a handler
 * throws.
 */
namespace QuaraNo.Cms.Mailing;

public class MailingListEvents
{
    public event MailingMemberUpdateDelegate? OnMemberUpdate;

    public void MemberUpdate(uint fkMailingList, uint fkMailingMember)
    {
        try
        {
            this.OnMemberUpdate?.Invoke(fkMailingList, fkMailingMember);
        }
        catch { }
    }
}
