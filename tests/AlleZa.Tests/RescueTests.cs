using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlleZa.Tests
{
    /// The Rescue program's own self-tests, and the Disk Tools jobs under its window.
    public class RescueTests
    {
        static readonly string App = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void SmokeScansAnImageAndCopiesTheSelectedFile()
        {
            string folder = Programs.TempFolder(), report = Path.Combine(folder, "smoke.txt");
            var run = Programs.Run("ZALDAVO.Rescue.exe", "--smoke \"" + DiskImages.Disk.Value + "\" \"" + folder + "\" \"" + report + "\"");
            Assert.False(File.Exists(report + ".error.txt"), File.Exists(report + ".error.txt") ? File.ReadAllText(report + ".error.txt") : "");
            Assert.All(File.ReadAllLines(report), line => Assert.EndsWith(": True", line));
            Assert.Equal(0, run.Code);
        }

        [Theory]
        [InlineData("--layout-test")]
        [InlineData("--folder-picker-test")]
        public void SelfTestPasses(string test)
        {
            string folder = Programs.TempFolder();
            var run = Programs.Run("ZALDAVO.Rescue.exe", test + " \"" + folder + "\"");
            Assert.False(File.Exists(Path.Combine(folder, "FAILED.txt")), File.Exists(Path.Combine(folder, "FAILED.txt")) ? File.ReadAllText(Path.Combine(folder, "FAILED.txt")) : "");
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "RESULT.txt")));
            Assert.Equal(0, run.Code);
        }

        /// An image file can only fail a read here by ending early, as a drive that drops out does:
        /// another program cuts the image short from the progress report, while the scan runs.
        [Fact]
        public void SurfaceScanMapsTheAreaThatCannotBeReadAndStopsOnRepeatedFailures()
        {
            string image = Path.Combine(Programs.TempFolder(), "disk.img"), logs = Path.Combine(Programs.TempFolder(), "logs");
            File.Copy(DiskImages.Disk.Value, image);
            var result = SurfaceScanner.Run(RecoverySource.Image(image), logs, App, CancellationToken.None, r => { if (r.Tested == 4 << 20) DiskImages.Tool("truncate", "-s 6M \"" + image + "\""); });
            Assert.Equal("Completed", result.Status);
            Assert.Equal(13 << 20, result.Tested);
            Assert.Equal(7 << 20, result.Unreadable);
            Assert.True(result.Map.Take(73).All(x => x == 1) && result.Map.Skip(73).All(x => x == 3));
            Assert.EndsWith("Offset\tLength\n" + (6 << 20) + "\t" + (7 << 20) + "\n", File.ReadAllText(Path.Combine(result.Folder, "surface-report.txt")).Replace("\r", ""));
            // Eight whole blocks in a row that give nothing end the scan.
            using (var f = File.Create(image)) f.SetLength(40 << 20);
            result = SurfaceScanner.Run(RecoverySource.Image(image), logs, App, CancellationToken.None, r => { if (r.Tested == 4 << 20) DiskImages.Tool("truncate", "-s 0 \"" + image + "\""); });
            Assert.Equal("Scan stopped", result.Status);
            Assert.Equal(36 << 20, result.Tested);
            Assert.True(File.Exists(Path.Combine(result.Folder, "surface-report.txt")));
        }

        /// chkdsk and the WMI volume list are Windows': here a check goes as far as the refusals
        /// and the drive check that asks WMI, and leaves no report behind.
        [Fact]
        public void DiskCheckRefusesImagesAndUnconfirmedRepairs()
        {
            string logs = Path.Combine(Programs.TempFolder(), "logs");
            var volume = new DiskVolume { Root = "E:", FileSystem = "NTFS" };
            var disk = new RecoverySource { Path = @"\\.\PHYSICALDRIVE1", DiskNumber = 1, Label = "Disk 1", Identity = "disk", Size = 1 << 30 };
            Assert.Contains("image", Assert.Throws<IOException>(() => WindowsDiskCheck.Run(RecoverySource.Image(DiskImages.Disk.Value), volume, DiskCheckMode.CheckOnly, true, logs, App, CancellationToken.None, _ => { })).Message);
            Assert.Contains("Confirm", Assert.Throws<IOException>(() => WindowsDiskCheck.Run(disk, volume, DiskCheckMode.FixFilesystem, false, logs, App, CancellationToken.None, _ => { })).Message);
            Assert.ThrowsAny<Exception>(() => WindowsDiskCheck.Run(disk, volume, DiskCheckMode.RecoverBadClusters, true, logs, App, CancellationToken.None, _ => { }));
            Assert.Empty(Directory.GetDirectories(logs));
        }
    }
}
