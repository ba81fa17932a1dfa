/*
 * Exercises the App's tools through the classes it calls: signed update checks, downloads,
 * installs and cleanup, the disk space scan, saved rescue builds, the large-USB plan and USB
 * checks, boot choices shared with the launcher, and the clean WinPE result disk. A throwaway RSA
 * key signs every release. Feed answers UpdateClient's HTTP requests from a table, while Stage and
 * App lay out the stage folder and the app file that UpdateInstaller.Run replaces. Temporary
 * folders come from Programs.TempFolder, and some tests start the Unix tools ln and mtools.
 */
extern alias launcher;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using LauncherChoice = launcher::AlleZa.BootChoice;

namespace AlleZa.Tests
{
    /// The App's tools below its windows (002), through the classes the App calls.
    public class AppToolsTests
    {
        // A throwaway publisher key, as the App's own update self-test signs with.
        static readonly RSACryptoServiceProvider Publisher = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        /// <summary>
        /// Only the public half goes to the code under test, so it can verify the envelopes Sign
        /// makes but cannot sign one itself.
        /// </summary>
        static string Key => Publisher.ToXmlString(false);

        static string Sign(UpdateRelease r)
        {
            // The signature covers exactly these UTF-8 JSON bytes, which travel base64-encoded as
            // the payload; changing any of them, as the tampering check below does, breaks
            // verification.
            byte[] b = Encoding.UTF8.GetBytes(UpdateTrust.Json().Serialize(r));
            return UpdateTrust.Json().Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(b), signature = Convert.ToBase64String(Publisher.SignData(b, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        /// <summary>
        /// Size and SHA-256 are taken from the data, so a download must match both; the default
        /// version 999.0.0 lets Check see the release as newer than the installed build.
        /// </summary>
        static UpdateRelease Release(byte[] data, string version = "999.0.0") => new UpdateRelease { format = 1, product = "MBDRDesktop", channel = "stable", version = version, publishedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), file = "MBDR-" + version + ".exe", size = data.Length, sha256 = UpdateTrust.Hash(new MemoryStream(data)), notes = "Test update." };

        // The update host: answers https://updates.example/<path> from a table, as the real feed would.
        sealed class Feed : HttpMessageHandler
        {
            /// <summary>
            /// Keyed by absolute path, such as /stable.json or /releases/ followed by the file
            /// name.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Any other host or path gets 404 Not Found.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
                Task.FromResult(request.RequestUri.Host == "updates.example" && Files.TryGetValue(request.RequestUri.AbsolutePath, out byte[] body) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        static string Stage(string target, string envelope, string payloadName, byte[] payload)
        {
            string stage = Programs.TempFolder();
            // A null payload leaves the stage with only plan.json.
            if (payload != null) File.WriteAllBytes(Path.Combine(stage, payloadName), payload);
            // plan.json names the file to replace and carries the signed envelope that the
            // installer checks against the key it is given.
            File.WriteAllText(Path.Combine(stage, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = envelope }));
            return stage;
        }

        static string App(byte[] old)
        {
            // Each call uses a new temporary folder, so backups and results of one run do not meet
            // another's.
            string target = Path.Combine(Programs.TempFolder(), "MELRORIA.exe");
            File.WriteAllBytes(target, old);
            return target;
        }

        [Fact]
        public async Task UpdateCheckDownloadsOnlyASignedReleaseOfTheSignedSize()
        {
            // 4096 bytes of the pattern i*17 cut to a byte, so the data is not uniform.
            byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)(i * 17)).ToArray();
            var feed = new Feed();
            feed.Files["/stable.json"] = Encoding.UTF8.GetBytes(Sign(Release(data)));
            feed.Files["/releases/MBDR-999.0.0.exe"] = data;
            using (var client = new UpdateClient(feed, Key))
            {
                VerifiedUpdate found = await client.Check(CancellationToken.None);
                Assert.True(found.IsNewerThan(UpdateTrust.Installed));
                // Download fetches /releases/ plus the signed file name and returns the saved
                // path.
                string payload = await client.Download(found, Programs.TempFolder(), null, CancellationToken.None);
                Assert.Equal(data, File.ReadAllBytes(payload));

                var envelope = UpdateTrust.Json().Deserialize<UpdateEnvelope>(Sign(Release(data)));
                // Flipping the lowest bit of the first payload byte without signing again makes
                // Check throw IOException.
                byte[] signed = Convert.FromBase64String(envelope.payload); signed[0] ^= 1; envelope.payload = Convert.ToBase64String(signed);
                feed.Files["/stable.json"] = Encoding.UTF8.GetBytes(UpdateTrust.Json().Serialize(envelope));
                await Assert.ThrowsAsync<IOException>(() => client.Check(CancellationToken.None));
                // A 16385-byte answer is refused with a message about its size.
                feed.Files["/stable.json"] = new byte[16385];
                Assert.Contains("too large", (await Assert.ThrowsAsync<IOException>(() => client.Check(CancellationToken.None))).Message);

                // A body one byte longer than signed is refused and leaves nothing to install.
                feed.Files["/stable.json"] = Encoding.UTF8.GetBytes(Sign(Release(data)));
                feed.Files["/releases/MBDR-999.0.0.exe"] = data.Concat(new byte[1]).ToArray();
                string folder = Programs.TempFolder();
                // The signed size is 4096 against a 4097-byte body.
                await Assert.ThrowsAsync<IOException>(async () => await client.Download(await client.Check(CancellationToken.None), folder, null, CancellationToken.None));
                Assert.Empty(Directory.GetFiles(folder));
            }
        }

        // The files this build puts beside MELRORIA.exe, which the App loads or starts.
        static readonly string[] Beside = { "ZALDAVO.BootLauncher.exe", "SelsaFen.dll", "MB.AppleReader.exe", "AlleZa.SensorProbe.exe", "LibreHardwareMonitorLib.dll" };

        [Fact]
        public async Task AppPackageDownloadsInPartsAndApplyUpdateInstallsIt()
        {
            // The package's MELRORIA.exe is this build, whose version the release must name.
            byte[] app = File.ReadAllBytes(Programs.Bin("MELRORIA.exe")), zip;
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so the buffer stays usable; disposing the archive writes the
                // zip's central directory, which is why ToArray runs after it.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (var entry in new[] { ("MELRORIA.exe", app) }.Concat(Beside.Select(n => (n, File.ReadAllBytes(Programs.Bin(n))))))
                        using (var stream = archive.CreateEntry(entry.Item1).Open()) stream.Write(entry.Item2, 0, entry.Item2.Length);
                zip = buffer.ToArray();
            }
            string version = UpdateTrust.Installed.ToString(), file = "MELRORIA-" + version + "-app.zip";
            // Format 2 with kind "app" marks a package; file names the whole zip, which the feed
            // serves only in parts.
            var release = Release(zip, version); release.format = 2; release.kind = "app"; release.file = file;
            // Two halves split at Length / 2: a 1001-byte zip would give parts of 500 and 501
            // bytes, each with its own size and hash.
            byte[][] parts = { zip.Take(zip.Length / 2).ToArray(), zip.Skip(zip.Length / 2).ToArray() };
            // Part names end in .part000 and .part001, since the index is appended to "part00".
            release.parts = parts.Select((p, i) => new UpdatePart { file = file + ".part00" + i, size = p.Length, sha256 = UpdateTrust.Hash(new MemoryStream(p)) }).ToArray();
            var feed = new Feed();
            feed.Files["/app.json"] = Encoding.UTF8.GetBytes(Sign(release));
            for (int i = 0; i < 2; i++) feed.Files["/releases/" + release.parts[i].file] = parts[i];

            string target = App(Encoding.UTF8.GetBytes("old app")), stage;
            using (var client = new UpdateClient(feed, Key))
            {
                VerifiedUpdate found = await client.CheckPackage("app", CancellationToken.None);
                // DownloadStage gives the folder for this update; Download puts the verified parts
                // there as payload.zip and returns its path.
                stage = PackageUpdate.DownloadStage(found);
                Assert.Equal(Path.Combine(stage, "payload.zip"), await client.Download(found, stage, null, CancellationToken.None));
                // The test writes plan.json itself, pointing at the fake old app and carrying the
                // envelope that Check verified.
                File.WriteAllText(Path.Combine(stage, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = found.Envelope }));
            }
            // Run returns 0 on success and records the outcome in result.txt inside the stage.
            Assert.Equal(0, UpdateInstaller.Run(stage, Key));
            Assert.StartsWith("Updated to " + version + ". Previous app: ", File.ReadAllText(Path.Combine(stage, "result.txt")));
            Assert.Equal(app, File.ReadAllBytes(target));
            // Every file of the package lands beside the target, not only the executable.
            Assert.All(Beside, n => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(target), n))));
            Directory.Delete(stage, true);
            // Any other top-level name is still refused.
            Assert.False(PackageUpdate.Allowed("MB.FileManager.exe"));
        }

        [Fact]
        public void ApplyUpdateReplacesTheAppKeepsTheBackupAndRestoresOnFailure()
        {
            // The real executable is used because a payload that cannot start is refused, as the
            // second half shows.
            byte[] program = File.ReadAllBytes(Programs.Bin("MELRORIA.exe"));
            string target = App(Encoding.UTF8.GetBytes("old app"));
            string stage = Stage(target, Sign(Release(program)), "payload.exe", program);
            Assert.Equal(0, UpdateInstaller.Run(stage, Key));
            string result = File.ReadAllText(Path.Combine(stage, "result.txt")), prefix = "Updated to 999.0.0. Previous app: ";
            Assert.StartsWith(prefix, result);
            // result.txt ends with the backup path, and that backup still holds the old bytes.
            Assert.Equal("old app", File.ReadAllText(result.Substring(prefix.Length)));
            Assert.Equal(program, File.ReadAllBytes(target));

            // A payload that cannot start puts the previous app back; an envelope from another key installs nothing.
            byte[] broken = new byte[2048];
            target = App(Encoding.UTF8.GetBytes("old app"));
            // The zero-filled payload is signed correctly, so the refusal comes from the payload
            // itself.
            Assert.Equal(1, UpdateInstaller.Run(Stage(target, Sign(Release(broken)), "payload.exe", broken), Key));
            Assert.Equal("old app", File.ReadAllText(target));
            stage = Stage(target, Sign(Release(program)), "payload.exe", program);
            using (var other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                Assert.Equal(1, UpdateInstaller.Run(stage, other.ToXmlString(false)));
            Assert.StartsWith("Update failed: ", File.ReadAllText(Path.Combine(stage, "result.txt")));
            Assert.Equal("old app", File.ReadAllText(target));
        }

        [Fact]
        public void UpdateCleanupKeepsOneRollbackCopyAndRemovesCompletedStages()
        {
            string target = App(File.ReadAllBytes(Programs.Bin("MELRORIA.exe"))), folder = Path.GetDirectoryName(target);
            var copies = Enumerable.Range(0, 3).Select(i => Path.Combine(folder, "MELRORIA-update-" + Guid.NewGuid().ToString("N") + ".previous")).ToArray();
            // The three backups beside the target get write times 3, 2 and 1 days ago, from i - 3.
            for (int i = 0; i < 3; i++) { File.Copy(target, copies[i]); File.SetLastWriteTimeUtc(copies[i], DateTime.UtcNow.AddDays(i - 3)); }
            string stages = Programs.TempFolder(), envelope = Sign(Release(new byte[4096], UpdateTrust.Installed.ToString()));
            // Each stage holds plan.json, result.txt with the given text and a payload file, as a
            // finished or failed install leaves it.
            Func<string, string> stage = text => { string d = Path.Combine(stages, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = envelope })); File.WriteAllText(Path.Combine(d, "result.txt"), text); File.WriteAllText(Path.Combine(d, "payload.exe"), "download"); return d; };
            // The completed stage reports an update to the installed version whose previous app is
            // the newest backup, copies[2].
            string completed = stage("Updated to " + UpdateTrust.Installed + ". Previous app: " + copies[2]), failed = stage("Update failed: test");

            // Cleanup keeps only the newest backup, deletes the completed stage and leaves the
            // failed one.
            UpdateCleanup.Run(target, stages, Key);
            Assert.Equal(new[] { false, false, true }, copies.Select(File.Exists));
            Assert.False(Directory.Exists(completed));
            Assert.True(Directory.Exists(failed));
        }

        [Fact]
        public void DiskSpaceScanSumsTheTreeAndListsTheLargestFiles()
        {
            // Tree: a/five (5 bytes), a/b/ten (10 bytes), three (3 bytes), and link, a symbolic
            // link to a.
            string root = Programs.TempFolder();
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllBytes(Path.Combine(root, "a", "five"), new byte[5]);
            File.WriteAllBytes(Path.Combine(root, "a", "b", "ten"), new byte[10]);
            File.WriteAllBytes(Path.Combine(root, "three"), new byte[3]);
            // Needs the Unix ln tool; the link points back into the tree.
            Process.Start("ln", "-s \"" + Path.Combine(root, "a") + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();

            SpaceResult scan = DiskSpaceScan.Scan(root, CancellationToken.None, null);
            // 5 + 10 + 3 = 18 bytes in 3 files: the link is counted in SkippedFolders, not
            // followed, which would add its 15 bytes again.
            Assert.Equal(18, scan.Root.Bytes);
            Assert.Equal(3, scan.Root.Files);
            Assert.Equal(1, scan.SkippedFolders);
            // LargestFiles is ordered by size, largest first.
            Assert.Equal(new[] { "ten", "five", "three" }, scan.LargestFiles.Select(f => Path.GetFileName(f.Path)));
            // ListFiles lists only the files directly in a, so b/ten is left out.
            Assert.Equal(new long[] { 5 }, DiskSpaceScan.ListFiles(Path.Combine(root, "a"), CancellationToken.None).Files.Select(f => f.Bytes));
            // A relative root is refused with IOException.
            Assert.Throws<IOException>(() => DiskSpaceScan.Scan("relative", CancellationToken.None, null));
        }

        // An ADK folder with the tools and component cabs RescueKit.Find looks for (contents do not matter here).
        static string Kit()
        {
            string root = Programs.TempFolder(), pe = "Windows Preinstallation Environment/";
            var files = new List<string> { "Deployment Tools/amd64/DISM/dism.exe", "Deployment Tools/DandISetEnv.bat", "Deployment Tools/amd64/Oscdimg/oscdimg.exe", pe + "copype.cmd", pe + "MakeWinPEMedia.cmd", pe + "amd64/en-us/winpe.wim" };
            // Each id in RescueKit.Packages needs its component cab and its en-us language cab.
            foreach (string id in RescueKit.Packages) files.AddRange(new[] { pe + "amd64/WinPE_OCs/" + id + ".cab", pe + "amd64/WinPE_OCs/en-us/" + id + "_en-us.cab" });
            foreach (string f in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f))); File.WriteAllText(Path.Combine(root, f), "x"); }
            return root;
        }

        // A completed build folder as BootMedia.Build leaves it, saved at the given time.
        static string SavedBuild(string parent, DateTime saved, string menu = "")
        {
            // The folder name carries the save time and eight hex digits of a new Guid, so builds
            // saved in the same second get different names.
            string folder = Path.Combine(parent, "MBDR-Rescue-" + saved.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)), media = Path.Combine(folder, "winpe", "media");
            foreach (string f in new[] { "sources/boot.wim", "EFI/BOOT/BOOTX64.EFI", "EFI/Microsoft/Boot/BCD", "boot/BCD", "bootmgr" }) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(media, f))); File.WriteAllText(Path.Combine(media, f), f); }
            File.WriteAllText(Path.Combine(folder, "MB-Rescue-x64.iso"), "iso");
            File.WriteAllText(Path.Combine(folder, "LOCAL-BUILD.txt"), "MB Rescue created locally by MELRORIA 0.40.2\r\n");
            string ready = Path.Combine(folder, "BUILD-READY.txt");
            // BUILD-READY.txt records the boot.wim hash, and any menu lines go just before
            // "Created.".
            File.WriteAllText(ready, "ISO: x\r\nBoot files: Kit default signing\r\nBoot WIM SHA256: " + BootMedia.Hash(Path.Combine(media, "sources/boot.wim")) + "\r\n" + menu + "Created.\r\n");
            // Its write time is set to the save time, so each build gets its own age.
            File.SetLastWriteTimeUtc(ready, saved);
            return folder;
        }

        [Fact]
        public void SavedRescueBuildsListOpenDeleteAndKeepTwo()
        {
            string parent = Programs.TempFolder(), kit = Kit();
            string[] builds = Enumerable.Range(0, 4).Select(i => SavedBuild(parent, DateTime.UtcNow.AddDays(i - 4))).ToArray();
            // The builds were saved 4, 3, 2 and 1 days ago; List returns them newest first.
            Assert.Equal(builds.Reverse(), RescueBuildLibrary.List(parent, null).Select(b => b.Folder));

            // Cleanup keeps the build named as its second argument and the two newest, so only
            // builds[1] goes.
            RescueBuildLibrary.Cleanup(parent, builds[0], null);
            Assert.Equal(new[] { true, false, true, true }, builds.Select(Directory.Exists));
            var saved = RescueBuildLibrary.List(parent, null);
            // saved is now builds[3], [2] and [0]; deleting builds[3] while it is passed as the
            // third argument throws, but builds[0] can be deleted.
            Assert.Throws<IOException>(() => RescueBuildLibrary.Delete(parent, saved[0], builds[3]));
            RescueBuildLibrary.Delete(parent, saved[2], builds[3]);
            Assert.False(Directory.Exists(builds[0]));

            RescueBuild opened = BootMedia.OpenBuild(builds[3], kit);
            Assert.Equal(Path.Combine(builds[3], "MB-Rescue-x64.iso"), opened.Iso);
            // With no menu record in BUILD-READY.txt, SignedMenu and IncludeMemtest are both
            // false.
            Assert.False(opened.SignedMenu || opened.IncludeMemtest);
            // A v4 menu record is known; without its menu files on the media the record is incomplete.
            string menu = SavedBuild(parent, DateTime.UtcNow, BootChoice.Record + "\r\n");
            Assert.Contains("incomplete startup-menu record", Assert.Throws<IOException>(() => BootMedia.OpenBuild(menu, kit)).Message);
        }

        /// <summary>
        /// A one-partition FAT32 stick, disk 3, whose partition starts at 1 MiB and fills the rest
        /// of size.
        /// </summary>
        static RescueUsb Usb(long size, int partitions = 1) => new RescueUsb { Number = 3, Bus = 7, PartitionCount = partitions, PartitionNumber = 1, PartitionStyle = 1, PartitionOffset = LargeUsb.MiB, PartitionSize = size - LargeUsb.MiB, Size = size, Letter = "E:", VolumeId = @"\\?\Volume{0a1b2c3d-0000-1111-2222-333344445555}\", Identity = "USB 3", UniqueId = "usb-3", Ready = true, FileSystem = "FAT32" };

        [Fact]
        public void LargeUsbPlanAndUsbChecks()
        {
            RescueUsb large = Usb(64 * LargeUsb.GiB);
            // For 64 GiB: the boot partition sits at 1 MiB with 8 GiB, and the data partition sits
            // at 1 MiB + 8 GiB with 56 GiB - 1 MiB, so it ends exactly at 64 GiB.
            Assert.Equal(new[] { LargeUsb.MiB, 8 * LargeUsb.GiB, LargeUsb.MiB + 8 * LargeUsb.GiB, 56 * LargeUsb.GiB - LargeUsb.MiB }, LargeUsb.Plan(large));
            BootMedia.ValidateUsb(large, new[] { 0 });
            // A second argument listing 3, the stick's own number, is refused; one listing only 0
            // is accepted.
            Assert.Throws<IOException>(() => BootMedia.ValidateUsb(large, new[] { 3 }));
            // A 2 GiB stick and a stick marked System are both refused.
            Assert.Throws<IOException>(() => BootMedia.ValidateUsb(Usb(2 * LargeUsb.GiB), new int[0]));
            RescueUsb system = Usb(16 * LargeUsb.GiB); system.System = true;
            Assert.Throws<IOException>(() => BootMedia.ValidateUsb(system, new int[0]));

            // The split stick: an 8 GiB boot partition and the data partition right after it.
            long[] plan = LargeUsb.Plan(large);
            RescueUsb boot = Usb(64 * LargeUsb.GiB, 2), data = Usb(64 * LargeUsb.GiB, 2);
            boot.PartitionSize = plan[1];
            // The data partition is partition 2 on the same disk, at plan[2] with size plan[3],
            // with its own letter and volume id.
            data.PartitionNumber = 2; data.PartitionOffset = plan[2]; data.PartitionSize = plan[3]; data.Letter = "F:"; data.VolumeId = boot.VolumeId.Replace("0a1b", "9f8e");
            boot.DataPartition = data;
            Assert.True(LargeUsb.Fits(boot, data));
            BootMedia.ValidateUsb(boot, new int[0]);
            var layout = new List<UsbPartition> { new UsbPartition { Offset = plan[0], Size = plan[1] }, new UsbPartition { Offset = plan[2], Size = plan[3] } };
            // CheckLayout accepts partitions that match the plan exactly; 1 MiB less on the data
            // partition throws.
            LargeUsb.CheckLayout(layout, plan);
            layout[1].Size -= LargeUsb.MiB;
            Assert.Throws<IOException>(() => LargeUsb.CheckLayout(layout, plan));
        }

        [Fact]
        public void TheLauncherReadsEveryBootChoiceTheBuilderWrites()
        {
            // The launcher and the builder share the record names.
            Assert.Equal(LauncherChoice.Record, BootChoice.Record);
            Assert.Equal(LauncherChoice.PreviousRecord, BootChoice.PreviousRecord);
            string file = Path.Combine(Programs.TempFolder(), "launch.env");
            foreach (string choice in new[] { "picker", "recovery", "password", "files", "disks" })
            {
                // Create writes a choice; the launcher's Consume returns it and then leaves the
                // file reading "picker", so each choice is used once.
                File.WriteAllBytes(file, BootChoice.Create(choice));
                Assert.Equal(choice, LauncherChoice.Consume(file));
                Assert.Equal("picker", BootChoice.Read(File.ReadAllBytes(file)));
            }
        }

        [Fact]
        public void CleanBuildDiskIsReadBackAndItsResultChecked()
        {
            string folder = Programs.TempFolder(), image = Path.Combine(folder, "return.img"), nonce = Guid.NewGuid().ToString("N");
            string driver = Path.Combine(folder, "storage.inf");
            File.WriteAllText(driver, "[Version]\r\n");
            // Guest returns the script for the clean build and, through steps, the step ids whose
            // results it reports.
            string guest = CleanWinPe.Guest(nonce, new[] { "storage.inf" }, out string[] steps);
            Assert.Contains("set NONCE=" + nonce, guest);
            // The driver is added as step D001 from the StorageDrivers folder under %SRC%.
            Assert.Contains("call :run D001 /Image:V:\\mount /Add-Driver /Driver:\"%SRC%\\StorageDrivers\\storage.inf\"", guest);

            // What the guest leaves on the result disk, written with mtools as another FAT32 writer.
            CleanVmDisk.Create(image, 1L << 30, "RETURN.TAG", nonce);
            File.WriteAllText(Path.Combine(folder, "STATUS.TXT"), "COMPLETED\r\n");
            File.WriteAllText(Path.Combine(folder, "STEPS.TXT"), string.Join("\r\n", steps.Select(s => s + "=0")) + "\r\n");
            foreach (string command in new[] { "mmd ::INF", "mcopy storage.inf ::INF/oem-storage.inf", "mcopy STATUS.TXT STEPS.TXT ::" })
            {
                // mtools reaches the FAT32 volume at offset 1M inside return.img;
                // MTOOLS_SKIP_CHECK turns off mtools' disk-geometry sanity checks.
                var start = new ProcessStartInfo(command.Split(' ')[0], "-i return.img@@1M " + command.Substring(command.IndexOf(' '))) { WorkingDirectory = folder, UseShellExecute = false };
                start.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
                using (var p = Process.Start(start)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            }
            string result = Path.Combine(folder, "results");
            using (var disk = new CleanVmDisk(image))
            {
                Assert.Equal(nonce, disk.Text("RETURN.TAG"));
                // Extract copies the disk's files, such as INF/oem-storage.inf, STATUS.TXT and
                // STEPS.TXT, into results.
                disk.Extract(result);
            }
            // 128L << 20 gives BOOT.WIM a length of 128 MiB, which the validation accepts here.
            using (var wim = File.Create(Path.Combine(result, "BOOT.WIM"))) wim.SetLength(128L << 20);
            CleanWinPe.ValidateResult(result, nonce, steps, new[] { driver });
            // One step, P003, reporting 87 instead of 0 makes the result invalid.
            File.WriteAllText(Path.Combine(result, "STEPS.TXT"), string.Join("\r\n", steps.Select(s => s + (s == "P003" ? "=87" : "=0"))));
            Assert.Throws<IOException>(() => CleanWinPe.ValidateResult(result, nonce, steps, new[] { driver }));
        }
    }
}
