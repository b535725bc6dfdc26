// Stand-in for the CMS common library's data files (QuaraNo.IO) and its Excel reader (QuaraNo.IO.Excel), over ExcelDataReader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExcelDataReader;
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
        // ExcelDataReader reads the code pages of .xls files through this provider.
        static ExcelFile()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public ExcelFile(FileType fileType)
        {
            FileType = fileType;
        }

        public FileType FileType { get; }

        public string Filename { get; set; }

        // Number of rows of the first sheet.
        public int Count
        {
            get
            {
                using (var stream = File.OpenRead(Filename))
                using (var reader = OpenReader(stream))
                    return reader.RowCount;
            }
        }

        // The rows of the first sheet; each record holds as many fields as the sheet has columns.
        public IEnumerator<QuaraNo.IO.iWillowDataCollectionRecord> GetEnumerator()
        {
            using (var stream = File.OpenRead(Filename))
            using (var reader = OpenReader(stream))
            {
                while (reader.Read())
                {
                    var fields = new object[reader.FieldCount];
                    for (var i = 0; i < fields.Length; i++)
                        fields[i] = reader.GetValue(i);
                    yield return new Record(fields);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IExcelDataReader OpenReader(Stream stream)
        {
            return FileType.eMimeType == eMimeType.xls ? ExcelReaderFactory.CreateBinaryReader(stream) : ExcelReaderFactory.CreateOpenXmlReader(stream);
        }

        private class Record : QuaraNo.IO.iWillowDataCollectionRecord
        {
            public Record(object[] fields)
            {
                Fields = fields;
            }

            // A column past the row's end is an empty cell.
            public object this[int index] => index < Fields.Count ? Fields[index] : null;

            public IList<object> Fields { get; }
        }
    }
}
