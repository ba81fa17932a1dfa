/*
 * Checks that a chosen recovery source and destination may be used together before a scan starts,
 * and keeps a small XML record of each scan. A source is either a raw image file, identified by
 * size and write time, or a physical disk listed through WMI and identified by device ID, serial
 * and size. Safety re-reads that identity when validating, refuses network, linked and RAM-drive
 * destinations, and maps paths to physical disk numbers on Windows and off it, so that outside
 * filesystem-check validation the source cannot share a disk with the destination, the application
 * or the running system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Forms = System.Windows.Forms;

namespace AlleZa
{
    /// <summary>
    /// Identity is the fingerprint compared again during validation, so a source that changed after
    /// it was picked is refused.
    /// </summary>
    public sealed class RecoverySource
    {
        public string Path { get; set; } public string Label { get; set; }
        public long Size { get; set; } public int DiskNumber { get; set; }
        public string Identity { get; set; } public bool IsImage { get; set; }
        public override string ToString() { return Label; }

        public static RecoverySource Image(string path)
        {
            // Normalizes first so the later checks and the stored Path all see the absolute path;
            // only a drive-letter path, or off Windows a rooted one, without linked components is
            // accepted.
            path = System.IO.Path.GetFullPath(path); Safety.RequireLocalPath(path);
            Safety.RejectReparsePoints(path);
            FileInfo f = new FileInfo(path);
            // Missing files and files under 512 bytes are refused before any label is built.
            if (!f.Exists || f.Length < 512) throw new IOException("Choose an existing raw disk image of at least 512 bytes.");
            // Identity is the length plus last-write ticks, e.g. a 1048576-byte file gives
            // "1048576:" followed by its tick count; rewriting the file changes the ticks, so
            // validation notices. DiskNumber -1 marks it as not a physical disk.
            return new RecoverySource { Path=path, Label=f.Name + "  |  " + Format.Bytes(f.Length), Size=f.Length, IsImage=true, DiskNumber=-1,
                Identity=f.Length + ":" + f.LastWriteTimeUtc.Ticks };
        }
    }

    public static class Format
    {
        /// <summary>
        /// Maps a zero-based physical disk number to a Linux-style device name in bijective base
        /// 26: 0 gives /dev/sda, 25 gives /dev/sdz, 26 gives /dev/sdaa and 127 gives /dev/sddx.
        /// </summary>
        public static string EngineDevice(int diskNumber)
        {
            if (diskNumber < 0 || diskNumber > 127) throw new IOException("The bundled engine supports physical disk numbers 0 through 127.");
            string suffix = ""; int value = diskNumber + 1;
            // The decrement before each digit makes 'a' stand for 1 rather than 0; for disk 26 the
            // value 27 becomes 26, 26 % 26 = 0 gives 'a' and leaves 1, and the next pass gives 'a'
            // again.
            while (value > 0) { value--; suffix = (char)('a' + (value % 26)) + suffix; value /= 26; }
            return "/dev/sd" + suffix;
        }
        /// <summary>
        /// Divides by 1024 until below 1024 or at TiB: 1536 gives "1.5 KiB", 500 gives "500 B", and
        /// anything larger than that range stays in TiB.
        /// </summary>
        public static string Bytes(long n)
        {
            string[] units = { "B", "KiB", "MiB", "GiB", "TiB" };
            double v = n; int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0") + " " + units[i];
        }
        /// <summary>
        /// Wraps a string as one command-line argument: backslashes before a quote are doubled and
        /// the quote escaped, other backslashes are kept as they are, and trailing backslashes are
        /// doubled so they cannot escape the closing quote.
        /// </summary>
        public static string Quote(string s)
        {
            StringBuilder b = new StringBuilder("\""); int slashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') b.Append('\\', slashes * 2 + 1).Append(c); else b.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Example: C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
            return b.Append('\\', slashes * 2).Append('"').ToString();
        }
    }

    public static class DiskInventory
    {
        /// <summary>
        /// Lists physical disks from WMI Win32_DiskDrive, skipping entries whose Size is absent or
        /// not positive, and orders them by disk index. Drive letters come from following each disk
        /// to its partitions and then to their logical disks; each WMI object is disposed once it
        /// has been read.
        /// </summary>
        public static List<RecoverySource> Read()
        {
            List<RecoverySource> found = new List<RecoverySource>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            using (ManagementObjectCollection disks = searcher.Get())
            {
                foreach (ManagementObject disk in disks)
                using (disk)
                {
                    long size = Convert.ToInt64(disk["Size"] ?? 0);
                    if (size <= 0) continue;
                    int index = Convert.ToInt32(disk["Index"]);
                    List<string> letters = new List<string>();
                    using (ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition"))
                    foreach (ManagementObject partition in partitions)
                    using (partition)
                    using (ManagementObjectCollection volumes = partition.GetRelated("Win32_LogicalDisk"))
                        foreach (ManagementObject volume in volumes)
                        using (volume) letters.Add(Convert.ToString(volume["DeviceID"]));
                    string model = Convert.ToString(disk["Model"]).Trim();
                    string serial = Convert.ToString(disk["SerialNumber"]).Trim();
                    // Combining PNP device ID, serial and size means a different drive showing up
                    // under the same index counts as a change during validation.
                    string id = Convert.ToString(disk["PNPDeviceID"]) + "|" + serial + "|" + size;
                    found.Add(new RecoverySource { Path=Convert.ToString(disk["DeviceID"]), DiskNumber=index, Size=size, Identity=id,
                        Label=(letters.Count == 0 ? "No drive letter" : string.Join(", ", letters)) + "  |  " + model + "  |  " + Format.Bytes(size) + "  |  Disk " + index });
                }
            }
            return found.OrderBy(x => x.DiskNumber).ToList();
        }
    }

    public static class Safety
    {
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern uint QueryDosDevice(string device, StringBuilder target, int length);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool GetVolumePathName(string path, StringBuilder volumePath, int length);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool GetVolumeNameForVolumeMountPoint(string path, StringBuilder volumeName, int length);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, uint inputSize,
            byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

        /// <summary>
        /// Pure decision behind IsPeRamPath: true only when the system is WinPE, the path's root
        /// equals the system root, and that root's DOS device target starts with \Device\Ramdisk.
        /// </summary>
        internal static bool IsVerifiedPeRamDisk(bool miniNt, string requestedRoot,
            string systemRoot, string device)
        { return miniNt && string.Equals(requestedRoot, systemRoot,
            StringComparison.OrdinalIgnoreCase) && (device ?? "").StartsWith(
            @"\Device\Ramdisk", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// True only on WinPE, when the path lies on the system drive and that drive is a RAM disk,
        /// whose contents do not survive a restart.
        /// </summary>
        public static bool IsPeRamPath(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) return false; // no WinPE off Windows
            string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            string sysRoot = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase)) return false;
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
            {
                if (k == null) return false; // ordinary Windows: C: is a PHYSICAL disk
                StringBuilder t = new StringBuilder(4096);
                // QueryDosDevice takes the drive without its trailing backslash, "X:" rather than
                // "X:\"; a failed lookup counts as not a RAM disk.
                if (QueryDosDevice(root.TrimEnd('\\'), t, t.Capacity) == 0) return false;
                return IsVerifiedPeRamDisk(true, root, sysRoot, t.ToString());
            }
        }

        public static bool IsAdministrator
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }
        public static void RequireLocalPath(string path)
        {
            // Accepts only paths that start with a drive letter and backslash, or with a slash off
            // Windows, so UNC and \\?\ device paths are refused; && binds tighter than ||, so a
            // blank path throws as well.
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:\\") && !(Environment.OSVersion.Platform == PlatformID.Unix && path.StartsWith("/")))
                throw new IOException("Choose a local drive folder. Network and device paths are not supported as destinations or image files.");
        }
        public static void RejectReparsePoints(string path)
        {
            string value = System.IO.Path.GetFullPath(path);
            // Walks from the full path up through each ancestor and throws at the first existing
            // one marked as a reparse point; parts that do not exist yet are skipped, and the walk
            // ends once no parent is left.
            while (!string.IsNullOrEmpty(value))
            {
                if ((System.IO.File.Exists(value) || Directory.Exists(value)) &&
                    (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Choose a direct path, without linked folders, cloud placeholders or mounted folders: " + value);
                string parent = System.IO.Path.GetDirectoryName(value.TrimEnd('\\'));
                if (parent == value) return;
                value = parent;
            }
        }
        /// <summary>
        /// Returns the mount point holding the path, such as C:\ for C:\data\scan, or off Windows
        /// the longest matching mountinfo mount point.
        /// </summary>
        public static string VolumeRoot(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) return Mount(path)[0];
            StringBuilder b = new StringBuilder(1024);
            if (!GetVolumePathName(path, b, b.Capacity)) throw new IOException("Cannot identify the drive for " + path);
            return b.ToString();
        }
        /// <summary>
        /// Off Windows: the mount point that holds the path, its device number ("major:minor") and
        /// its source device, from the longest matching line of /proc/self/mountinfo.
        /// </summary>
        static string[] Mount(string path)
        {
            string full = System.IO.Path.GetFullPath(path); string[] found = null;
            foreach (string line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                string[] f = line.Split(' ');
                // Mountinfo writes spaces and similar characters as a backslash and three octal
                // digits, so \040 is turned back into a space before comparing.
                string point = Regex.Replace(f[4], @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
                // Field 4 is the mount point, field 2 the major:minor number, and the source
                // device sits two fields after the lone "-" separator. A mount matches when it
                // equals the path or is a directory prefix of it; >= lets a later line of equal
                // length replace an earlier one.
                if ((full == point || full.StartsWith(point.TrimEnd('/') + "/")) && (found == null || point.Length >= found[0].Length))
                    found = new[] { point, f[2], f[Array.IndexOf(f, "-") + 2] };
            }
            if (found == null) throw new IOException("Cannot identify the drive for " + path);
            return found;
        }
        public static HashSet<int> PhysicalDisks(string existingPath)
        {
            // Returns the physical disk numbers under a path's volume; a WinPE RAM-drive path
            // yields an empty set, so it never matches a source disk.
            if (IsPeRamPath(existingPath)) return new HashSet<int>();
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Off Windows the disk is the block device that holds the mount, as
                // (major << 20) | minor; a partition counts as the disk it is part of.
                string[] mount = Mount(existingPath); string device = mount[1];
                // If a /sys/block disk has an entry named after the mount's source device, such as
                // sda1 under sda, the whole disk's dev number replaces the partition's. Example:
                // 8:0 encodes as 8 << 20 | 0 = 8388608.
                foreach (string disk in Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : new string[0])
                    if (Directory.Exists(System.IO.Path.Combine(disk, System.IO.Path.GetFileName(mount[2])))) device = File.ReadAllText(System.IO.Path.Combine(disk, "dev")).Trim();
                string[] number = device.Split(':');
                return new HashSet<int> { int.Parse(number[0]) << 20 | int.Parse(number[1]) };
            }
            string volume = VolumeRoot(existingPath);
            StringBuilder name = new StringBuilder(1024);
            if (!GetVolumeNameForVolumeMountPoint(volume, name, name.Capacity))
                throw new IOException("Cannot identify the physical destination drive.");
            // The volume GUID path without its trailing backslash opens the volume device itself;
            // access 0 asks only for query rights, and creation 3 is OPEN_EXISTING.
            using (SafeFileHandle h = CreateFile(name.ToString().TrimEnd('\\'), 0,
                (uint)FileShare.ReadWrite, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new IOException("Cannot check the physical drive. Try running Northwind Universal Toolkit as administrator.");
                byte[] output = new byte[65536]; uint returned;
                // 0x560000 is IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS: the reply is a 4-byte extent
                // count padded to offset 8, then one 24-byte extent each, whose first 4 bytes hold
                // the disk number. A volume spanning several disks yields several numbers.
                if (!DeviceIoControl(h, 0x560000, IntPtr.Zero, 0, output, (uint)output.Length, out returned, IntPtr.Zero))
                    throw new IOException("Windows could not verify the physical drive. Recovery is blocked to protect the source.");
                int count = BitConverter.ToInt32(output, 0);
                // Refuses counts outside 1 to 2000 and short replies; two extents need at least 8
                // + 24 * 2 = 56 bytes.
                if (count < 1 || count > 2000 || returned < 8 + 24L * count)
                    throw new IOException("Unsupported disk layout.");
                var disks = new HashSet<int>();
                for (int i = 0; i < count; i++) disks.Add(BitConverter.ToInt32(output, 8 + i * 24));
                return disks;
            }
        }
        public static void AssertSeparate(int sourceDisk, IEnumerable<int> destinationDisks)
        {
            if (destinationDisks.Contains(sourceDisk))
                throw new IOException("The recovery destination is on the source physical drive. Choose a different device, even if the drive letter is different.");
        }
        public static void Validate(RecoverySource source, string destination, string appDirectory)
        {
            ValidateDestination(source, destination, appDirectory, false);
        }

        /// <summary>
        /// Report validation skips the FAT refusal and lowers the free-space minimum from 512 MiB
        /// to 5 MiB.
        /// </summary>
        public static void ValidateReport(RecoverySource source, string destination,
            string appDirectory)
        {
            ValidateDestination(source, destination, appDirectory, true);
        }

        /// <summary>
        /// This and ValidateFilesystemCheckReport both pass reportOnly and filesystemCheckOnly, so
        /// they apply the report rules and skip the disk-separation checks.
        /// </summary>
        internal static void ValidateReadOnlyDiagnosticReport(RecoverySource source,
            string destination, string appDirectory)
        {
            ValidateDestination(source, destination, appDirectory, true, true);
        }

        internal static void ValidateFilesystemCheckReport(RecoverySource source,
            string destination, string appDirectory)
        {
            ValidateDestination(source, destination, appDirectory, true, true);
        }

        internal static void ValidateDestinationDisks(int sourceDisk,
            IEnumerable<int> destinationDisks, IEnumerable<int> appDisks,
            IEnumerable<int> windowsDisks, bool filesystemCheckOnly)
        {
            // Filesystem-check validation skips all three disk checks; otherwise the source may
            // not share a disk with the destination or the application folder, and may not be the
            // disk running Windows.
            if (filesystemCheckOnly) return;
            AssertSeparate(sourceDisk, destinationDisks);
            AssertSeparate(sourceDisk, appDisks);
            if (windowsDisks.Contains(sourceDisk))
                throw new IOException("The drive running Windows cannot be scanned in this version. Connect it to another PC or use a disk image.");
        }

        /// <summary>
        /// Checks run in a fixed order, from path shape and links through RAM drive, existence,
        /// readiness, file system and free space to source identity; the first failure throws and
        /// nothing after it runs.
        /// </summary>
        private static void ValidateDestination(RecoverySource source,
            string destination, string appDirectory, bool reportOnly,
            bool filesystemCheckOnly = false)
        {
            if (source == null) throw new IOException("Choose a source drive or raw disk image.");
            destination = Path.GetFullPath(destination); RequireLocalPath(destination);
            RejectReparsePoints(destination);
            if (IsPeRamPath(destination)) throw new IOException("Choose a persistent NTFS or exFAT destination. The rescue RAM drive is lost when the PC restarts.");
            if (!Directory.Exists(destination)) throw new IOException("Choose an existing destination folder.");
            // DriveInfo is built from the volume root rather than the folder, so a folder on a
            // mounted volume reports that volume's format and free space.
            DriveInfo drive = new DriveInfo(VolumeRoot(destination));
            if (!drive.IsReady) throw new IOException("The destination drive is not ready.");
            if (!reportOnly &&
                (drive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase) ||
                 drive.DriveFormat.Equals("FAT", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Use an NTFS or exFAT destination so large recovered videos can be saved.");
            // Thresholds: 5 MiB (5242880 bytes) for reports, 512 MiB (536870912 bytes) for
            // recovery.
            if (drive.AvailableFreeSpace < (reportOnly ? 5L : 512L) * 1024 * 1024)
                throw new IOException(reportOnly ? "The logs drive needs at least 5 MiB free to begin." : "The destination needs at least 512 MiB free to begin.");
            if (source.IsImage)
            {
                // Image reapplies the path checks and recomputes size and write time; any
                // difference from the stored Identity means the file changed after it was chosen.
                RecoverySource current = RecoverySource.Image(source.Path);
                if (current.Identity != source.Identity) throw new IOException("The disk image changed. Select it again.");
            }
            else
            {
                // Administrator access is required only for a physical source.
                // It must never disable destination or image safety checks.
                if (!IsAdministrator) throw new IOException("Scanning a physical drive requires administrator access. Use Restart as administrator, then choose the drive again.");
                List<RecoverySource> devices = DiskInventory.Read();
                // The disk is looked up again by number; a missing entry, a different identity or
                // a different device path means it was swapped or disconnected.
                RecoverySource current = devices.FirstOrDefault(d => d.DiskNumber == source.DiskNumber);
                if (current == null || current.Identity != source.Identity || current.Path != source.Path)
                    throw new IOException("The selected device changed or disconnected. Refresh and select it again.");
                // All three PhysicalDisks calls run before ValidateDestinationDisks, so a folder
                // whose disk cannot be resolved throws even when the disk checks themselves would
                // be skipped.
                ValidateDestinationDisks(source.DiskNumber, PhysicalDisks(destination),
                    PhysicalDisks(appDirectory), PhysicalDisks(Environment.SystemDirectory),
                    filesystemCheckOnly);
                // 0x80000000 is GENERIC_READ and 3 is OPEN_EXISTING; the handle only proves the
                // source can be opened for reading and is closed at once.
                using (SafeFileHandle h = CreateFile(source.Path, 0x80000000, (uint)FileShare.ReadWrite,
                    IntPtr.Zero, 3, 0, IntPtr.Zero))
                    if (h.IsInvalid) throw new IOException("Windows cannot open the source for reading. Check the connection and administrator access.");
            }
        }
    }

    /// <summary>
    /// Scan record kept as session.xml in Folder; Folder is not serialized, Load sets it from the
    /// file's location, and Save needs it set to build the path.
    /// </summary>
    public sealed class RecoverySession
    {
        public string Version { get; set; } public string SourceLabel { get; set; }
        public string SourcePath { get; set; } public string SourceIdentity { get; set; }
        public bool SourceIsImage { get; set; } public int SourceDiskNumber { get; set; }
        public string StartedUtc { get; set; } public string FinishedUtc { get; set; }
        public string Profile { get; set; } public string ScanMethod { get; set; }
        public string Status { get; set; }
        public string Message { get; set; } public int ExitCode { get; set; }
        [XmlIgnore] public string Folder { get; set; }
        public void Save()
        {
            string path = System.IO.Path.Combine(Folder, "session.xml");
            string temporary = path + ".tmp";
            using (var stream = new StreamWriter(temporary, false, Encoding.UTF8))
                new XmlSerializer(typeof(RecoverySession)).Serialize(stream, this);
            // Writing session.xml.tmp first and then replacing or moving it swaps an existing
            // session.xml for a complete file instead of rewriting it in place; File.Replace is
            // used only when the target exists because it needs one.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        public static RecoverySession Load(string path)
        {
            Safety.RequireLocalPath(System.IO.Path.GetFullPath(path));
            Safety.RejectReparsePoints(path);
            // Files over 64 KiB are refused before parsing; DTDs are prohibited and no resolver is
            // set, so the XML cannot pull in external entities.
            if (new FileInfo(path).Length > 64 * 1024)
                throw new IOException("This is not a supported scan session file.");
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                RecoverySession session = (RecoverySession)new XmlSerializer(typeof(RecoverySession)).Deserialize(reader);
                // Only versions "1" and "2" pass; a file without a Version element leaves it null
                // and is refused too.
                if (session.Version != "1" && session.Version != "2") throw new IOException("Unsupported session version.");
                session.Folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                // A Running status on load means no finish was ever recorded, so it is shown as
                // Interrupted; this change is not written back to the file.
                if (session.Status == "Running") { session.Status = "Interrupted"; session.Message = "This session ended without a completion record. Some files may be incomplete."; }
                return session;
            }
        }
    }
}
