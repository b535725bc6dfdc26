namespace QuaraNo.Cms.Mailing.Common
{
    /// <summary>
    /// Counts of an Excel import; Test marks a dry run that committed nothing.
    /// </summary>
    public class ImportStats
    {
        public int New { get; set; }
        public int Exists { get; set; }
        public int Invalid { get; set; }
        public int Unsubscribed { get; set; }
        public bool Test { get; set; }
    }
}
