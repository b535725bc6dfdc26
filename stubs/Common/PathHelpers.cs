// Stand-in for the CMS common library's path helpers (QuaraNo.Common.IO).
using System.IO;

namespace QuaraNo.Common.IO
{
    public static class PathHelpers
    {
        // Joins the parts and gives the full path.
        public static string Normalize(params string[] parts)
        {
            return Path.GetFullPath(Path.Combine(parts));
        }

        // Makes the directory when it is missing (its caller reports "Can't create path" on false).
        public static bool DirectoryExists(string path)
        {
            return Directory.CreateDirectory(path).Exists;
        }
    }
}
