// Stand-in for the CMS common library's data files (QuaraNo.IO) and its Excel reader (QuaraNo.IO.Excel).
using System;
using System.Collections;
using System.Collections.Generic;
using QuaraNo.Common.Mimetypes;

namespace QuaraNo.IO
{
    // A file read as rows of records.
    public interface iWillowDataFile : IEnumerable<iWillowDataCollectionRecord>
    {
    }

    // One row; the indexer gives the cell value of a column.
    public interface iWillowDataCollectionRecord
    {
        object this[int index] { get; }

        IList<object> Fields { get; }
    }
}

namespace QuaraNo.IO.Excel
{
    public class ExcelFile : QuaraNo.IO.iWillowDataFile
    {
        public ExcelFile(FileType fileType)
        {
            FileType = fileType;
        }

        public FileType FileType { get; }

        public string Filename { get; set; }

        // Number of rows of the first sheet.
        public int Count => throw new NotImplementedException("issue 6");

        public IEnumerator<QuaraNo.IO.iWillowDataCollectionRecord> GetEnumerator()
        {
            throw new NotImplementedException("issue 6");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
