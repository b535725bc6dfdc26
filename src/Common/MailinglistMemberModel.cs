/*
 * Mailing list member model whose properties are bound by attribute to member entity fields and to
 * tag display values. Name and email are required, and the member key may be null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Common
{
    public class MailinglistMemberModel
    {
        /// <summary>
        /// Nullable, so a model without a key can stand for a member that has no id yet.
        /// </summary>
        [EntityProjector(true)]
        [MailingMemberField(MailingMemberFieldIndex.Id)]
        public uint? FkMailingMember { get; set; }

        [Required]
        [MailingMemberField(MailingMemberFieldIndex.Name)]
        public string Name { get; set; }

        [Required]
        [MailingMemberField(MailingMemberFieldIndex.Email)]
        public string Email { get; set; }

        [TagField(TagFieldIndex.DisplayValue)]
        public List<string> Tags { get; set; }
    }
}
