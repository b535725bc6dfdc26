using System.Collections.Generic;
using QuaraNo.Cms.Models;

namespace QuaraNo.Cms.Mailing.Common
{
    /// <summary>
    /// An uploaded Excel file to import into the list FkMailing. Test runs the import without
    /// committing; the two list sets name where existing and unsubscribed addresses are looked up.
    /// </summary>
    public class ImportMailingFileModel
    {
        public TemporaryUploadedFileModel File { get; set; }

        public uint? FkMailing { get; set; }

        public bool? HasHeader { get; set; }

        public bool? Test { get; set; }

        public List<uint> ValidateExistsOn { get; set; }

        public List<uint> ValidateUnsubscribedOn { get; set; }
    }
}
