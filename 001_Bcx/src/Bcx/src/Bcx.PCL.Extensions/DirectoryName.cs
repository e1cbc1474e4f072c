/*
 * Returns the full form of a directory path with trailing separators removed, and adds exactly one
 * back when requested.
 */
using System.IO;

namespace Quanotra.IO
{
    public static class DirectoryName
    {
        public static string Normalize(string path, bool trailingSeparator)
        {
            var fullPath = Path.GetFullPath(path);
            // A root such as C:\ or / keeps its separator, since trimming it would no longer name
            // the root.
            if (fullPath.Length > Path.GetPathRoot(fullPath).Length)
            {
                fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            if (trailingSeparator && !fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullPath += Path.DirectorySeparatorChar;
            }
            return fullPath;
        }
    }
}
