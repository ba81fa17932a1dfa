/*
 * Checks the recovery engine against the shared test disk and against small images: what a scan
 * returns, how sessions and health results are saved and read back, and how selections are
 * exported or refused. It also checks how disk imaging pauses and resumes. StandardScan runs one
 * standard scan for the class through xUnit's class fixture, and most tests read its catalog.
 * Tests that need another mode, or that change an image, make their own scan or image, so the
 * shared results stay as they were. CutShort gives the imaging tests a source and a paused copy to
 * resume from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlleZa.Tests
{
    /// One Standard scan of the test disk, shared by the jobs that work on its results.
    public sealed class StandardScan
    {
        /// <summary>
        /// The scan runs when xUnit builds the fixture, once for all tests in EngineTests, with
        /// file records on and thorough off.
        /// </summary>
        public readonly RecoverySession Session = DiskImages.Scan(DiskImages.Disk.Value, true, false);
        /// <summary>
        /// Re-reads the catalog from the session folder on every access, so later changes on disk
        /// show up.
        /// </summary>
        public Catalog Catalog => Catalog.Read(Session.Folder, false);
        /// <summary>
        /// Single throws when no file, or more than one, has that original path, so each expected
        /// path has to be unique in the scan.
        /// </summary>
        public RecoveredFile Named(string original) => Catalog.Files.Single(f => f.OriginalPath == original);
    }

    public class EngineTests : IClassFixture<StandardScan>
    {
        readonly StandardScan scan;
        public EngineTests(StandardScan scan) { this.scan = scan; }

        [Fact]
        public void StandardScanReturnsNamedFilesWithTheirFoldersAndThePhotoRecFiles()
        {
            Assert.Equal("Completed", scan.Session.Status);
            var files = scan.Catalog.Files;
            foreach (var expected in DiskImages.Files)
                Assert.Equal(expected.Value, File.ReadAllBytes(scan.Named(expected.Key).Path));
            // A deleted FAT entry loses its first character, so the scan reports GONE.TXT as
            // _ONE.TXT.
            var deleted = scan.Named(@"FAT16-volume-1048576\_ONE.TXT");
            Assert.StartsWith("Deleted record", deleted.State);
            Assert.Equal(DiskImages.Deleted, File.ReadAllBytes(deleted.Path));
            // Deleted ext inodes are searched only in thorough mode.
            Assert.DoesNotContain(files, f => f.Name == "gone.txt");
            Assert.Contains(files, f => f.Method == "Deep scan");
            // The exFAT volume at 8 MiB holds no files, so this log line is the only sign that it
            // was found.
            Assert.Contains("exFAT at byte 8388608", File.ReadAllText(Path.Combine(scan.Session.Folder, "records.log")));
        }

        [Fact]
        public void ThoroughScanFindsDeletedExtFilesAndCarvesContents()
        {
            // A separate scan with thorough on, so the fixture's standard results are not reused
            // here.
            var session = DiskImages.Scan(DiskImages.Disk.Value, true, true);
            var files = Catalog.Read(session.Folder, false).Files;
            var gone = files.Single(f => f.OriginalPath == @"EXT4-volume-6291456\gone.txt");
            Assert.Equal("EXT deleted records", gone.Method);
            Assert.StartsWith("Deleted record", gone.State);
            Assert.Equal(DiskImages.Deleted, File.ReadAllBytes(gone.Path));
            // Each carved file has to be found by its contents, typed as the uppercased key and
            // with exactly its bytes, so its end must be found rather than padded out to the
            // 4096-byte slot.
            foreach (var carved in DiskImages.Carved)
                Assert.Contains(files, f => f.Method == "Checked contents" && f.Name.StartsWith("Found-") && f.Type == carved.Key.ToUpperInvariant() && File.ReadAllBytes(f.Path).SequenceEqual(carved.Value));
        }

        [Fact]
        public void ContentScanRunsOnlyThePhotoRecStage()
        {
            var session = DiskImages.Scan(DiskImages.Disk.Value, false, false);
            Assert.Equal("Completed", session.Status);
            // With file records off, the named-file stage is dropped, so every result comes from
            // the deep scan.
            Assert.Equal("Deep content only", session.ScanMethod);
            var files = Catalog.Read(session.Folder, false).Files;
            Assert.NotEmpty(files);
            Assert.All(files, f => Assert.Equal("Deep scan", f.Method));
        }

        [Fact]
        public void SavedScanReadsBackWithItsFiles()
        {
            // Loads the saved session from its XML instead of using the live object, and its file
            // list has to match the fixture's path for path.
            var session = RecoverySession.Load(Path.Combine(scan.Session.Folder, "session.xml"));
            Assert.Equal("Completed", session.Status);
            var files = Catalog.Read(session.Folder, false).Files;
            Assert.Equal(scan.Catalog.Files.Select(f => f.Path).OrderBy(p => p), files.Select(f => f.Path).OrderBy(p => p));
            // Location is the path within the volume, without the volume name that OriginalPath
            // begins with.
            Assert.Contains(files, f => f.OriginalPath == @"EXT4-volume-6291456\docs\deep\notes.txt" && f.Location == @"docs\deep\notes.txt");
        }

        [Fact]
        public void HealthChecksAreSavedAndDroppedWhenTheCopyChanges()
        {
            // Copies in a folder of their own, so the shared scan keeps no health results.
            string folder = Programs.TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "named.1"));
            foreach (var name in new[] { @"NTFS-volume-4194304\report.docx", @"NTFS-volume-4194304\zeros.bin" })
                File.Copy(scan.Named(name).Path, Path.Combine(folder, "named.1", Path.GetFileName(scan.Named(name).Path)));
            var copies = Catalog.Read(folder, false).Files;
            // Checks each copy and records its health on the file object before the results are
            // saved.
            foreach (var file in copies) HealthStore.Set(file, FileHealth.Check(file.Path, CancellationToken.None));
            Assert.Equal("Structure checked", copies.Single(f => f.Name == "report.docx").Health);
            Assert.Equal("All zeros", copies.Single(f => f.Name == "zeros.bin").Health);
            HealthStore.Save(folder, copies);
            // A fresh read shows both results, so Save wrote them to the folder.
            Assert.Equal(new[] { "All zeros", "Structure checked" }, Catalog.Read(folder, false).Files.Select(f => f.Health).OrderBy(h => h));
            // Appending changes the file's size and contents, so the stored result no longer
            // applies and the next read reports no health for that file.
            File.AppendAllText(Path.Combine(folder, "named.1", "zeros.bin"), "changed");
            Assert.Null(Catalog.Read(folder, false).Files.Single(f => f.Name == "zeros.bin").Health);
        }

        [Fact]
        public void SelectedFilesAreSavedToAnotherDeviceUnderTheirPaths()
        {
            // /dev/shm is a memory file system on a different device from the scan's temporary
            // folder; the folder is removed in finally even when an assertion fails.
            string destination = Path.Combine("/dev/shm", "alleza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(destination);
            try
            {
                // Files without an original path are left out, so Copied has to equal the number
                // of named files.
                var named = scan.Catalog.Files.Where(f => f.OriginalPath != null).ToList();
                var result = SelectionExporter.Save(scan.Session, named, destination, null, CancellationToken.None);
                Assert.Empty(result.Errors);
                Assert.Equal(named.Count, result.Copied);
                // Each file has to land under the result folder at its original path, with
                // backslashes turned into '/' for this file system.
                foreach (var expected in DiskImages.Files)
                    Assert.Equal(expected.Value, File.ReadAllBytes(Path.Combine(result.Folder, expected.Key.Replace('\\', '/'))));
                Assert.True(File.Exists(Path.Combine(result.Folder, "save-report.txt")));
            }
            finally { Directory.Delete(destination, true); }
        }

        [Fact]
        public void SavingIsRefusedInsideTheScanAndOnTheSourceDisk()
        {
            var files = scan.Catalog.Files.Where(f => f.OriginalPath != null).ToList();
            string inside = Path.Combine(scan.Session.Folder, "inside");
            Directory.CreateDirectory(inside);
            // Saving into the scan's own folder is refused with an IOException.
            Assert.Contains("outside the scan cache", Assert.Throws<IOException>(() => SelectionExporter.Save(scan.Session, files, inside, null, CancellationToken.None)).Message);
            // A physical source on the disk that holds the destination.
            string destination = Programs.TempFolder();
            // A hand-made session whose source is the physical drive that holds destination, using
            // the single drive number Safety reports for it.
            var disk = new RecoverySession { Version = "2", Status = "Completed", Folder = scan.Session.Folder, SourcePath = @"\\.\PHYSICALDRIVE" + Safety.PhysicalDisks(destination).Single() };
            Assert.Contains("source physical drive", Assert.Throws<IOException>(() => SelectionExporter.Save(disk, files, destination, null, CancellationToken.None)).Message);
            // The refusal has to come before any file or folder is created.
            Assert.Empty(Directory.GetFileSystemEntries(destination));
            // An image source with no recorded device identity is refused as well.
            var image = new RecoverySession { Version = "2", Status = "Completed", Folder = scan.Session.Folder, SourcePath = "/images/disk.img" };
            Assert.Contains("missing its original device identity", Assert.Throws<IOException>(() => SelectionExporter.Save(image, files, destination, null, CancellationToken.None)).Message);
        }

        /// <summary>
        /// Runs an imaging job with the tests' base directory; new jobs pass a parent folder, and
        /// resumed jobs pass the paused job's image.xml.
        /// </summary>
        static ImageCopyResult Image(RecoverySource source, string parent, string resume, Action<ImageProgress> progress = null, CancellationToken token = default(CancellationToken))
            => DiskImaging.Run(source, parent, resume, AppDomain.CurrentDomain.BaseDirectory, token, progress);

        static (RecoverySource Source, ImageCopyResult Paused) CutShort()
        {
            string image = Path.Combine(Programs.TempFolder(), "source.img");
            // A 9 MiB file whose byte i is (i × 7 + i / 4099) cast to a byte, so blocks differ and
            // a misplaced block would not match; byte 4099, for example, is 28693 + 1 = 28694,
            // which becomes 22.
            File.WriteAllBytes(image, Enumerable.Range(0, 9 << 20).Select(i => (byte)(i * 7 + i / 4099)).ToArray());
            var source = RecoverySource.Image(image);
            using (var stop = new CancellationTokenSource())
            {
                // Cancels at the first progress report, so the job stops with whatever it has
                // copied so far.
                var paused = Image(source, Programs.TempFolder(), null, p => stop.Cancel(), stop.Token);
                Assert.Equal("Image paused", paused.Status);
                return (source, paused);
            }
        }

        [Fact]
        public void ImagingStopsAndResumesToAByteIdenticalCopy()
        {
            var (source, paused) = CutShort();
            // The pause lands at 4 MiB of the 9 MiB source.
            Assert.Equal(4L << 20, paused.Copied);
            var done = Image(source, null, Path.Combine(paused.Folder, "image.xml"));
            Assert.Equal("Image complete", done.Status);
            // After resuming, disk.img has to equal the source byte for byte.
            Assert.Equal(File.ReadAllBytes(source.Path), File.ReadAllBytes(Path.Combine(paused.Folder, "disk.img")));
            Assert.True(File.Exists(Path.Combine(paused.Folder, "image-report.txt")));
        }

        [Fact]
        public void ResumeRefusesAChangedJournalOrImage()
        {
            var (source, paused) = CutShort();
            string journal = Path.Combine(paused.Folder, "blocks.map"), partial = Path.Combine(paused.Folder, "disk.img.partial");
            byte[] original = File.ReadAllBytes(partial);
            // Flipping one bit of byte 100 changes a block of the partial image that the journal
            // already records, and resume has to notice.
            byte[] changed = (byte[])original.Clone(); changed[100] ^= 1;
            File.WriteAllBytes(partial, changed);
            var refused = Image(source, null, Path.Combine(paused.Folder, "image.xml"));
            Assert.Equal("Image needs attention", refused.Status);
            Assert.Contains("block has changed", refused.Detail);
            // The image is restored first, so the next refusal can only come from the journal.
            File.WriteAllBytes(partial, original);
            // Flips a bit 40 bytes from the end of the journal so that its checksum no longer
            // matches.
            byte[] records = File.ReadAllBytes(journal); records[records.Length - 40] ^= 1; File.WriteAllBytes(journal, records);
            Assert.Contains("checksum", Image(source, null, Path.Combine(paused.Folder, "image.xml")).Detail);
        }

        static List<RecoveredFile> Records(string image, bool thorough)
        {
            string folder = Programs.TempFolder();
            // Runs only the metadata stage, with no deep scan, into a fresh folder.
            MetadataRecovery.Run(RecoverySource.Image(image), folder, "All files", CancellationToken.None, null, thorough);
            return Catalog.Read(folder, false).Files;
        }

        [Fact]
        public void DeletedExtFilesWhoseBlocksWereReusedAreNotReturned()
        {
            string image = DiskImages.Ext4(Programs.TempFolder());
            // later.txt gets the first free block, the one gone.txt held.
            DiskImages.Tool("debugfs", "-w -R \"fallocate /later.txt 0 0\" \"" + image + "\"");
            // Even in thorough mode, a deleted inode whose block is now in use has to be left out.
            Assert.DoesNotContain(Records(image, true), f => f.Name == "gone.txt");
        }

        [Fact]
        public void ExtInodesFailingTheirChecksumAreRejectedNotCopied()
        {
            string image = DiskImages.Ext4(Programs.TempFolder());
            // "Inode 14 is part of block group 0 located at block 37, offset 0x0500"
            var at = System.Text.RegularExpressions.Regex.Match(DiskImages.Tool("debugfs", "-R \"imap /docs/deep/notes.txt\" \"" + image + "\""), @"block (\d+), offset 0x([0-9a-f]+)");
            using (var file = new FileStream(image, FileMode.Open))
            {
                // Blocks are 1024 bytes, as set in Ext4; with the sample output, the position is
                // 37 × 1024 + 0x500 + 8 = 39176, a byte inside the inode.
                file.Position = long.Parse(at.Groups[1].Value) * 1024 + Convert.ToInt64(at.Groups[2].Value, 16) + 8;
                // Changing one byte without updating the inode's checksum has to make the engine
                // reject that inode, so notes.txt is missing even from a standard run.
                file.WriteByte(0x5A);
            }
            Assert.DoesNotContain(Records(image, false), f => f.Name == "notes.txt");
        }
    }
}
