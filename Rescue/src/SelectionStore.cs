using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlleZa
{
    /// <summary>
    /// The files of one scan folder, named by their path inside it.
    /// </summary>
    public static class SelectionStore
    {
        /// <summary>
        /// The ticked files of a scan folder as full paths, compared without regard to case. None
        /// when nothing was saved; a line naming a file outside the folder is skipped.
        /// </summary>
        public static HashSet<string> Load(string folder)
        {
            var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(folder, "selection.txt");
            if (!File.Exists(path)) return selected;
            Safety.RejectReparsePoints(path);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                try { selected.Add(Path.Combine(folder, RelativeFile(folder, Path.Combine(folder, line)))); }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is NotSupportedException) { }
            return selected;
        }

        /// <summary>
        /// Keeps the ticked files in selection.txt, by their path inside the folder, so the list
        /// still fits when the folder moves. A temporary file replaces the old list, so a failed
        /// save keeps it.
        /// </summary>
        public static void Save(string folder, IEnumerable<string> selected)
        {
            Safety.RejectReparsePoints(folder);
            string path = Path.Combine(folder, "selection.txt");
            Safety.RejectReparsePoints(path);
            var lines = new List<string>();
            foreach (string file in selected)
                try { lines.Add(RelativeFile(folder, file)); } catch (IOException) { }
            string temp = Path.Combine(folder, "selection-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllLines(temp, lines, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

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
