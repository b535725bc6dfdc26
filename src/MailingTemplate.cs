using QuaraNo.Cms.Mailing.Entities;
using System;

namespace QuaraNo.Cms.Mailing
{
    /// <summary>
    /// Delegate to signal about changes of mailing member
    /// </summary>
    /// <param name="fkMailingList"></param>
    /// <param name="fkMailingMember"></param>
    public delegate void MailingMemberUpdateDelegate(uint fkMailingList, uint fkMailingMember);   
    /// <summary>
    /// Renders one message from a send-log row; Model has to be set before GenerateString is
    /// called.
    /// </summary>
    public interface MailingTemplate
    {
        MailingSendlogEntity Model { get; set; }
        string GenerateString();

    }
}
