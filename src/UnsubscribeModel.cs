/*
 * Holds four optional ids; each one is nullable, so any of them may be absent.
 */
namespace QuaraNo.Cms.Mailing
{
    public class UnsubscribeModel
    {
        public uint? Id { get; set; }

        public uint? Msg { get; set; }

        public uint? Mem { get; set; }

        public uint? Acc { get; set; }
    }

}
