/*
 * Describes what can be recovered from, either a physical disk found through WMI or a raw image
 * file, and checks a scan's source and destination before it starts. DiskInventory and
 * RecoverySource.Image record an identity string for each source. Safety.Validate or
 * ValidateReport later rebuilds that identity and refuses the scan if it differs. They also
 * require the destination to be a local, persistent folder with no reparse points, and a physical
 * source to sit on a different disk from the destination, the program folder and Windows. Format
 * builds engine device names and quoted command-line arguments, and RecoverySession keeps scan
 * status as XML beside the output.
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
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;

namespace AlleZa {
  /// <summary>
  /// One selectable source. Identity is the fingerprint compared again at validation time, and
  /// DiskNumber is -1 for images.
  /// </summary>
  public sealed class RecoverySource {
    public string Path { get; set; }
    public string Label { get; set; }
    public long Size { get; set; }
    public int DiskNumber { get; set; }
    public string Identity { get; set; }
    public bool IsImage { get; set; }
    public override string ToString() { return Label; }
    public static RecoverySource Image(string path) {
      // The path is made absolute before the drive-letter and reparse checks, so a relative path
      // is judged by where it actually resolves.
      path = System.IO.Path.GetFullPath(path); Safety.RequireLocalPath(path); Safety.RejectReparsePoints(path);
      var file = new FileInfo(path);
      if (!file.Exists || file.Length < 512) throw new IOException("Choose an existing raw disk image of at least 512 bytes.");
      // A 1,048,576-byte file gets an Identity of the form "1048576:<ticks>", so rewriting the
      // file changes the identity even when its size stays the same.
      return new RecoverySource { Path = path, Label = file.Name + "  |  " + Format.Bytes(file.Length), Size = file.Length, IsImage = true, DiskNumber = -1,
                                  Identity = file.Length + ":" + file.LastWriteTimeUtc.Ticks };
    }
  }

  public static class Format {
    /// <summary>
    /// Maps a zero-based disk number to a bijective base-26 suffix: 0 gives /dev/sda, 25 gives
    /// /dev/sdz, 26 gives /dev/sdaa and 127 gives /dev/sddx. The n-- before each digit is what
    /// makes "aa" follow "z".
    /// </summary>
    public static string EngineDevice(int diskNumber) {
      if (diskNumber < 0 || diskNumber > 127) throw new IOException("The bundled engine supports physical disk numbers 0 through 127.");
      string suffix = "";
      for (int n = diskNumber + 1; n > 0; n /= 26) { n--; suffix = (char)('a' + n % 26) + suffix; }
      return "/dev/sd" + suffix;
    }
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TiB is reached, so 1536 gives "1.5 KiB" and
    /// 900 gives "900 B". The current culture's decimal separator is used.
    /// </summary>
    public static string Bytes(long n) { string[] u = {"B","KiB","MiB","GiB","TiB"}; double v = n; int i=0; while(v>=1024 && i<u.Length-1){v/=1024;i++;} return v.ToString(i==0?"0":"0.0") + " " + u[i]; }
    /// <summary>
    /// Quotes one argument under the Windows command-line parsing rules. Backslashes are literal
    /// unless they come before a quote, so a run before an embedded quote is doubled and gets one
    /// more escape, and a trailing run is doubled before the closing quote. For example, a\"b
    /// becomes "a\\\"b" and C:\out\ becomes "C:\out\\".
    /// </summary>
    public static string Quote(string s) {
      var b = new StringBuilder("\"");
      int slashes = 0;
      foreach (char c in s) { if (c == '\\') slashes++; else { if (c == '"') b.Append('\\', slashes * 2 + 1).Append(c); else b.Append('\\', slashes).Append(c); slashes = 0; } }
      return b.Append('\\', slashes * 2).Append('"').ToString();
    }
  }

  public static class DiskInventory {
    /// <summary>
    /// Gathers each disk's drive letters through its partitions and logical disks, but only for the
    /// label. The identity joins the PNP device id, serial and size, so a different device that
    /// takes the same index is noticed at validation.
    /// </summary>
    public static List<RecoverySource> Read() {
      var list = new List<RecoverySource>();
      using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
      using (var disks = searcher.Get()) {
        foreach (ManagementObject d in disks) using (d) {
          // Drives reporting no size are skipped and never offered as sources.
          long size = Convert.ToInt64(d["Size"] ?? 0); if (size <= 0) continue;
          int index = Convert.ToInt32(d["Index"]);
          var letters = new List<string>();
          using (var partitions = d.GetRelated("Win32_DiskPartition"))
            foreach (ManagementObject p in partitions) using (p)
              using (var logical = p.GetRelated("Win32_LogicalDisk"))
                foreach (ManagementObject l in logical) using (l) letters.Add(Convert.ToString(l["DeviceID"]));
          string model = Convert.ToString(d["Model"]).Trim(), serial = Convert.ToString(d["SerialNumber"]).Trim();
          string identity = Convert.ToString(d["PNPDeviceID"]) + "|" + serial + "|" + size;
          list.Add(new RecoverySource { Path = Convert.ToString(d["DeviceID"]), DiskNumber = index, Size = size, Identity = identity,
            Label = (letters.Count == 0 ? "No drive letter" : string.Join(", ", letters)) + "  |  " + model + "  |  " + Format.Bytes(size) + "  |  Disk " + index });
        }
      }
      // Sorting by disk index keeps the list order stable between refreshes.
      return list.OrderBy(x=>x.DiskNumber).ToList();
    }
  }

  public static class Safety {
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern uint QueryDosDevice(string device, StringBuilder target, int length);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumePathName(string path, StringBuilder volumePath, int length);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumeNameForVolumeMountPoint(string path, StringBuilder volumeName, int length);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
    /// <summary>
    /// True only under WinPE, when the root is the system drive root and that drive letter maps to
    /// a \Device\Ramdisk device. This method makes no system calls, so the decision rests only on
    /// its arguments.
    /// </summary>
    internal static bool IsVerifiedPeRamDisk(bool miniNt, string requestedRoot, string systemRoot, string device) {
      return miniNt && string.Equals(requestedRoot, systemRoot, StringComparison.OrdinalIgnoreCase) && (device ?? "").StartsWith("\\Device\\Ramdisk", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only the Windows drive can be the RAM disk, so any other root returns false before the
    /// registry is read. The MiniNT key's presence marks WinPE. QueryDosDevice gets the root
    /// without its backslash, such as "X:", and a failed lookup counts as not a RAM disk.
    /// </summary>
    public static bool IsPeRamPath(string path) {
      string root = System.IO.Path.GetPathRoot(Path.GetFullPath(path));
      string systemRoot = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
      if (!string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase)) return false;
      using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT")) {
        if (key == null) return false;
        var map = new StringBuilder(4096);
        if (QueryDosDevice(root.TrimEnd('\\'), map, map.Capacity) == 0) return false;
        return IsVerifiedPeRamDisk(true, root, systemRoot, map.ToString());
      }
    }
    public static bool IsAdministrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
    /// <summary>
    /// Accepts only paths that start with a drive letter, a colon and a backslash. This rejects UNC
    /// shares, \\?\ device paths and relative paths.
    /// </summary>
    public static void RequireLocalPath(string path) {
      if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:\\")) throw new IOException("Choose a local drive folder. Network and device paths are not supported as destinations or image files.");
    }
    /// <summary>
    /// Walks from the path up to its root and refuses a junction, symlink or placeholder on any
    /// component that exists. Components not created yet are skipped. The loop ends when
    /// GetDirectoryName returns null at the root or stops changing.
    /// </summary>
    public static void RejectReparsePoints(string path) {
      string full = Path.GetFullPath(path);
      while (!string.IsNullOrEmpty(full)) {
        if (File.Exists(full) || Directory.Exists(full))
          if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a direct path, without linked folders, cloud placeholders or mounted folders: " + full);
        string parent = Path.GetDirectoryName(full.TrimEnd('\\')); if (parent == full) break; full = parent;
      }
    }
    /// <summary>
    /// Returns the mount point holding the path, with a trailing backslash, such as "D:\" for
    /// D:\Recovered\Photos.
    /// </summary>
    public static string VolumeRoot(string path) {
      var b = new StringBuilder(1024);
      if (!GetVolumePathName(path, b, b.Capacity)) throw new IOException("Cannot identify the drive for " + path);
      return b.ToString();
    }
    /// <summary>
    /// Returns every physical disk number that holds part of the path's volume, so a volume
    /// spanning several disks yields several numbers. The WinPE RAM drive yields an empty set,
    /// which no source disk can match.
    /// </summary>
    public static HashSet<int> PhysicalDisks(string existingPath) {
      if (IsPeRamPath(existingPath)) return new HashSet<int>();
      string root = VolumeRoot(existingPath);
      var volume = new StringBuilder(1024);
      if (!GetVolumeNameForVolumeMountPoint(root, volume, volume.Capacity)) throw new IOException("Cannot identify the physical destination drive.");
      const uint SHARE_RW=3, OPEN_EXISTING=3, METHOD_BUFFERED=0, FILE_ANY_ACCESS=0;
      // This is CTL_CODE with device type 0x56, function 0, METHOD_BUFFERED and FILE_ANY_ACCESS,
      // which gives 0x00560000.
      const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = (0x56u << 16) | (FILE_ANY_ACCESS << 14) | (0u << 2) | METHOD_BUFFERED;
      // The volume GUID path is trimmed of its trailing backslash so the volume device itself is
      // opened, not its root directory. Zero access rights are enough for this query.
      using (var h = CreateFile(volume.ToString().TrimEnd('\\'), 0, SHARE_RW, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero)) {
        if (h.IsInvalid) throw new IOException("Cannot check the physical drive. Try running Contoso Drive Kit as administrator.");
        var buffer = new byte[65536]; uint returned;
        if (!DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, IntPtr.Zero, 0, buffer, (uint)buffer.Length, out returned, IntPtr.Zero)) throw new IOException("Windows could not verify the physical drive. Recovery is blocked to protect the source.");
        // The reply is VOLUME_DISK_EXTENTS: a 4-byte count padded to 8 bytes, then 24-byte
        // DISK_EXTENT entries that begin with the disk number. The count must be 1 to 2000 and the
        // returned length must cover every entry, so one extent needs 32 bytes.
        int count = BitConverter.ToInt32(buffer, 0); if (count<1 || count>2000 || returned < 8UL + 24UL * (uint)count) throw new IOException("Unsupported disk layout.");
        var disks = new HashSet<int>();
        for (int i=0;i<count;i++) disks.Add(BitConverter.ToInt32(buffer, 8 + i*24));
        return disks;
      }
    }
    public static void AssertSeparate(int sourceDisk, IEnumerable<int> destinationDisks) { if (destinationDisks.Contains(sourceDisk)) throw new IOException("The recovery destination is on the source physical drive. Choose a different device, even if the drive letter is different."); }
    /// <summary>
    /// Validate is for recovery output. ValidateReport is for a logs-only destination, which also
    /// accepts FAT and needs 5 MiB free instead of 512 MiB.
    /// </summary>
    public static void Validate(RecoverySource source, string destination, string appDirectory) { ValidateDestination(source, destination, appDirectory, false); }
    public static void ValidateReport(RecoverySource source, string destination, string appDirectory) { ValidateDestination(source, destination, appDirectory, true); }
    /// <summary>
    /// Each check throws an IOException carrying a user-facing message, and the first failure ends
    /// validation.
    /// </summary>
    static void ValidateDestination(RecoverySource source, string destination, string appDirectory, bool reportOnly) {
      if (source == null) throw new IOException("Choose a source drive or raw disk image.");
      destination = Path.GetFullPath(destination); RequireLocalPath(destination); RejectReparsePoints(destination);
      if (IsPeRamPath(destination)) throw new IOException("Choose a persistent NTFS or exFAT destination. The rescue RAM drive is lost when the PC restarts.");
      if (!Directory.Exists(destination)) throw new IOException("Choose an existing destination folder.");
      var drive = new DriveInfo(VolumeRoot(destination));
      if (!drive.IsReady) throw new IOException("The destination drive is not ready.");
      // FAT and FAT32 are refused only for recovery output, because of FAT32's 4 GiB per-file
      // limit.
      if (!reportOnly && (drive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase) || drive.DriveFormat.Equals("FAT", StringComparison.OrdinalIgnoreCase))) throw new IOException("Use an NTFS or exFAT destination so large recovered videos can be saved.");
      if (drive.AvailableFreeSpace < (reportOnly?5L:512L) * 1024L * 1024L) throw new IOException(reportOnly ? "The logs drive needs at least 5 MiB free to begin." : "The destination needs at least 512 MiB free to begin.");
      if (source.IsImage) {
        // An image is read again and its size and timestamp compared with those at selection.
        // Images skip the physical-disk separation checks.
        var now = RecoverySource.Image(source.Path); if (now.Identity != source.Identity) throw new IOException("The disk image changed. Select it again.");
      } else {
        if (!IsAdministrator) throw new IOException("Scanning a physical drive requires administrator access. Use Restart as administrator, then choose the drive again.");
        // The disk now at the selected index must have the same identity and device path, so a
        // swapped or reconnected drive that took the index is refused.
        var disk = DiskInventory.Read().FirstOrDefault(d=>d.DiskNumber==source.DiskNumber); if (disk==null || disk.Identity!=source.Identity || disk.Path!=source.Path) throw new IOException("The selected device changed or disconnected. Refresh and select it again.");
        // The destination and the program's own folder are compared with the source by physical
        // disk number, not by drive letter.
        AssertSeparate(source.DiskNumber, PhysicalDisks(destination));
        AssertSeparate(source.DiskNumber, PhysicalDisks(appDirectory));
        if (PhysicalDisks(Environment.SystemDirectory).Contains(source.DiskNumber)) throw new IOException("The drive running Windows cannot be scanned in this version. Connect it to another PC or use a disk image.");
        // A trial open with GENERIC_READ, shared read/write and OPEN_EXISTING. The handle is
        // closed at once and only proves the device can be read now.
        using (var h = CreateFile(source.Path, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero)) if (h.IsInvalid) throw new IOException("Windows cannot open the source for reading. Check the connection and administrator access.");
      }
    }
  }

  /// <summary>
  /// The scan record, written as session.xml inside Folder. Folder is not serialized: Load sets it
  /// from the file's location, and it must be set before Save.
  /// </summary>
  public sealed class RecoverySession {
    public string Version { get; set; }
    public string SourceLabel { get; set; }
    public string SourcePath { get; set; }
    public string SourceIdentity { get; set; }
    public bool SourceIsImage { get; set; }
    public int SourceDiskNumber { get; set; }
    public string StartedUtc { get; set; }
    public string FinishedUtc { get; set; }
    public string Profile { get; set; }
    public string ScanMethod { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public int ExitCode { get; set; }
    [XmlIgnore] public string Folder { get; set; }
    public void Save() {
      // Writes a .tmp file first, then swaps it in with File.Replace, or moves it on the first
      // save, so an interrupted write leaves the previous session.xml whole.
      string target = Path.Combine(Folder, "session.xml"), temp = target + ".tmp";
      using (var w = new StreamWriter(temp, false, Encoding.UTF8)) new XmlSerializer(typeof(RecoverySession)).Serialize(w, this);
      if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
    }
    public static RecoverySession Load(string path) {
      // The file is capped at 64 KiB and parsed with DTDs prohibited and no resolver, so a DTD
      // makes parsing fail and no external resource is fetched.
      Safety.RequireLocalPath(Path.GetFullPath(path)); Safety.RejectReparsePoints(path); if (new FileInfo(path).Length > 64*1024) throw new IOException("This is not a supported scan session file.");
      var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
      using (var reader = XmlReader.Create(path, settings)) {
        var s = (RecoverySession)new XmlSerializer(typeof(RecoverySession)).Deserialize(reader);
        if (s.Version!="1" && s.Version!="2") throw new IOException("Unsupported session version.");
        s.Folder = Path.GetDirectoryName(Path.GetFullPath(path));
        // A session still marked Running was never finalized, so it is reported as Interrupted.
        // Only the loaded copy changes; the file is left as it is.
        if (s.Status=="Running") { s.Status="Interrupted"; s.Message = "This session ended without a completion record. Some files may be incomplete."; }
        return s;
      }
    }
  }
}
