using System;
using System.IO;

namespace AlleZa
{
    /// <summary>
    /// The files of one scan folder, named by their path inside it.
    /// </summary>
    public static class SelectionStore
    {
        /// <summary>
        /// The path relative to the scan folder, such as "named.3\PIC.PNG". A path outside the
        /// folder throws, so the result is safe to join to another folder.
        /// </summary>
        public static string RelativeFile(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
                throw new IOException("This file is not inside the scan folder: " + path);
            return full.Substring(root.Length);
        }
    }
}
