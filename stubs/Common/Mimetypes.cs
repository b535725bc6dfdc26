// Stand-in for the CMS common library's mimetypes (QuaraNo.Common.Mimetypes): the Excel file types and a file's type.
using System;
using System.IO;
using System.Linq;

namespace QuaraNo.Common.Mimetypes
{
    public enum eMimeType
    {
        unknown = 0,
        xls,
        xlsx
    }

    public class FileType
    {
        public FileType(eMimeType mimeType, string mimetype, string extension, params string[] aliases)
        {
            eMimeType = mimeType;
            Mimetype = mimetype;
            Extension = extension;
            Aliases = aliases;
        }

        public eMimeType eMimeType { get; }

        public string Mimetype { get; }

        // With the dot, e.g. ".xlsx".
        public string Extension { get; }

        public string[] Aliases { get; }
    }

    public static class Application
    {
        public static readonly FileType MSExcel = new FileType(eMimeType.xls, "application/vnd.ms-excel", ".xls", "application/msexcel", "application/x-msexcel");

        public static readonly FileType MSExcel2007 = new FileType(eMimeType.xlsx, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx");
    }

    public static class FileInfoExtensions
    {
        private static readonly FileType[] known = { Application.MSExcel, Application.MSExcel2007 };

        // By extension; a file without a known extension is told by its first bytes (zip: xlsx, OLE compound file: xls).
        public static FileType MimeType(this FileInfo file)
        {
            var byExtension = known.FirstOrDefault(t => string.Equals(t.Extension, file.Extension, StringComparison.OrdinalIgnoreCase));
            if (byExtension != null)
            {
                return byExtension;
            }

            if (file.Exists)
            {
                var head = new byte[4];
                using (var stream = file.OpenRead())
                {
                    stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                }

                if (head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04)
                {
                    return Application.MSExcel2007;
                }

                if (head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
                {
                    return Application.MSExcel;
                }
            }

            return new FileType(eMimeType.unknown, "application/octet-stream", file.Extension);
        }
    }
}
