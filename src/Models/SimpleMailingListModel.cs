/*
 * Maps only a mailing list's id and label, a lighter shape than MailingListModel. Its Id has no
 * projector attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{
    public class SimpleMailingListModel
    {

        [MailinglistField(MailingListFieldIndex.Id)]
        public uint? Id { get; set; }

        [MailinglistField(MailingListFieldIndex.Label)]
        public string Label { get; set; }
    }
}
