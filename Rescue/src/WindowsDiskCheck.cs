using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace AlleZa
{
    /// <summary>
    /// A mounted volume of a physical drive, as Windows lists it; the text is what the user picks.
    /// </summary>
    public sealed class DiskVolume
    {
        public string Root, Label, FileSystem; public long Size;
        public override string ToString() { return Root + "  " + Label + "  (" + FileSystem + ", " + Format.Bytes(Size) + ")"; }
    }

    public sealed class DiskCheckResult { public string Folder, Summary; public int ExitCode; }

    /// <summary>
    /// Windows' own filesystem check (chkdsk) on one volume of the chosen drive: check only, repair
    /// (/f) or repair and bad clusters (/r). Its output is streamed to the caller and kept in
    /// filesystem-check.txt in a new Check-... folder under the logs folder.
    /// </summary>
    public static class WindowsDiskCheck
    {
        public static string ModeName(DiskCheckMode mode)
        {
            return mode == DiskCheckMode.FixFilesystem ? "Repair filesystem errors" : mode == DiskCheckMode.RecoverBadClusters ? "Repair and check bad clusters" : "Check filesystem (no repairs)";
        }

        /// <summary>
        /// The volumes with a filesystem chkdsk can check (NTFS, FAT, FAT32, exFAT) on the drive
        /// with the source's disk number, by drive letter.
        /// </summary>
        public static List<DiskVolume> Volumes(RecoverySource source)
        {
            var found = new List<DiskVolume>();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            using (var disks = searcher.Get())
                foreach (ManagementObject disk in disks)
                using (disk)
                {
                    if (Convert.ToInt32(disk["Index"]) != source.DiskNumber) continue;
                    using (var partitions = disk.GetRelated("Win32_DiskPartition"))
                    foreach (ManagementObject partition in partitions)
                    using (partition)
                    using (var volumes = partition.GetRelated("Win32_LogicalDisk"))
                        foreach (ManagementObject volume in volumes)
                        using (volume)
                        {
                            string system = Convert.ToString(volume["FileSystem"]);
                            if (new[] { "NTFS", "FAT", "FAT32", "exFAT" }.Contains(system, StringComparer.OrdinalIgnoreCase))
                                found.Add(new DiskVolume { Root = Convert.ToString(volume["DeviceID"]), Label = Convert.ToString(volume["VolumeName"]), FileSystem = system, Size = Convert.ToInt64(volume["Size"] ?? 0) });
                        }
                }
            return found.OrderBy(v => v.Root).ToList();
        }

        /// <summary>
        /// A repair needs repairAcknowledged (the user confirmed it). chkdsk's questions about a
        /// forced dismount or a check at restart are answered No. Only a check can be stopped
        /// through the token; a repair is left to finish.
        /// </summary>
        public static DiskCheckResult Run(RecoverySource source, DiskVolume volume, DiskCheckMode mode, bool repairAcknowledged, string logsFolder, string appDirectory, CancellationToken token, Action<string> output)
        {
            if (source == null || source.IsImage || volume == null) throw new IOException("Windows filesystem checks work on a mounted volume of a physical drive, not on image files.");
            if (mode != DiskCheckMode.CheckOnly && !repairAcknowledged) throw new IOException("Confirm that important files are recovered or backed up before a repair.");
            Directory.CreateDirectory(logsFolder);
            Safety.ValidateFilesystemCheckReport(source, logsFolder, appDirectory);
            // Drive letters move when drives are plugged in again, so the letter must still be on
            // this drive.
            if (!Volumes(source).Any(v => string.Equals(v.Root, volume.Root, StringComparison.OrdinalIgnoreCase))) throw new IOException("The selected volume is no longer on this drive. Refresh and choose it again.");
            var result = new DiskCheckResult { Folder = Path.Combine(Path.GetFullPath(logsFolder), "Check-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)) };
            Directory.CreateDirectory(result.Folder);
            string arguments = volume.Root + (mode == DiskCheckMode.FixFilesystem ? " /f" : mode == DiskCheckMode.RecoverBadClusters ? " /r" : "");
            var log = new StringBuilder();
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "chkdsk.exe"), arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Environment.SystemDirectory };
            using (var process = Process.Start(start))
            using (mode == DiskCheckMode.CheckOnly ? token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }) : default(CancellationTokenRegistration))
            {
                process.StandardInput.WriteLine("N"); process.StandardInput.WriteLine("N"); process.StandardInput.Close();
                var buffer = new char[4096]; int read;
                while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0) { string text = new string(buffer, 0, read); log.Append(text); output(text); }
                string errors = process.StandardError.ReadToEnd(); log.Append(errors); if (errors.Length > 0) output(errors);
                process.WaitForExit(); result.ExitCode = process.ExitCode;
            }
            // chkdsk's exit codes.
            result.Summary = result.ExitCode == 0 ? "No filesystem errors were found." : result.ExitCode == 1 ? "Errors were found and fixed." : result.ExitCode == 2 ? "Disk cleanup was done, or was not done because no repair was asked for." : result.ExitCode == 3 ? "The volume could not be checked or fixed, or errors were found and no repair was asked for." : "chkdsk ended with exit code " + result.ExitCode + ".";
            File.WriteAllText(Path.Combine(result.Folder, "filesystem-check.txt"), "MB Disk Tools filesystem check\r\nVolume: " + volume + "\r\nMode: " + ModeName(mode) + "\r\nCommand: chkdsk " + arguments + "\r\nExit code: " + result.ExitCode + "\r\nSummary: " + result.Summary + "\r\n\r\n" + log, new UTF8Encoding(false));
            if (mode == DiskCheckMode.CheckOnly) token.ThrowIfCancellationRequested();
            return result;
        }
    }
}
