/*
 * Finds, checks and removes saved rescue build folders that sit directly inside one parent folder.
 * Read accepts a folder only if its name, record files, ISO, mount folder and link-free tree all
 * pass, and it returns a snapshot. List and Delete rely on that snapshot, and Cleanup builds on
 * both. Delete checks the folder again before removing anything. An on/off preference, stored as a
 * small text file, holds the keep-two setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlleZa
{
    internal sealed class SavedRescueBuild
    {
        /// <summary>
        /// Record and Created come from BUILD-READY.txt. Delete compares them to tell whether a
        /// listed build changed before it is removed.
        /// </summary>
        public string Folder, Record, Version; public DateTime Created; public long Bytes;
        /// <summary>
        /// Bytes are shown in units of 2^30. For example, 3221225472 bytes appears as "3.00 GiB",
        /// with the folder on the next line.
        /// </summary>
        public override string ToString() { return Created.ToLocalTime().ToString("g") + " · " + Version + " · " + (Bytes / 1073741824.0).ToString("0.00") + " GiB\n" + Folder; }
    }

    internal static class RescueBuildLibrary
    {
        static string Preference { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELRORIA", "rescue-cleanup.txt"); } }
        internal static bool Enabled
        {
            // A missing or unreadable file counts as off, and only the exact text "keep-two" turns
            // the setting on.
            get { try { return File.ReadAllText(Preference)=="keep-two"; } catch { return false; } }
            set { Directory.CreateDirectory(Path.GetDirectoryName(Preference)); File.WriteAllText(Preference, value ? "keep-two" : "off"); }
        }
        /// <summary>
        /// Trimming the trailing separator lets "X\\Builds\\" and "X\\Builds" compare as equal.
        /// </summary>
        static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
        /// <summary>
        /// Walks from the path up to its root and rejects it if any ancestor is a reparse point,
        /// not only the folder itself.
        /// </summary>
        static void NoLinks(string path)
        {
            for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders are excluded from cleanup.");
        }
        /// <summary>
        /// The files are yielded lazily, so a linked item only throws once enumeration reaches it.
        /// </summary>
        static IEnumerable<FileInfo> Files(string path)
        {
            NoLinks(path);
            foreach (var e in new DirectoryInfo(path).GetFileSystemInfos())
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files or folders are excluded from cleanup.");
                if (e is DirectoryInfo) foreach (var f in Files(e.FullName)) yield return f; else yield return (FileInfo)e;
            }
        }
        internal static SavedRescueBuild Read(string parent, string path)
        {
            parent = Full(parent); path = Full(path);
            // The folder must be a direct child of parent and be named as eight digits, six digits
            // and eight hex digits after the fixed prefix.
            if (!string.Equals(Path.GetDirectoryName(path), parent, StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(Path.GetFileName(path), @"^MBDR-Rescue-\d{8}-\d{6}-[a-fA-F0-9]{8}$")) throw new IOException("Not a recognized rescue build in this folder.");
            NoLinks(path);
            var ready = Path.Combine(path, "BUILD-READY.txt"); var record = Path.Combine(path, "LOCAL-BUILD.txt");
            // Both records must exist and neither may itself be a link.
            foreach (var p in new[] { ready, record }) if (!File.Exists(p) || (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Completed local build records are required.");
            var text = File.ReadAllText(ready); var local = File.ReadAllText(record);
            // (?m) lets ^ and $ match at each line, and \r? accepts CRLF endings.
            if (!local.StartsWith("MB Rescue created locally by MELRORIA ") || !Regex.IsMatch(text, @"(?m)^Boot WIM SHA256: [a-f0-9]{64}\r?$")) throw new IOException("Unrecognized build records.");
            if (!File.Exists(Path.Combine(path, "MB-Rescue-x64.iso")) && !File.Exists(Path.Combine(path, "MBDR-Rescue-x64.iso"))) throw new IOException("Completed ISO is missing.");
            // ToArray walks the whole tree right away, so any linked item makes Read fail before
            // it returns anything.
            var files = Files(path).ToArray(); var mount = Path.Combine(path, "winpe", "mount");
            if (Directory.Exists(mount) && Directory.EnumerateFileSystemEntries(mount).Any()) throw new IOException("The build has a populated mount folder; cleanup is unavailable.");
            // If no x.y.z version is found, a fixed label is used instead.
            var m = Regex.Match(local, @"MELRORIA (\d+\.\d+\.\d+)");
            return new SavedRescueBuild { Folder = path, Record = text, Created = File.GetLastWriteTimeUtc(ready), Bytes = files.Sum(f => f.Length), Version = m.Success ? "MELRORIA " + m.Groups[1].Value : "MB Rescue" };
        }
        /// <summary>
        /// Returns an empty list when parent is missing. Folders that fail Read are skipped and
        /// reported through log, which may be null. The result is ordered newest first.
        /// </summary>
        internal static List<SavedRescueBuild> List(string parent, Action<string> log)
        {
            var builds = new List<SavedRescueBuild>();
            if (!Directory.Exists(parent)) return builds;
            NoLinks(parent);
            foreach (var folder in Directory.GetDirectories(parent, "MBDR-Rescue-*"))
                try { builds.Add(Read(parent, folder)); } catch (Exception ex) { if (log != null) log("Skipped " + Path.GetFileName(folder) + ": " + ex.Message); }
            return builds.OrderByDescending(x => x.Created).ToList();
        }
        internal static void Delete(string parent, SavedRescueBuild item, string active)
        {
            if (!string.IsNullOrEmpty(active) && string.Equals(Full(active), Full(item.Folder), StringComparison.OrdinalIgnoreCase)) throw new IOException("The current build is protected.");
            // Reading again and comparing with the listed snapshot stops a deletion when the
            // folder was rebuilt or replaced after listing.
            var reread = Read(parent, item.Folder);
            if (reread.Record != item.Record || reread.Created != item.Created) throw new IOException("The build changed. Refresh the list before deleting it.");
            DeleteTree(reread.Folder);
        }
        /// <summary>
        /// Deletes depth-first and clears ReadOnly before each file delete. Directory.Delete is
        /// non-recursive, so it only succeeds once the contents are gone. If it stops at a link,
        /// items already deleted stay deleted.
        /// </summary>
        static void DeleteTree(string path)
        {
            NoLinks(path);
            foreach (var e in new DirectoryInfo(path).GetFileSystemInfos())
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cleanup stopped at a linked item.");
                if (e is DirectoryInfo) DeleteTree(e.FullName); else { e.Attributes &= ~FileAttributes.ReadOnly; e.Delete(); }
            }
            Directory.Delete(path, false);
        }
        internal static void Cleanup(string parent, string successful, Action<string> log)
        {
            // Reading the successful build first means an invalid one throws before anything is
            // removed.
            Read(parent, successful); var builds = List(parent, null);
            // The successful build is added even if it is not among the two newest. Full gives the
            // same form that Read stores in Folder. For example, with five valid builds where the
            // successful one is newest, three are deleted.
            var keep = new HashSet<string>(builds.Take(2).Select(x => x.Folder), StringComparer.OrdinalIgnoreCase); keep.Add(Full(successful));
            int removed = 0, failed = 0;
            foreach (var build in builds.Where(x => !keep.Contains(x.Folder)))
                try { Delete(parent, build, successful); removed++; } catch (Exception) { failed++; }
            if (log != null && removed > 0) log("Cleanup removed " + removed + " older rescue build" + (removed == 1 ? "." : "s."));
            if (log != null && failed > 0) log("Cleanup could not remove " + failed + " build" + (failed == 1 ? ". Use Manage saved rescue builds to review it." : "s. Use Manage saved rescue builds to review them."));
        }
    }
}
