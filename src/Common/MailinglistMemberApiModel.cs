/*
 * Input model for adding a mailing list member through the API. Name and email are required, and
 * tags are optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.Mailing.Common
{
    public class MailinglistMemberApiModel
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string Email { get; set; }

        public List<string> Tags { get; set; }
    }
}
