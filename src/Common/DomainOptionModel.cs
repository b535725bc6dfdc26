/*
 * Option model that also carries the key of the domain it belongs to.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.Mailing.Common
{
    public class DomainOptionModel : OptionModel<uint>
    {
        public uint FkDomain { get; set; }
    }
}
