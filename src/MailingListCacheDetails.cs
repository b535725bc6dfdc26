/*
 * Extends a uint-keyed key-value model with an optional FkDomain value.
 */
using QuaraNo.Common;

namespace QuaraNo.Cms.Mailing;

public class MailingListCacheDetails : KeyValueModel<uint>
{
    public uint? FkDomain { get;set;}
}
