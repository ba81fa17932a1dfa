/*
 * Tests the file copy job and the browser panes of the file manager window. Each test builds a
 * small tree in a fresh temporary folder and copies it through a helper that always passes the
 * same two items, the docs folder and c.txt. The conflict callback receives a target path that
 * already exists and returns whether to skip it, replace it or stop the job. The window tests show
 * a real form and poll its message loop until background work has finished, because that work
 * resumes on the window thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DalleZa;
using Xunit;

namespace AlleZa.Tests
{
    // Forms made in the test process share Mono's one synchronization-context setting: one at a time.
    [Collection("Windows Forms")]
    public class FileManagerTests
    {
        /// <summary>
        /// Fixed UTC write time given to every source file, so that a copy which keeps timestamps
        /// can be compared to it exactly.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);

        // source/docs/{a.txt, deep/b.bin (2.5 MiB: three chunks)}, source/c.txt
        static string Source()
        {
            string source = Programs.TempFolder();
            Directory.CreateDirectory(Path.Combine(source, "docs", "deep"));
            File.WriteAllText(Path.Combine(source, "docs", "a.txt"), "alpha");
            // The content is i * 7 cut to a byte rather than all zeros, so the byte comparison
            // checks real data.
            File.WriteAllBytes(Path.Combine(source, "docs", "deep", "b.bin"), Enumerable.Range(0, 2621440).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(Path.Combine(source, "c.txt"), "gamma");
            // Stamps are set after every file has been written, since writing a file changes its
            // write time.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) File.SetLastWriteTimeUtc(file, Stamp);
            return source;
        }

        /// <summary>
        /// Copying docs and c.txt gives three files (a.txt, b.bin, c.txt) and two folders (docs,
        /// docs/deep), all under the destination with their own names.
        /// </summary>
        static CopyResult Copy(string source, string destination, Func<string, ConflictChoice> conflict, CancellationToken token = default(CancellationToken), Action<CopyProgress> progress = null)
        {
            return FileCopy.Run(new[] { Path.Combine(source, "docs"), Path.Combine(source, "c.txt") }, destination, token, conflict, progress);
        }

        /// <summary>
        /// Makes a symbolic link with the system ln command and waits for it to finish before the
        /// test goes on.
        /// </summary>
        static void Link(string target, string link) { Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit(); }

        [Fact]
        public void CopiesAFolderTreeByteForByteAndKeepsTimestamps()
        {
            string source = Source(), destination = Programs.TempFolder();
            // The destination is empty, so any call to the conflict callback fails the test.
            var result = Copy(source, destination, target => throw new InvalidOperationException("no conflict expected"));
            Assert.Equal("Copy complete: 3 files, 2 folders, 0 skipped, 0 errors.", result.ToString());
            // b.bin's 2621440 bytes plus five each for "alpha" and "gamma".
            Assert.Equal(2621440 + 10, result.Bytes);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The copies keep their paths relative to the source, so replacing the source
                // prefix with the destination gives each copy's path.
                string copy = destination + file.Substring(source.Length);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
                Assert.Equal(Stamp, File.GetLastWriteTimeUtc(copy));
            }
            Assert.Empty(Directory.GetFiles(destination, "*.partial", SearchOption.AllDirectories));
        }

        [Fact]
        public void ExistingFilesAreSkippedReplacedOrStopTheCopy()
        {
            string source = Source(), destination = Programs.TempFolder();
            // The first copy goes into an empty folder, so the null conflict callback is never
            // needed.
            Copy(source, destination, null);
            string a = Path.Combine(destination, "docs", "a.txt");
            File.WriteAllText(a, "changed");

            var asked = new List<string>();
            var skipped = Copy(source, destination, target => { asked.Add(target); return ConflictChoice.Skip; });
            // Only the three files ask; folders that already exist are entered without asking and
            // still count as two.
            Assert.Equal(3, asked.Count);
            Assert.Contains(a, asked);
            Assert.Equal("Copy complete: 0 files, 2 folders, 3 skipped, 0 errors.", skipped.ToString());
            Assert.Equal("changed", File.ReadAllText(a));

            var replaced = Copy(source, destination, target => ConflictChoice.Replace);
            Assert.Equal(3, replaced.Files);
            Assert.Equal("alpha", File.ReadAllText(a));
            // A replaced file takes the source's write time, not the time it was rewritten.
            Assert.Equal(Stamp, File.GetLastWriteTimeUtc(a));

            var stopped = Copy(source, destination, target => ConflictChoice.Cancel);
            Assert.True(stopped.Cancelled);
            Assert.Equal(0, stopped.Files);
        }

        [Fact]
        public void LinksAndCopiesIntoTheSourceAreRefused()
        {
            string source = Source(), destination = Programs.TempFolder();
            Link(Path.Combine(source, "c.txt"), Path.Combine(source, "docs", "link.txt"));
            var result = Copy(source, destination, null);
            // The link is counted as a failure and reported in the single detail line, while the
            // rest of the tree still copies.
            Assert.Equal(1, result.Failed);
            Assert.Contains("Links and junctions are not followed", result.Details.Single());
            Assert.False(File.Exists(Path.Combine(destination, "docs", "link.txt")));

            string linked = Path.Combine(Programs.TempFolder(), "linked");
            Link(destination, linked);
            // A destination reached through a link is refused outright with an exception, as is
            // one inside the source.
            Assert.Throws<IOException>(() => Copy(source, linked, null));
            Assert.Contains("inside it", Assert.Throws<IOException>(() => Copy(source, Path.Combine(source, "docs", "deep"), null)).Message);
        }

        [Fact]
        public void CancelDuringAFileStopsTheJobAndRemovesThePartialFile()
        {
            string source = Source(), destination = Programs.TempFolder();
            var cancel = new CancellationTokenSource();
            // Only b.bin is larger than 2000000 bytes, so the cancel happens during that file and
            // not during the five-byte ones.
            var result = Copy(source, destination, null, cancel.Token, progress => { if (progress.FileLength > 2000000) cancel.Cancel(); });
            Assert.True(result.Cancelled);
            Assert.False(File.Exists(Path.Combine(destination, "docs", "deep", "b.bin")));
            Assert.Empty(Directory.GetFiles(destination, "*.partial", SearchOption.AllDirectories));
        }

        /// <summary>
        /// Processes window messages until the condition holds or 30 seconds pass, and then returns
        /// either way, so the assertion that follows decides.
        /// </summary>
        static void Pump(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(30); while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(5); } }

        /// <summary>
        /// Every control under c at any depth, each parent before its children.
        /// </summary>
        static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

        [Fact]
        public void ClosingTheWindowDuringACopyClosesItOnceTheCopyHasStopped()
        {
            string source = Programs.TempFolder(), destination = Programs.TempFolder();
            // A 1 GiB file, so the copy is still running when the window is asked to close.
            using (var f = File.Create(Path.Combine(source, "big.bin"))) f.SetLength(1L << 30);
            var form = new FileManagerForm();
            form.Show();
            var left = Descendants(form).OfType<BrowserPane>().First();
            Func<string, Button> button = text => Descendants(form).OfType<Button>().Single(b => b.Text == text);
            // Waits until both panes have loaded their first folder, so that opening a folder
            // afterwards is not overtaken by that first load.
            Pump(() => Descendants(form).OfType<BrowserPane>().All(p => p.Folder != null));
            var open = left.Open(source); Pump(() => open.IsCompleted);
            left.Files.Items[0].Selected = true; button("Copy").PerformClick();
            open = left.Open(destination); Pump(() => open.IsCompleted);
            button("Paste").PerformClick();
            form.Close();
            // Close does not dispose the form while the copy is running; disposal comes only after
            // the copy has stopped.
            Assert.False(form.IsDisposed);
            Pump(() => form.IsDisposed);
            Assert.True(form.IsDisposed);
            // Nothing of the interrupted copy is left behind, neither a finished file nor a
            // partial one.
            Assert.Empty(Directory.GetFiles(destination, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void PaneListsAFolderFoldersFirstWithLinksMarked()
        {
            string source = Source();
            Link(Path.Combine(source, "docs"), Path.Combine(source, "b-link"));
            var messages = new List<string>();
            using (var pane = new BrowserPane("Left", p => { }, messages.Add, () => { }, () => { }))
            {
                // Open resumes on the window thread, as in the program, so the test pumps its messages.
                var open = pane.Open(source);
                while (!open.IsCompleted) Application.DoEvents();
                Assert.Equal(source, pane.Folder);
                // b-link sorts before c.txt but after docs, so the folder comes first. The link is
                // listed and marked, and c.txt shows its five-byte size.
                Assert.Equal(new[] { "docs|Folder", "b-link|Link (skipped)", "c.txt|5 B" }, pane.Files.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text));
                Assert.Equal("3 items · " + source, messages.Last());
                // Row 2 is c.txt, and Selection returns the full path of each selected row.
                pane.CreateControl(); pane.Files.Items[2].Selected = true;
                Assert.Equal(new[] { Path.Combine(source, "c.txt") }, pane.Selection());
            }
        }
    }
}
