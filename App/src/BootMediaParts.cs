/*
 * Checks bundled driver, memory-test and startup-menu files against fixed SHA-256 digests, and
 * copies them onto a rescue image being prepared. StorageDrivers reads a digest manifest and
 * returns the verified driver INF list. SignedMemtest checks a user-supplied memory-test ZIP
 * against one digest, carves fixed byte ranges out of its disk image into a per-user cache, and
 * later copies them to the media. SignedBootMenu calls SignedMemtest, then writes the menu loader,
 * the config and its guide, and re-checks every file it wrote. BootChoice encodes the 1024-byte
 * environment file through which a menu entry passes the chosen tool, and resets it to "picker"
 * once it has been read.
 */
namespace AlleZa {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Reflection;
    using System.Security;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Drawing.Drawing2D;
    using System.Windows;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Forms;
    using Forms = System.Windows.Forms;

    /// <summary>
    /// Validates the storage-driver folder under the application directory; every path it accepts
    /// goes through Under, and every file must hash to its manifest entry.
    /// </summary>
    internal static class StorageDrivers {
        internal const string ManifestHash = "cf024a16280537c2f8a9deb64d50c5fb688626485f5144778cce5fe319618721";
        internal const string LegacyManifestHash = "560cab87323ac994555042eb7af39858ba325b3af3889c925ff6d542b962d0e9";
        /// <summary>
        /// Returns full paths of the INF files listed in install.txt, but only after the manifest
        /// itself, each file it names, and install.txt have all been checked; any failure throws
        /// IOException.
        /// </summary>
        internal static string[] Validate(string app) {
            string root = Path.Combine(app, "StorageDrivers");
            string manifest = Path.Combine(root, "SHA256SUMS.tsv");
            // The manifest is accepted under either of two fixed digests, so its own content is
            // trusted only after this comparison.
            Safety.RejectReparsePoints(manifest);
            if (!File.Exists(manifest)
                || (BootMedia.Hash(manifest) != ManifestHash && BootMedia.Hash(manifest) != LegacyManifestHash))
                throw new IOException("The bundled storage-driver collection is missing or changed. Extract the complete MELRORIA package.");
            // Full paths are compared case-insensitively, so the same file listed twice, even in
            // different case, fails at files.Add below.
            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(manifest)) {
                var f = raw.Split('\t');
                // Each line must be exactly "hash<TAB>relative path" with a lowercase 64-hex
                // digest; an extra tab or an uppercase digest throws, and so does a blank line,
                // because it splits into one field.
                if (f.Length != 2 || !Regex.IsMatch(f[0], "^[a-f0-9]{64}$")) throw new IOException("Invalid driver manifest.");
                string p = Under(root, f[1]);
                // Only these two named entries may be absent; when present they are hashed like
                // every other entry.
                if (!File.Exists(p) && (f[1] == "SOURCE-INVENTORY.json" || f[1] == "VALIDATION.json")) continue;
                if (!files.Add(p) || !File.Exists(p) || !Matches(p, f[1], f[0])) throw new IOException("A bundled storage-driver file is missing or changed: " + f[1]);
            }
            // install.txt must itself be a manifest entry, so the selection list cannot be swapped
            // without changing the manifest digest.
            string installPath = Path.Combine(root, "install.txt");
            if (!files.Contains(installPath)) throw new IOException("Missing verified storage-driver selection.");
            // Blank lines are dropped, and each remaining line goes through Under, so a rooted or
            // ".." path in the selection throws just as it would in the manifest.
            string[] installs = File.ReadAllLines(installPath)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => Under(root, x))
                .ToArray();
            // The selection must be non-empty and free of duplicates, and every entry must be a
            // verified manifest file with an .inf extension; for example, "x\a.sys" is rejected
            // even if its hash matched.
            if (installs.Length == 0 || installs.Distinct(StringComparer.OrdinalIgnoreCase).Count() != installs.Length
                || installs.Any(x => !files.Contains(x) || !string.Equals(Path.GetExtension(x), ".inf", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Invalid driver selection.");
            return installs;
        }
        /// <summary>
        /// Returns true when the file's digest equals the manifest digest; three named relative
        /// paths also accept one alternate digest each, and only when the expected digest is the
        /// specific one paired with it.
        /// </summary>
        private static bool Matches(string path, string relative, string expected) {
            string actual = BootMedia.Hash(path);
            if (actual == expected) return true;
            if (relative == "HPE-ML350-Gen10\\START-HERE.txt"
                && expected == "b40f5151abbeb11a550bad6ad887878288d5616b5c3bc7ddaff05bd4e1e279d5"
                && actual == "664d78c41fb227f077f9a6a225001b21d14b64b592a2940871a4eb88999e3c02")
                return true;
            if (relative == "HPE-ML350-Gen10\\SHA256SUMS.tsv"
                && expected == "3ca50c624f39dd8ea83ff80c28568872821ea35a1c1b082d8a7537224719a28e"
                && actual == "485a193093254d84b6ccbe0820b18180f1e908b4f98f870c64f228e33e21adb2")
                return true;
            if (relative == "README.txt"
                && expected == "98cc1e1a75708946e5d70de10d279daeb908944530d73a9f2df4bce9920dc727"
                && actual == "9bd9fab68983803d28f020530ba3920a39ef004549da5ccc3476b1b76695f588")
                return true;
            return false;
        }
        /// <summary>
        /// Turns a manifest-relative path into a full path under root, throwing for rooted paths,
        /// any colon, and empty, "." or ".." segments; for example, "a//b.inf" fails on its empty
        /// segment and "a\..\b.inf" on "..".
        /// </summary>
        private static string Under(string root, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")
                || relative.Split('\\', '/').Any(x => x == ".." || x == "." || x.Length == 0))
                throw new IOException("Invalid driver path.");
            string p = Path.GetFullPath(Path.Combine(root, relative));
            Safety.RejectReparsePoints(p);
            return p;
        }
    }

    /// <summary>
    /// Handles the memory-test payload, which is six files carved at fixed offsets from a 1 GiB
    /// disk image inside one exact ZIP, then cached per user and copied onto media.
    /// </summary>
    public static class SignedMemtest {
        public const string Version = "11.7";
        public const string ZipHash = "1c01e03adac5c9e4d5d4e863de16771161b00e06032b7e91b1aeeba86c35a4de";
        public const string EfiPath = @"EFI\ZALDAVO\MemTest86\BOOTX64.efi";
        /// <summary>
        /// The cache folder name holds the version plus the first 12 hex digits of ZipHash, so a
        /// different accepted ZIP digest points to a fresh folder instead of reusing old files.
        /// </summary>
        public static string Cache {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALDAVO", "MemTest86", Version + "-" + ZipHash.Substring(0, 12)); }
        }
        /// <summary>
        /// Offsets and lengths are byte ranges inside the image; Import reads the stream forward
        /// only, so entries must stay in ascending offset order and must not overlap. For example,
        /// the first entry skips 1343488 bytes, then copies 6823.
        /// </summary>
        private static readonly Part[] Parts = {
            new Part(@"EFI\ZALDAVO\MemTest86\mt86.png", 1343488, 6823, "5edee277c78c6249012d641167999ad7710917ebdd0dd1e68eaa00b0fa154630"),
            new Part(EfiPath, 2908160, 1631784, "1dbe38feb0e906eaa303e4681f470b18278b6beb038780c0c1d7d0c26d7d5d27"),
            new Part(@"EFI\ZALDAVO\MemTest86\unifont.bin", 5914624, 2355408, "7c66b80e6c5fe645be02e580ec9f86f8aed5508e7a9d84553c864021c9e29b54"),
            new Part(@"EFI\ZALDAVO\MemTest86\blacklist.cfg", 8273920, 5949, "5993489768aa0f6506fb0002786589ff9bbfed6cb7d5fe6d692c11db1b80156b"),
            new Part(@"ZALDAVO-Tools\MemTest86\MemTest86_User_Guide_UEFI.pdf", 8290304, 2011660, "4f3e4a9c9c14c4697db5090d2b6bd0f15bbd5217675740b7220562f554acac21"),
            new Part(@"ZALDAVO-Tools\MemTest86\license.rtf", 10305536, 35815, "1a079d7c3a5bc0de685f6ab2708afa8d61ff4e0638a4a391b8dc0b02cff4b8de")
        };
        /// <summary>
        /// Hashes from the stream's current position to its end, leaving the stream at the end;
        /// Import resets Position afterwards for that reason.
        /// </summary>
        private static string Hash(Stream input) {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Each part must exist with its exact byte length and digest; the length check is cheap
        /// and runs before hashing.
        /// </summary>
        public static void Validate(string root) {
            Safety.RejectReparsePoints(root);
            foreach (Part p in Parts) {
                string f = Path.Combine(root, p.Name);
                Safety.RejectReparsePoints(f);
                if (!File.Exists(f) || new FileInfo(f).Length != p.Length || BootMedia.Hash(f) != p.Hash)
                    throw new IOException("MemTest86 Free is missing or changed. Choose the official memtest86-usb.zip in Memory test options to import it again.");
            }
        }
        /// <summary>
        /// Moves exactly length bytes in 64 KiB chunks, writing them when output is given and
        /// discarding them when it is null. A stream that ends early throws, and cancellation is
        /// checked before every chunk.
        /// </summary>
        private static void Read(Stream input, Stream output, long length, CancellationToken token) {
            byte[] b = new byte[64 * 1024];
            while (length > 0) {
                token.ThrowIfCancellationRequested();
                // The cast cannot overflow, because Math.Min caps the count at the 65536-byte
                // buffer size.
                int r = input.Read(b, 0, (int)Math.Min(b.Length, length));
                if (r == 0) throw new IOException("The MemTest86 image is incomplete.");
                if (output != null) output.Write(b, 0, r);
                length -= r;
            }
        }
        /// <summary>
        /// Imports from the ZIP into destination: checks the archive's size and digest, streams the
        /// single image entry once, writes each part, then re-validates what it wrote.
        /// </summary>
        public static void Import(string zip, string destination, CancellationToken token) {
            zip = Path.GetFullPath(zip); destination = Path.GetFullPath(destination);
            Safety.RequireLocalPath(zip); Safety.RequireLocalPath(destination);
            Safety.RejectReparsePoints(zip); Safety.RejectReparsePoints(destination);
            using (FileStream f = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Files over 64 MiB are refused before any hashing, and anything else must match
                // ZipHash exactly.
                if (f.Length > 67108864 || Hash(f) != ZipHash)
                    throw new IOException("This ZIP does not match the tested MemTest86 Free download. Nothing was imported. Use the official version supported by this ZALDAVO release; a newer vendor release needs an ZALDAVO update.");
                // Hash left the stream at its end, so it is rewound before ZipArchive reads the
                // central directory.
                token.ThrowIfCancellationRequested(); f.Position = 0;
                // leaveOpen is true, because the outer using owns and disposes the FileStream.
                using (ZipArchive z = new ZipArchive(f, ZipArchiveMode.Read, true)) {
                    var e = z.Entries.Where(x => x.FullName == "memtest86-usb.img").ToArray();
                    // Exactly one entry with this exact name and an uncompressed length of
                    // 1073741824 bytes is accepted.
                    if (e.Length != 1 || e[0].Length != 1073741824) throw new IOException("Unexpected MemTest86 archive structure.");
                    using (Stream input = e[0].Open()) {
                        long at = 0;
                        foreach (Part p in Parts) {
                            // Skips the gap between the end of the previous part (at) and this
                            // part's offset; on the first pass at is 0, so the whole offset is
                            // skipped.
                            Read(input, null, p.Offset - at, token);
                            string o = Path.Combine(destination, p.Name); Safety.RejectReparsePoints(o); Directory.CreateDirectory(Path.GetDirectoryName(o));
                            // FileMode.Create overwrites any earlier partial import at the same
                            // path.
                            using (FileStream output = new FileStream(o, FileMode.Create, FileAccess.Write, FileShare.None)) Read(input, output, p.Length, token);
                            at = p.Offset + p.Length;
                        }
                    }
                }
            }
            // Re-reads every written part, so a write that succeeded but produced wrong bytes
            // still throws here.
            Validate(destination);
        }
        /// <summary>
        /// Reuses the cache when it validates. Otherwise it imports from memtest86-usb.zip in the
        /// user's Downloads folder, and throws with instructions when that file is absent. Only
        /// IOException from the cache check is swallowed.
        /// </summary>
        public static void Ensure(CancellationToken token, Action<string> progress) {
            try { Validate(Cache); return; } catch (IOException) { }
            string route = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "memtest86-usb.zip");
            if (!File.Exists(route))
                throw new IOException("Download MemTest86 Free from https://www.memtest86.com/download.htm, then choose its ZIP in Memory test options. Or untick the memory-test option to prepare recovery-only media.");
            progress("Importing signed MemTest86 Free from your official download…");
            Import(route, Cache, token);
            progress("MemTest86 Free files verified.");
        }
        /// <summary>
        /// Copies validated parts from root to media. The copy is called with overwrite false, so a
        /// part already present on the media makes File.Copy throw; media is validated again after
        /// copying.
        /// </summary>
        public static void Stage(string root, string media) {
            Validate(root); Safety.RejectReparsePoints(media);
            foreach (Part p in Parts) { string t = Path.Combine(media, p.Name); Safety.RejectReparsePoints(t); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(Path.Combine(root, p.Name), t, false); }
            Validate(media);
        }
        /// <summary>
        /// Length is an int, which is enough for these parts; Offset is a long.
        /// </summary>
        private sealed class Part {
            public string Name, Hash; public long Offset; public int Length;
            public Part(string n, long o, int l, string h) { Name = n; Offset = o; Length = l; Hash = h; }
        }
    }
    /// <summary>
    /// Builds and checks the startup-menu layer of the media: the menu loader files, identical
    /// configs in three locations, a marker naming the menu generation, and a guide text.
    /// </summary>
    public static class SignedBootMenu {
        public const string Record = "UEFI USB menu: signed-menu-v1";
        public const string Marker = "ZALDAVO-UEFI-MENU.txt";
        private static readonly string LegacyInstructions = "ZALDAVO RESCUE USB - STARTUP CHOICES\r\n\r\nBoot the USB using its UEFI entry. Choose ZALDAVO Rescue for recovery/disk tools, or Memory test - MemTest86 Free for RAM testing. Use the arrow keys and Enter. ZALDAVO starts after 10 seconds if you do not choose.\r\n\r\nSECURE BOOT\r\nThe USB menu uses unmodified Microsoft-signed Ubuntu shim, Canonical-signed GRUB and Microsoft-signed PassMark MemTest86 Free. Windows boot files retain the ADK signature chosen during preparation. Firmware must trust the corresponding Microsoft Windows and third-party UEFI certificates and allow these versions under its revocation policy. No custom key enrolment or disabling of verification is performed by ZALDAVO.\r\n\r\nMEMORY TESTING\r\nMemTest86 is separate from Windows and ZALDAVO. Use its Start Test option and let at least one complete pass finish. Its own Free-edition features and limits apply. A successful boot is not a completed RAM test. Reports need a writable USB. The official guide and licence are in ZALDAVO-Tools\\MemTest86.\r\n\r\nLEGACY BIOS AND ISO\r\nThis menu is for x64 UEFI USB boot. Legacy BIOS and the rescue ISO start ZALDAVO directly. The separate Memtest86+ ISO remains available for legacy memory testing. Memtest86+ is a different, unsigned program; it does not gain a signature from this menu.\r\n\r\nIf firmware rejects the menu, use compatible recovery-only media or the PC's Boot from file option for \\EFI\\Microsoft\\Boot\\bootmgfw.efi. Do not change security settings or keys just to run this media.\r\n";
        private static readonly string LegacyConfig = "set timeout_style=menu\nset timeout=10\nset default=0\nset color_normal=light-gray/black\nset color_highlight=black/light-cyan\nmenuentry 'ZALDAVO Rescue - recover files and disk tools' {\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Memory test - MemTest86 Free' {\n chainloader /EFI/ZALDAVO/MemTest86/BOOTX64.efi\n}\n";
        private static readonly string LegacyPasswordInstructions = "ZALDAVO RESCUE USB - THREE STARTUP CHOICES\r\n\r\nChoose Data recovery, Password recovery or Memory test. Password recovery includes experimental personal Microsoft-to-local conversion and local password removal, with explicit confirmation and persistent backups. Online Microsoft passwords are unchanged. Windows sign-in validation is pending.\r\n\r\nThe writable UEFI USB passes your selection to WinPE. Read-only media, legacy BIOS, the ISO, or an unavailable selection file show a tool picker inside WinPE. Memory testing remains a separate UEFI boot choice.\r\n\r\n" + LegacyInstructions.Replace("Legacy BIOS and the rescue ISO start ZALDAVO directly.", "Legacy BIOS and the rescue ISO show a Data recovery / Password recovery picker.");
        private static readonly string LegacyPasswordConfig = "set timeout_style=menu\nset timeout=10\nset default=0\nset color_normal=light-gray/black\nset color_highlight=black/light-cyan\nmenuentry 'Data recovery - ZALDAVO files and disk tools' {\n set zaldavo_tool=recovery\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Password recovery - local / Microsoft account' {\n set zaldavo_tool=password\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Memory test - MemTest86 Free' {\n chainloader /EFI/ZALDAVO/MemTest86/BOOTX64.efi\n}\n";
        /// <summary>
        /// Each newer text or config is derived by exact-substring Replace calls on an older one.
        /// If a source phrase changes, the matching Replace quietly does nothing, and media built
        /// earlier will then fail ValidateMedia.
        /// </summary>
        public static readonly string Instructions = LegacyInstructions.Replace("ZALDAVO RESCUE", "MB RESCUE").Replace("ZALDAVO Rescue", "MB Rescue").Replace("ZALDAVO starts", "MB Rescue starts");
        public static readonly string OlderPasswordInstructions = LegacyPasswordInstructions.Replace("ZALDAVO RESCUE", "MB RESCUE").Replace("ZALDAVO Rescue", "MB Rescue").Replace("ZALDAVO starts", "MB Rescue starts").Replace("Choose Data recovery, Password recovery or Memory test.", "Choose MB Rescue, MB Password Recovery or Memory test.");
        public static readonly string Config = LegacyConfig.Replace("ZALDAVO Rescue - recover files and disk tools", "MB Rescue - data recovery and disk tools");
        public static readonly string OlderPasswordConfig = LegacyPasswordConfig.Replace("Data recovery - ZALDAVO files and disk tools", "MB Rescue - data recovery and disk tools").Replace("Password recovery - local / Microsoft account", "MB Password Recovery");
        public static readonly string PreviousPasswordInstructions = OlderPasswordInstructions.Replace("THREE STARTUP CHOICES", "FOUR STARTUP CHOICES").Replace("Choose MB Rescue, MB Password Recovery or Memory test.", "Choose MB Rescue, MB Password Recovery, Memory test or MB File Manager.").Replace("Data recovery / Password recovery picker", "Data recovery / Password recovery / File Manager picker");
        /// <summary>
        /// Generations three and four are the previous config with one more menu entry appended,
        /// each saving its tool name to the launch file before chaining to the Windows loader.
        /// </summary>
        public static readonly string PreviousPasswordConfig = OlderPasswordConfig + "menuentry 'MB File Manager' {\n set zaldavo_tool=files\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\n";
        public static readonly string PasswordInstructions = PreviousPasswordInstructions.Replace("FOUR STARTUP CHOICES", "FIVE STARTUP CHOICES").Replace("Memory test or MB File Manager.", "Memory test, MB File Manager or MB Disk Tools.");
        public static readonly string PasswordConfig = PreviousPasswordConfig + "menuentry 'MB Disk Tools / SMART health' {\n set zaldavo_tool=disks\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\n";
        /// <summary>
        /// The shim becomes the default UEFI loader, GRUB and MokManager sit beside it in EFI\BOOT,
        /// and everything else goes under ZALDAVO-Tools\BootMenu.
        /// </summary>
        private static string Target(string key) {
            if (key == "shimx64.efi") return @"EFI\BOOT\BOOTX64.EFI";
            if (key == "grubx64.efi" || key == "mmx64.efi") return Path.Combine(@"EFI\BOOT", key);
            return Path.Combine(@"ZALDAVO-Tools\BootMenu", key);
        }
        /// <summary>
        /// Keys are paths relative to the app's bootmenu folder and are mapped onto the media by
        /// Target; keys starting with "source\" may be absent (see HostedSource).
        /// </summary>
        private static readonly Dictionary<string, string> Digests = new Dictionary<string, string> {
            {"GPL-3.txt","8ceb4b9ee5adedde47b31e975c1d90c73ad27b6b165a1dcd80c7c545eb65b903"},
            {"GRUB-COPYRIGHT.txt","fc8514704644f793040bff7d527971872c7361682592aeb2c603845b912a9d37"},
            {"grubx64.efi","a831af01e4fb5e3c9457120e1d08ea13d98a0a47b62728c284b7f502d535965c"},
            {"mmx64.efi","d2fa8e52fddc99dad94a0009fee23cb2478c28373b777d50b2f784eb4e96f88e"},
            {"ORIGIN.txt","231e54fae47fdc3a83bfd59c3ec89328ae2d3d98b842d5dd0f23db8f2b7dfbf3"},
            {"SHIM-COPYRIGHT.txt","c9a00de7751e3eb61680e95b5bf776721901e993445d584a9051561613f8bed9"},
            {"shimx64.efi","6fe6e1bcbe6cf6baec8e056d40361ca1aa715cc04ddcc2855351de060b84350b"},
            {@"source\grub2-signed_1.202.5.dsc","844399966095ef8b5a2faa157c99ebbd96ba968100a88712f7cf2e75398d89da"},
            {@"source\grub2-signed_1.202.5.tar.xz","e696df2c1ef4794dcf9a7ab42bd8a7a173ddf5afefa677d5e735cbf4cb94e1b5"},
            {@"source\grub2_2.12-1ubuntu7.3.debian.tar.xz","1e78cbb97d86461e8cb4789658cdeffeef32a784a006253dcc3b1b97d7056338"},
            {@"source\grub2_2.12-1ubuntu7.3.dsc","e23bd4184ea731a890c338fbc8b73e18d53cf4c47b0e8dffd6a55b0d13798ffa"},
            {@"source\grub2_2.12.orig.tar.xz","f3c97391f7c4eaa677a78e090c7e97e6dc47b16f655f04683ebd37bef7fe0faa"},
            {@"source\shim-signed_1.58.dsc","aadf117d76bfa4ec694ba9baff187203f3834596f48717d09c08eb48ad8835b0"},
            {@"source\shim-signed_1.58.tar.xz","edd2f6e6440a49a5994ecc50f5ca98d83c004bca7810a06f81ec4836df0185d8"},
            {@"source\shim_15.8-0ubuntu1.debian.tar.xz","15ed98489d54aa882aab5977dfc654e62c14c6bd5f72c785d4a34e2cbb1099b4"},
            {@"source\shim_15.8-0ubuntu1.dsc","486f34b05fb2b22189c4a08b7bfc34644ee816185dc8713a5917334cfa1be36f"},
            {@"source\shim_15.8.orig.tar.bz2","a79f0a9b89f3681ab384865b1a46ab3f79d88b11b4ca59aa040ab03fffae80a9"},
            {@"source\sources.json","58258049bfcc8fbdf36eb441c50ddca4373c97f22c238245981559df3a7cccdd"}
        };
        /// <summary>
        /// A missing file gives a null digest, which never matches, so it throws; ORIGIN.txt alone
        /// also accepts one alternate digest.
        /// </summary>
        private static void Verify(string file, string hash) {
            Safety.RejectReparsePoints(file);
            string actual = File.Exists(file) ? BootMedia.Hash(file) : null;
            if (actual == hash) return;
            if (Path.GetFileName(file) == "ORIGIN.txt" && hash == Digests["ORIGIN.txt"]
                && actual == "823d33e2e6f1b488c84ff7e527508dc927136dc5bd704b9bb21b8846741d29ad")
                return;
            throw new IOException("Startup-menu file missing or changed: " + file + ". Extract the complete MELRORIA package again.");
        }
        /// <summary>
        /// Skips only "source\" entries, and only when the file is absent; a source file that is
        /// present must still match its digest.
        /// </summary>
        private static bool HostedSource(string key, string path) { return key.StartsWith("source\\", StringComparison.Ordinal) && !File.Exists(path); }
        public static void ValidateBundle(string app) { foreach (var d in Digests) { string p = Path.Combine(app, "bootmenu", d.Key); if (!HostedSource(d.Key, p)) Verify(p,d.Value); } }
        /// <summary>
        /// Order matters: inputs are verified, media that already has a marker is refused,
        /// memory-test files and menu files are copied, configs, marker, guide and, for password
        /// media, the launch file are written, then everything is re-checked.
        /// </summary>
        public static void Stage(string app, string memoryRoot, string media, bool password = false) {
            ValidateBundle(app); SignedMemtest.Validate(memoryRoot); Safety.RejectReparsePoints(media);
            if (File.Exists(Path.Combine(media, Marker))) throw new IOException("This image already has a startup menu.");
            SignedMemtest.Stage(memoryRoot, media);
            // Only the loader key copies with overwrite, so an existing EFI\BOOT\BOOTX64.EFI is
            // replaced; any other target that already exists makes File.Copy throw.
            foreach (var d in Digests) { string s = Path.Combine(app, "bootmenu", d.Key); if (HostedSource(d.Key, s)) continue; string t = Path.Combine(media, Target(d.Key)); Safety.RejectReparsePoints(t); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(s, t, d.Key == "shimx64.efi"); }
            File.WriteAllText(Path.Combine(media, "ZALDAVO-Tools", "BootMenu", "SOURCE.txt"), "Matching source and build material: https://rescue-tools.example/licences/\r\n");
            // The same config goes to all three paths in ASCII, and ValidateMedia later requires
            // all three to match exactly.
            foreach (string p in new[] { @"EFI\BOOT\grub.cfg", @"EFI\ubuntu\grub.cfg", @"boot\grub\grub.cfg" }) { string t = Path.Combine(media, p); Safety.RejectReparsePoints(t); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.WriteAllText(t, password ? PasswordConfig : Config, Encoding.ASCII); }
            // Password media gets the newest BootChoice record as its marker; the plain menu gets
            // signed-menu-v1.
            Safety.RejectReparsePoints(Path.Combine(media, Marker)); Safety.RejectReparsePoints(Path.Combine(media,"MEMORY-TEST.txt")); File.WriteAllText(Path.Combine(media, Marker), (password ? BootChoice.Record : Record) + "\r\n"); File.WriteAllText(Path.Combine(media, "MEMORY-TEST.txt"), password ? PasswordInstructions : Instructions);
            // The launch file starts as "picker", so the first boot that does not come through a
            // menu entry shows the tool picker.
            if (password) File.WriteAllBytes(Path.Combine(media, BootChoice.RelativePath), BootChoice.Create("picker"));
            ValidateMedia(media);
        }
        /// <summary>
        /// Reads the marker first, and a missing marker throws. files means v3, password means v2,
        /// and any is true for v2, v3 or v4. For those, the launch file must be 1024 bytes and
        /// decode through BootChoice.Read.
        /// </summary>
        public static void ValidateMedia(string media) {
            Safety.RejectReparsePoints(media); string marker = File.ReadAllText(Path.Combine(media, Marker)); bool files = marker == BootChoice.PreviousRecord + "\r\n"; bool password = marker == BootChoice.OlderRecord + "\r\n"; bool any = files || password || marker == BootChoice.Record + "\r\n";
            if (any) { string choice = Path.Combine(media, BootChoice.RelativePath); Safety.RejectReparsePoints(choice); if (new FileInfo(choice).Length != 1024) throw new IOException("Invalid boot selection file."); BootChoice.Read(File.ReadAllBytes(choice)); }
            // Menu files are looked up at their media targets, so the loader is checked at
            // EFI\BOOT\BOOTX64.EFI.
            foreach (var d in Digests) { string f = Path.Combine(media, Target(d.Key)); if (!HostedSource(d.Key, f)) Verify(f, d.Value); }
            // The menu variant is chosen in two steps. The marker picks the generation: v2 is
            // password, v3 is file manager, v4 is disk tools, and any other marker means the plain
            // menu. If grub.cfg exactly matches the ZALDAVO-branded text, the legacy config and
            // guide for that generation are expected instead.
            SignedMemtest.Validate(media); string grub = File.ReadAllText(Path.Combine(media, @"EFI\BOOT\grub.cfg")); bool pristineLegacy = grub == (any ? LegacyPasswordConfig : LegacyConfig); string expectConfig = pristineLegacy ? (any ? LegacyPasswordConfig : LegacyConfig) : (any ? (files ? PreviousPasswordConfig : (password ? OlderPasswordConfig : PasswordConfig)) : Config); string legacyInstructions = pristineLegacy ? (any ? LegacyPasswordInstructions : LegacyInstructions) : (any ? (files ? PreviousPasswordInstructions : (password ? OlderPasswordInstructions : PasswordInstructions)) : Instructions);
            foreach (string rel in new[] { @"EFI\BOOT\grub.cfg", @"EFI\ubuntu\grub.cfg", @"boot\grub\grub.cfg", Marker, "MEMORY-TEST.txt" }) { string p = Path.Combine(media, rel); Safety.RejectReparsePoints(p); string expect = rel == Marker ? ((any ? (files ? BootChoice.PreviousRecord : (password ? BootChoice.OlderRecord : BootChoice.Record)) : Record) + "\r\n") : rel == "MEMORY-TEST.txt" ? legacyInstructions : expectConfig; if (!File.Exists(p) || File.ReadAllText(p) != expect) throw new IOException("The startup menu or its guide changed. Prepare the image again."); }
        }
        /// <summary>
        /// Validates the whole media first, so the returned bytes are the verified loader.
        /// </summary>
        internal static byte[] CaptureLoader(string media) { ValidateMedia(media); return File.ReadAllBytes(Path.Combine(media, @"EFI\BOOT\BOOTX64.EFI")); }
        /// <summary>
        /// Writes a loader back only when its bytes hash to the loader digest; any other buffer,
        /// including an empty one, throws before anything is written.
        /// </summary>
        internal static void RestoreLoader(string media, byte[] loader) {
            string target = Path.Combine(media, @"EFI\BOOT\BOOTX64.EFI");
            Safety.RejectReparsePoints(target);
            using (SHA256 hash = SHA256.Create()) if (BitConverter.ToString(hash.ComputeHash(loader)).Replace("-", "").ToLowerInvariant() != Digests["shimx64.efi"]) throw new IOException("Invalid menu loader backup.");
            File.WriteAllBytes(target, loader);
        }
        /// <summary>
        /// Validates the source media, then calls recheck after the target path check and
        /// immediately before the copy, then verifies the copied loader's digest on the USB.
        /// </summary>
        internal static void CopyLoaderToUsb(string media, string usb, Action recheck) { ValidateMedia(media); string t = Path.Combine(usb,@"EFI\BOOT\BOOTX64.EFI"); Safety.RejectReparsePoints(t); recheck(); File.Copy(Path.Combine(media,@"EFI\BOOT\BOOTX64.EFI"), t, true); Verify(t, Digests["shimx64.efi"]); }
    }
    /// <summary>
    /// Encodes the tool choice as a fixed 1024-byte GRUB environment block shared by the menu
    /// (which writes it) and the app (which reads and resets it).
    /// </summary>
    public static class BootChoice {
        public const string OlderRecord = "UEFI USB menu: signed-menu-v2-password";
        public const string PreviousRecord = "UEFI USB menu: signed-menu-v3-file-manager";
        public const string Record = "UEFI USB menu: signed-menu-v4-disk-tools";
        public const string RelativePath = @"ZALDAVO-Tools\launch.env";
        /// <summary>
        /// Only the five known tool names are allowed. The text is padded with '#' to 1024
        /// characters; for example, "picker" gives 25 header bytes plus 20 for
        /// "zaldavo_tool=picker\n", then 979 '#'.
        /// </summary>
        public static byte[] Create(string choice) {
            if (choice != "picker" && choice != "recovery" && choice != "password" && choice != "files" && choice != "disks") throw new IOException("Unknown rescue tool.");
            string text = "# GRUB Environment Block\nzaldavo_tool=" + choice + "\n";
            return Encoding.ASCII.GetBytes(text.PadRight(1024, '#'));
        }
        /// <summary>
        /// Accepts only a byte-for-byte match with one of the five blocks that Create builds, so
        /// any other padding, spacing or extra variable throws.
        /// </summary>
        public static string Read(byte[] bytes) {
            foreach (string choice in new[] { "picker", "recovery", "password", "files", "disks" }) {
                var expect = Create(choice);
                if (bytes.Length != expect.Length) continue;
                bool same = true; for (int i = 0; i < bytes.Length; i++) if (bytes[i] != expect[i]) { same = false; break; }
                if (same) return choice;
            }
            throw new IOException("Invalid rescue tool selection.");
        }
        /// <summary>
        /// Opens the file exclusively, decodes the selection, then overwrites it with "picker" and
        /// flushes to disk, so a choice takes effect once. If decoding throws, the reset never runs
        /// and the file is left as it was.
        /// </summary>
        public static string Consume(string file) {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                if (stream.Length != 1024) throw new IOException("Invalid selection size.");
                // Loops because Read can return fewer bytes than requested; it stops early only at
                // end of stream, which the next check reports.
                byte[] b = new byte[1024]; int o = 0; while (o < b.Length) { int r = stream.Read(b, o, b.Length - o); if (r <= 0) break; o += r; }
                if (o != 1024) throw new IOException("Incomplete selection.");
                string choice = Read(b); byte[] reset = Create("picker");
                stream.Position = 0; stream.Write(reset, 0, reset.Length); stream.Flush(true);
                return choice;
            }
        }
    }
}
