/*
 * Copies the recovered files a user ticked from a finished scan's cache folder into a new save
 * folder under a chosen destination, then writes save-report.txt there. Before writing anything,
 * Save removes duplicate selections, runs ValidateDestination, and checks every cache copy and the
 * free space. SafeOriginalPath vets each file's recovered relative path, which becomes the target
 * path when present. Each file goes to a .partial temporary and is moved onto its target only
 * after a full, flushed copy. Per-file failures are collected and the loop goes on, but
 * cancellation ends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlleZa
{
    public static class SelectionExporter
    {
        /// <summary>
        /// Returns null for null or empty input, so callers fall back to the scan-relative name;
        /// otherwise it returns the path unchanged or throws. For example, NTFS-volume-0\Docs\a.txt
        /// passes, while NTFS-volume-0\..\a.txt, Docs\a.txt and NTFS-volume-0\com1.txt throw.
        /// </summary>
        public static string SafeOriginalPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (Path.IsPathRooted(path)) throw new IOException("A recovered folder path must be relative.");
            string[] parts = path.Split('\\');
            if (parts.Length < 2 || !Regex.IsMatch(parts[0],
                "^(FAT12|FAT16|FAT32|NTFS|exFAT|EXT2|EXT3|EXT4)-volume-\\d+$"))
            {
                throw new IOException("A recovered path is missing its source-volume folder.");
            }
            if (parts.Any(p => string.IsNullOrWhiteSpace(p)
                || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ")
                || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)))
            {
                throw new IOException("A recovered folder path contains an unsafe name.");
            }
            return path;
        }

        /// <summary>
        /// Throws unless the destination is an existing local folder that is neither the RAM drive
        /// nor inside the scan cache, on a ready drive not formatted FAT or FAT32.
        /// </summary>
        public static void ValidateDestination(RecoverySession session, string destination)
        {
            Safety.RequireLocalPath(destination);
            Safety.RejectReparsePoints(destination);
            if (Safety.IsPeRamPath(destination))
            {
                throw new IOException("Save recovered files to a persistent NTFS or exFAT device, "
                    + "not the rescue RAM drive.");
            }
            if (!Directory.Exists(destination)) throw new IOException("Choose an existing folder for the selected files.");

            string full = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            string scan = Path.GetFullPath(session.Folder).TrimEnd(Path.DirectorySeparatorChar);
            // Both paths are full, with trailing separators trimmed and case ignored. The
            // separator appended before the prefix test keeps C:\Scan2 from counting as inside
            // C:\Scan.
            if (full.Equals(scan, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(scan + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Choose a save folder outside the scan cache. "
                    + "You can use another folder on the same safe drive.");
            }

            DriveInfo output = new DriveInfo(Safety.VolumeRoot(destination));
            if (!output.IsReady) throw new IOException("The save drive is not ready.");
            if (output.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase)
                || output.DriveFormat.Equals("FAT", StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Choose an NTFS or exFAT save drive so large files can be copied.");
            }

            // For a physical-drive source, its disk number and the disk number of each inventoried
            // disk with the same identity are each checked by Safety.AssertSeparate against the
            // destination's disks.
            Match physical = Regex.Match(session.SourcePath ?? "", "^\\\\\\\\\\.\\\\PHYSICALDRIVE(\\d+)$",
                RegexOptions.IgnoreCase);
            if (physical.Success)
            {
                HashSet<int> targets = Safety.PhysicalDisks(destination);
                Safety.AssertSeparate(int.Parse(physical.Groups[1].Value), targets);
                if (!string.IsNullOrEmpty(session.SourceIdentity))
                {
                    foreach (RecoverySource source in DiskInventory.Read().Where(x => x.Identity == session.SourceIdentity))
                    {
                        Safety.AssertSeparate(source.DiskNumber, targets);
                    }
                }
            }
            else if (session.Version == "2" && !session.SourceIsImage)
            {
                // A version "2" device session without a physical-drive path cannot be checked
                // this way, so saving is refused. Image sources and other versions pass.
                throw new IOException("This scan is missing its original device identity. Saving is blocked to protect the source.");
            }
        }

        public static ExportResult Save(RecoverySession session, IEnumerable<RecoveredFile> selection,
            string destination, IProgress<ExportProgress> progress, CancellationToken token)
        {
            if (session == null || session.Status == "Running") throw new IOException(
                "Finish or stop the scan before saving selected files.");
            // Files are keyed by full cache path, ignoring case, and the first of each group is
            // kept, so ticking the same copy twice saves it once.
            List<RecoveredFile> files = selection.GroupBy(f => Path.GetFullPath(f.Path), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            if (files.Count == 0) throw new IOException("Tick at least one file to save.");
            ValidateDestination(session, destination);
            Safety.RejectReparsePoints(session.Folder);
            long requiredBytes = 0;
            // This pre-check pass stops the whole save before any folder is created if one entry
            // lies outside the scan folder, has an unsafe recovered path, or no longer has its
            // recorded length. The checked addition throws on overflow instead of wrapping.
            foreach (RecoveredFile file in files)
            {
                SelectionStore.RelativeFile(session.Folder, file.Path);
                Safety.RejectReparsePoints(file.Path);
                SafeOriginalPath(file.OriginalPath);
                FileInfo source = new FileInfo(file.Path);
                if (!source.Exists || source.Length != file.Length)
                {
                    throw new IOException("A selected scan copy changed or is missing. Reopen the scan before saving: " + file.Name);
                }
                requiredBytes = checked(requiredBytes + source.Length);
            }
            DriveInfo saveDrive = new DriveInfo(Safety.VolumeRoot(destination));
            // The reserve is 67,108,864 bytes on top of the total, so 1 GiB of files needs at
            // least 1,140,850,688 free bytes.
            if (saveDrive.AvailableFreeSpace < requiredBytes + 64L * 1024L * 1024L)
            {
                throw new IOException("Not enough free space for the selected files plus a 64 MiB reserve.");
            }
            token.ThrowIfCancellationRequested();

            string root = Path.GetFullPath(destination);
            // Each save gets a fresh folder named from local time plus 8 hex characters of a new
            // GUID, so two saves in the same second do not share a folder.
            string folder = Path.Combine(root, "Saved-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-"
                + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            ExportResult result = new ExportResult { Folder = folder };
            byte[] buffer = new byte[1024 * 1024];
            // Sum of the recorded lengths of files already handled, whether saved or failed. It is
            // the base for byte progress.
            long completedBytes = 0;
            foreach (RecoveredFile file in files)
            {
                string partial = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    // The reparse checks repeat here, just before use, as well as in the pre-check
                    // pass.
                    Safety.RejectReparsePoints(folder);
                    Safety.RejectReparsePoints(file.Path);
                    string relative = SelectionStore.RelativeFile(session.Folder, file.Path);
                    string target = Path.Combine(folder, SafeOriginalPath(file.OriginalPath) ?? relative);
                    // A target over 235 characters first falls back to the usually shorter
                    // scan-relative path.
                    if (target.Length > 235) target = Path.Combine(folder, relative); // very deep source path
                    if (target.Length > 235)
                    {
                        string parent = Path.GetDirectoryName(target);
                        string fileName = Path.GetFileNameWithoutExtension(target);
                        string extension = Path.GetExtension(target);
                        // If it is still too long, the name without its extension is cut to fit
                        // 230 characters. For example, a 200-character parent and .jpg leave 230 -
                        // 200 - 4 - 1 = 25 name characters, for a 230-character target.
                        int allowed = 230 - parent.Length - extension.Length - 1;
                        if (allowed < 1) throw new IOException("Choose a shorter save folder path.");
                        target = Path.Combine(parent, fileName.Substring(0,
                            Math.Min(fileName.Length, allowed)) + extension);
                    }
                    string baseName = Path.Combine(Path.GetDirectoryName(target),
                        Path.GetFileNameWithoutExtension(target));
                    string extensionText = Path.GetExtension(target);
                    // Because index is incremented before use, the first clash gives "a (2).jpg",
                    // then "a (3).jpg", until a free name is found.
                    int index = 1;
                    while (File.Exists(target) || Directory.Exists(target))
                    {
                        target = baseName + " (" + (++index) + ")" + extensionText;
                    }
                    // The parent is checked both before and after CreateDirectory, which may
                    // create several folders taken from the recovered path.
                    Safety.RejectReparsePoints(Path.GetDirectoryName(target));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Safety.RejectReparsePoints(Path.GetDirectoryName(target));
                    // The temporary sits directly in the save folder with a unique name, so a
                    // target only appears once its copy is complete.
                    partial = Path.Combine(folder, ".save-" + Guid.NewGuid().ToString("N") + ".partial");
                    long copied = 0;
                    using (FileStream input = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The length is checked again on the opened stream, in case the file
                        // changed after the pre-check pass.
                        if (input.Length != file.Length) throw new IOException("Scan copy changed: " + file.Name);
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            copied += read;
                            // Within a file, byte progress is completedBytes plus this file's
                            // copied bytes. Completed counts only the files finished so far.
                            if (progress != null) progress.Report(new ExportProgress
                            {
                                Completed = result.Copied, Total = files.Count,
                                BytesCopied = completedBytes + copied, TotalBytes = requiredBytes,
                                FileName = file.Name
                            });
                        }
                        if (copied != file.Length) throw new IOException("The scan copy could not be read completely: " + file.Name);
                        // Flush(true) also pushes the operating system's buffers to the device
                        // before the move.
                        output.Flush(true);
                    }
                    token.ThrowIfCancellationRequested();
                    File.Move(partial, target);
                    // Clearing partial after the move tells the finally block there is nothing to
                    // delete.
                    partial = null;
                    result.Copied++;
                    result.Bytes += copied;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation sets the flag and leaves the loop, but the finally block still
                    // removes this file's temporary and the report is still written.
                    result.Cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded with the file's name, and the loop moves on to
                    // the next file.
                    result.Errors.Add(file.Name + ": " + ex.Message);
                }
                finally
                {
                    // partial is non-null only for a temporary that was named but never moved, so
                    // finished files are never touched. A failed delete becomes an error entry
                    // rather than an exception.
                    if (partial != null && File.Exists(partial))
                    {
                        try { Safety.RejectReparsePoints(partial); File.Delete(partial); }
                        catch { result.Errors.Add("Could not remove an incomplete copy: " + partial); }
                    }
                }
                // Added whether the file saved or failed, so byte progress reaches TotalBytes at
                // the end of a run that was not cancelled.
                completedBytes += file.Length;
                if (progress != null) progress.Report(new ExportProgress
                {
                    Completed = result.Copied, Total = files.Count, BytesCopied = completedBytes,
                    TotalBytes = requiredBytes, FileName = file.Name
                });
            }
            // The report lists every selected file's ContentStatus and HealthTip, including files
            // that were not saved.
            string report = "Contoso Universal Toolkit — selected-file save\r\n"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nSelected: " + files.Count
                + "\r\nSaved: " + result.Copied + "\r\nBytes saved: " + result.Bytes
                + "\r\nCancelled: " + result.Cancelled + "\r\n\r\n" + string.Join("\r\n", result.Errors);
            report += "\r\n\r\nFILE HEALTH AT SAVE TIME (not a complete integrity certificate)\r\n" +
                string.Join("\r\n", files.Select(f => f.Name + " | " + f.ContentStatus + " | " + f.HealthTip));
            // A report that cannot be written becomes one more error instead of failing a save
            // whose files are already in place.
            try { File.WriteAllText(Path.Combine(folder, "save-report.txt"), report); }
            catch (Exception ex) { result.Errors.Add("Could not write the save report: " + ex.Message); }
            return result;
        }
    }
    /// <summary>What one save did: its folder, the files and bytes copied, and every failure.</summary>
    public sealed class ExportResult
    {
        public string Folder;
        /// <summary>
        /// Counts files moved onto their targets, and Bytes sums the bytes copied for those files
        /// only.
        /// </summary>
        public int Copied;
        public long Bytes;
        public bool Cancelled;
        public List<string> Errors = new List<string>();
    }

    /// <summary>
    /// Save sends one of these after each buffer written and one after each file, whether that file
    /// succeeded or failed.
    /// </summary>
    public sealed class ExportProgress
    {
        public int Completed, Total;
        public long BytesCopied, TotalBytes;
        public string FileName;
    }
}
