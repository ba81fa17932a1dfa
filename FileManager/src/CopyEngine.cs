/*
 * Copies chosen files and folders into an existing destination folder and reports counts and
 * per-item problems in a CopyResult. Run first makes the inputs full paths and removes duplicates.
 * It then drops any input that lies inside another chosen folder, and rejects drive roots and
 * destinations inside a source before anything is written. It walks the tree with a stack of
 * source/target pairs, creating folders and handing each file to CopyOne, which streams it into a
 * uniquely named partial file beside the target and then moves it into place. Cancellation stops
 * the whole job, while I/O, access, Win32 and security errors on one item are counted and noted,
 * and the walk continues.
 */
namespace DalleZa
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Threading;

    /// <summary>Counters and the first file problems from a whole copy job.</summary>
    public sealed class CopyResult
    {
        /// <summary>
        /// Incremented only after CopyOne returns, so skipped and failed items are not included.
        /// </summary>
        public int Files;
        public int Folders;
        /// <summary>
        /// Incremented only when the conflict callback returns Skip for an existing target file.
        /// </summary>
        public int Skipped;
        public int Failed;
        /// <summary>
        /// Sum of the sizes of files that reached their final name; a copy that fails or is
        /// cancelled adds nothing.
        /// </summary>
        public long Bytes;
        public bool Cancelled;
        public readonly List<string> Details = new List<string>();

        public void Note(string text)
        {
            // Caps the list at 500 entries; later notes are dropped while the counters keep
            // counting.
            if (this.Details.Count < 500) this.Details.Add(text);
        }

        public override string ToString()
        {
            // Cancelled takes precedence over errors, so a stopped job with failures still reads
            // Copy stopped; Bytes is not shown.
            return (this.Cancelled ? "Copy stopped" :
                    this.Failed > 0 ? "Copy finished with errors" : "Copy complete") +
                ": " + this.Files + " files, " + this.Folders + " folders, " +
                this.Skipped + " skipped, " + this.Failed + " errors.";
        }
    }

    /// <summary>Progress for the current file and the whole job.</summary>
    public sealed class CopyProgress
    {
        public string Path;
        /// <summary>
        /// Bytes written so far for Path, against FileLength, which is measured once when the
        /// source is opened.
        /// </summary>
        public long FileBytes;
        public long FileLength;
        /// <summary>
        /// Files completed before the current one, read from CopyResult.Files at the time of the
        /// report.
        /// </summary>
        public int Copied;
    }

    /// <summary>Streams ordinary local files and folders to a destination directory.</summary>
    public static class FileCopy
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existing, string target, int flags);

        /// <summary>
        /// Adds the \\?\ long-path prefix: prefixed paths pass through, local paths get the prefix,
        /// and \\server\share\a becomes \\?\UNC\server\share\a.
        /// </summary>
        private static string Native(string path)
        {
            if (path.StartsWith("\\\\?\\", StringComparison.Ordinal)) return path;
            if (!path.StartsWith("\\\\", StringComparison.Ordinal)) return "\\\\?\\" + path;
            return "\\\\?\\UNC\\" + path.Substring(2);
        }

        /// <summary>
        /// Yields a full path ending in exactly one separator, so C:\Data and C:\Data\ compare
        /// equal and prefix tests match whole folder names only.
        /// </summary>
        public static string Normal(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
        }

        /// <summary>True for the same path or a child path at any depth.</summary>
        public static bool Inside(string child, string parent)
        {
            // Thanks to the trailing separator from Normal, C:\Data2 does not count as inside
            // C:\Data; case is ignored.
            return Normal(child).StartsWith(Normal(parent),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reject a symbolic link or junction anywhere in the named path.</summary>
        public static void NoLinks(string path)
        {
            // Checks the path and each ancestor up to the root, where GetDirectoryName returns
            // null and the loop ends.
            for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p);
                p = Path.GetDirectoryName(p))
            {
                // Parts of the path that do not exist yet, such as a target about to be created,
                // are passed over rather than treated as errors.
                try
                {
                    if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Links and junctions are not followed: " + p);
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }

        /// <summary>
        /// Copy all inputs into destination. An existing destination file is replaced
        /// only when the conflict callback does not choose to skip or cancel; links and
        /// junctions are counted as failures, and cancellation is checked before each
        /// directory entry and before each 1 MiB read.
        /// </summary>
        public static CopyResult Run(IEnumerable<string> inputs, string destination,
            CancellationToken token, Func<string, ConflictChoice> conflict,
            Action<CopyProgress> progress)
        {
            destination = Path.GetFullPath(destination);
            NoLinks(destination);
            if (!Directory.Exists(destination))
                throw new IOException("Open an existing destination folder first.");

            // Paths that differ only in case collapse to one entry.
            var sources = inputs.Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Drops any source inside another chosen folder, since that folder's walk copies it
            // anyway; choosing C:\A and C:\A\b leaves only C:\A.
            sources = sources.Where(s => !sources.Any(p => p != s &&
                Directory.Exists(p) && Inside(s, p))).ToList();
            // This loop finishes before anything is created, so one bad input stops the job with
            // nothing written.
            foreach (string source in sources)
            {
                // Trimming lets C:\A\ still yield A, while a drive root such as C:\ yields an
                // empty name.
                string name = Path.GetFileName(source.TrimEnd('\\'));
                if (string.IsNullOrEmpty(name))
                    throw new IOException("Select files or folders inside a drive, rather than the whole drive.");
                string target = Path.Combine(destination, name);
                // Rejects copying an item onto itself and copying a folder into its own subtree,
                // where the walk would keep finding the folders it had just created.
                if (Normal(source).Equals(Normal(target), StringComparison.OrdinalIgnoreCase) ||
                    Directory.Exists(source) && Inside(destination, source))
                    throw new IOException("The destination is the source folder, or is inside it. Choose another folder.");
            }

            var result = new CopyResult();
            // Depth-first work list; among siblings, the entry pushed last is processed first.
            var pending = new Stack<KeyValuePair<string, string>>();
            foreach (string source in sources)
                pending.Push(new KeyValuePair<string, string>(source,
                    Path.Combine(destination,
                        Path.GetFileName(source.TrimEnd('\\')))));
            try
            {
                while (pending.Count > 0)
                {
                    // Cancellation here unwinds to the outer catch, so the result is marked
                    // Cancelled and the pending item is not counted as failed.
                    token.ThrowIfCancellationRequested();
                    var item = pending.Pop();
                    string source = item.Key, target = item.Value;
                    try
                    {
                        // Rechecked for each item because links can sit anywhere below the chosen
                        // folders; the IOException from NoLinks is recorded as a failure of this
                        // item alone.
                        NoLinks(source);

                        NoLinks(target);
                        FileAttributes attr = File.GetAttributes(source);
                        if ((attr & FileAttributes.Directory) != 0)
                        {
                            if (File.Exists(target))
                                throw new IOException("A file already uses this folder name: " + target);
                            // Creating a folder that already exists does nothing, so its contents
                            // are merged, and Folders counts it either way.
                            Directory.CreateDirectory(target);
                            result.Folders++;
                            foreach (string child in Directory.EnumerateFileSystemEntries(source))
                            {
                                token.ThrowIfCancellationRequested();
                                pending.Push(new KeyValuePair<string, string>(child,
                                    Path.Combine(target, Path.GetFileName(child))));
                            }
                            // Folders end here; their children are handled by later iterations.
                            continue;
                        }
                        if (Directory.Exists(target))
                            throw new IOException("A folder already uses this file name: " + target);

                        bool replace = File.Exists(target);
                        if (replace)
                        {
                            // Called only for an existing target file; Cancel from the callback
                            // goes through the same path as token cancellation.
                            ConflictChoice choice = conflict(target);
                            if (choice == ConflictChoice.Cancel)
                                throw new OperationCanceledException();
                            if (choice == ConflictChoice.Skip)
                            {
                                result.Skipped++;
                                result.Note("Skipped existing file: " + target);
                                continue;
                            }
                        }

                        CopyOne(source, target, replace, token, progress, result);
                        result.Files++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception error)
                    {
                        // Only these error kinds count as per-item failures; any other exception
                        // leaves Run without returning a result.
                        if (!(error is IOException || error is UnauthorizedAccessException ||
                              error is System.ComponentModel.Win32Exception ||
                              error is System.Security.SecurityException)) throw;
                        result.Failed++;
                        result.Note(source + " -> " + target + ": " + error.Message);
                    }
                }
            }
            catch (OperationCanceledException) { result.Cancelled = true; }
            return result;
        }

        private static void CopyOne(string source, string target, bool replace,
            CancellationToken token, Action<CopyProgress> progress, CopyResult result)
        {
            const int chunk = 1024 * 1024;
            // The partial file sits in the target's folder, so the final move is a rename on the
            // same volume, and the random name keeps it from clashing with other files.
            string partial = Path.Combine(Path.GetDirectoryName(target),
                ".mbcopy-" + Guid.NewGuid().ToString("N") + ".partial");
            bool removePartial = false;
            long copied = 0;
            try
            {
                // FileShare.Read lets others read the source during the copy but not write to it.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                    FileShare.Read, chunk, FileOptions.SequentialScan))
                using (var output = new FileStream(partial, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, chunk, FileOptions.SequentialScan))
                {
                    // Set only once both streams are open, so a failed CreateNew never deletes a
                    // file this call did not create.
                    removePartial = true;
                    long length = input.Length;
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    long nextReport = 0;
                    var data = new byte[chunk];
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        int read = input.Read(data, 0, data.Length);
                        if (read == 0) break;
                        output.Write(data, 0, read);
                        copied += read;
                        // Reports at most about every 150 ms; the first chunk always reports
                        // because nextReport starts at 0.
                        if (progress != null && timer.ElapsedMilliseconds >= nextReport)
                        {
                            progress(new CopyProgress { Path = source, FileBytes = copied,
                                FileLength = length, Copied = result.Files });
                            nextReport = timer.ElapsedMilliseconds + 150;
                        }
                    }
                    // Catches a source that grew or shrank between opening and the end of reading.
                    if (copied != length)
                        throw new IOException("The source length changed while copying.");
                    // Flushing with true asks the OS to write its buffers to disk before the move.
                    output.Flush(true);
                }
                // Checked again after the streams close, so a cancel that arrives during the flush
                // deletes the partial file instead of moving it into place.
                token.ThrowIfCancellationRequested();
                NoLinks(target);

                // The source's last write time is set on the partial file before the move, so the
                // target carries it.
                File.SetLastWriteTimeUtc(partial, File.GetLastWriteTimeUtc(source));
                const int WriteThrough = 0x8, ReplaceExisting = 0x1;
                // Both paths get the \\?\ prefix so the native move accepts paths longer than
                // MAX_PATH. ReplaceExisting is passed only when the user chose to overwrite;
                // otherwise an existing target makes the move fail rather than be replaced.
                // Off Windows the portable calls do the same move: Replace renames over the file
                // the user chose to overwrite, and Move fails when the target exists.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    if (replace) File.Replace(partial, target, null); else File.Move(partial, target);
                }
                else if (!MoveFileEx(Native(partial), Native(target),
                    WriteThrough | (replace ? ReplaceExisting : 0)))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Cleared only after the move succeeds; any earlier throw leaves it true, and the
                // finally block deletes the partial file.
                removePartial = false;
                result.Bytes += copied;
            }
            finally
            {
                // Cleanup errors are swallowed so they do not replace the exception that caused
                // the cleanup.
                if (removePartial) try { File.Delete(partial); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
