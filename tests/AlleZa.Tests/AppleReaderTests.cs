/*
 * Drives the Apple reader form's private steps through reflection on an STA thread of its own,
 * then checks the form's file list, path box and status label. WithReader creates and shows the
 * form. Step invokes a private method, then Wait pumps window messages and the queued await
 * continuations until the form's busy flag clears. Answer fills a modal dialog from a timer that
 * ticks inside the dialog's own message loop. Each test first builds a disk image with known
 * contents for the reader to open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlleZa.Tests
{
    /// The Apple Drive Reader's own steps (Discover, OpenVolume, Browse, Copy), called on its form
    /// through reflection as the App's reader test does, against images made here.
    // Forms made in the test process share Mono's one synchronization-context setting: one at a time.
    [Collection("Windows Forms")]
    public class AppleReaderTests
    {
        /// <summary>
        /// Instance-only, non-public lookup, because every member the tests touch is a private
        /// field or method of the form; a renamed or public member makes GetField or GetMethod
        /// return null and the test fails with a null reference.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Set by WithReader on the UI thread and read by every helper, so it is only valid inside
        /// the steps passed to WithReader.
        /// </summary>
        Form form;
        readonly Pump pump = new Pump();

        // Mono's WindowsFormsSynchronizationContext posts to the first thread that ever made one, so
        // the form's await continuations are queued here instead and run by Wait on the form's thread.
        sealed class Pump : SynchronizationContext
        {
            /// <summary>
            /// Filled from any thread that posts and drained only by Wait, so the continuations run
            /// on the thread that calls Wait.
            /// </summary>
            internal readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue(() => d(state));
        }

        /// <summary>
        /// Reads a private field of the live form by name and casts it to T; a wrong type throws
        /// InvalidCastException.
        /// </summary>
        T Field<T>(string name) => (T)form.GetType().GetField(name, Private).GetValue(form);

        // Calls a step and pumps messages until the reader run it started has ended.
        object Step(string method, params object[] args)
        {
            // Invoke returns the method's own return value, so a step that returns data, such as
            // Request, hands it straight back to the test.
            object result = form.GetType().GetMethod(method, Private).Invoke(form, args);
            Wait();
            return result;
        }

        void Wait()
        {
            // Busy is checked before each pass, so a step that finished synchronously returns at
            // once. At the two-minute deadline the loop simply stops, and the assertions that
            // follow report the failure.
            for (var deadline = DateTime.UtcNow.AddMinutes(2); Field<bool>("busy") && DateTime.UtcNow < deadline; Thread.Sleep(10))
            {
                // DoEvents runs queued window messages and timer ticks. Emptying the pump queue
                // afterwards lets the form's awaits continue and eventually clear busy.
                Application.DoEvents();
                while (pump.Queue.TryDequeue(out Action next)) next();
            }
        }

        string[] Names() => Field<ListView>("files").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        string Status() => Field<Label>("status").Text;

        // Answers the next dialog that matches, as the user would, while the form waits on it.
        static void Answer(Func<Form, bool> match, Action<Form> fill)
        {
            // A Windows Forms timer ticks on the thread running the message loop, so while the
            // form sits in ShowDialog the tick runs inside that dialog's nested loop; Answer must
            // therefore be called before the step that opens the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (dialog == null) return;
                // Disposing the timer first makes the answer fire only once, and setting
                // DialogResult on a modal form closes it and returns OK to the caller.
                timer.Dispose(); fill(dialog); dialog.DialogResult = DialogResult.OK;
            };
            timer.Start();
        }

        // Runs the steps on a UI thread of their own with the reader form shown.
        void WithReader(Action steps)
        {
            Exception failure = null;
            var thread = new Thread(() => {
                // With AutoInstall left on, creating the form would install a
                // WindowsFormsSynchronizationContext over the pump; the finally restores the
                // process-wide setting for later tests.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(pump);
                try {
                    // The true argument lets Activator use a non-public constructor, and disposing
                    // the form when the steps end closes it before the thread exits.
                    using (form = (Form)Activator.CreateInstance(Type.GetType("AppleReader, MB.AppleReader"), true)) { form.Show(); steps(); }
                } catch (Exception e) { failure = e; }
                finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
            });
            // Forms need a single-threaded apartment. Join blocks the test thread until every step
            // has run, and a captured exception is rethrown here so xUnit records it as the test's
            // failure.
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
            if (failure != null) throw failure;
        }

        [Fact]
        public void OpensAnHfsImageBrowsesAndCopiesFilesAndFoldersByteForByte()
        {
            string work = Programs.TempFolder(), source = Path.Combine(work, "source"), image = Path.Combine(work, "mac.img"), destination = Path.Combine(work, "export");
            Directory.CreateDirectory(Path.Combine(source, "Docs", "Sub")); Directory.CreateDirectory(destination);
            // Seed 7 makes the 300000 random bytes identical on every run, and deep.bin holds them
            // reversed so the two binary files differ.
            var random = new Random(7); byte[] data = new byte[300000]; random.NextBytes(data);
            File.WriteAllBytes(Path.Combine(source, "top.bin"), data);
            File.WriteAllText(Path.Combine(source, "Docs", "report.txt"), "quarterly report");
            File.WriteAllBytes(Path.Combine(source, "Docs", "Sub", "deep.bin"), data.Reverse().ToArray());
            DiskImages.Tool("python3", "\"" + Programs.Bin("make_hfsplus.py") + "\" \"" + source + "\" \"" + image + "\" --label Test");
            WithReader(() => {
                Step("Discover", image);
                Assert.Equal("Test · HFS+", Field<ComboBox>("volumes").SelectedItem.ToString());
                // The password dialog's secret goes into the requests sent to the reader.
                Answer(f => f.Text == "Unlock / open volume", f => f.Controls.Find("volumeSecret", true).Single().Text = "s3cret");
                Step("OpenVolume", true);
                // Request returns the dictionary it would send, so its password entry shows that
                // the dialog's text reached the reader.
                Assert.Equal("s3cret", ((Dictionary<string, object>)Step("Request", "list"))["password"]);
                Assert.Equal(new[] { "Docs", "top.bin" }, Names());
                Step("Browse", "/Docs");
                Assert.Equal(new[] { "Sub", "report.txt" }, Names());
                Field<Button>("up").PerformClick(); Wait();
                Assert.Equal("/", Field<TextBox>("path").Text);
                // Selecting both Docs and top.bin means Copy has to walk Docs and Docs/Sub, which
                // gives three files in all.
                foreach (ListViewItem item in Field<ListView>("files").Items) item.Selected = true;
                // The folder picker appears as a form of type DialogForm whose private owner field
                // holds the FolderBrowserDialog; its SelectedPath is set before OK.
                Answer(f => f.GetType().Name == "DialogForm", f => ((FolderBrowserDialog)f.GetType().GetField("owner", Private).GetValue(f)).SelectedPath = destination);
                Step("Copy");
                Assert.StartsWith("Copied 3 files; skipped 0", Status());
            });
            // Copy writes into one new folder under destination. Each source file is compared with
            // the file at the same relative path there, and the count of 3 rules out extra files.
            string export = Directory.GetDirectories(destination).Single();
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(export + file.Substring(source.Length)));
            Assert.Equal(3, Directory.GetFiles(export, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void OpensTheVolumeOfAnEmptyApfsContainer()
        {
            string image = Path.Combine(Programs.TempFolder(), "apfs.img");
            // SetLength gives mkapfs a file of 600 << 20 = 629145600 bytes without writing any
            // data; the image is deleted afterwards because of its size.
            using (var file = File.Create(image)) file.SetLength(600L << 20);
            DiskImages.Tool("mkapfs", "-L Data \"" + image + "\"");
            WithReader(() => {
                Step("Discover", image);
                Assert.Equal("Data · APFS", Field<ComboBox>("volumes").SelectedItem.ToString());
                Step("OpenVolume", false);
                // hasListing set with no names shows that an empty root was listed, rather than
                // the open failing.
                Assert.True(Field<bool>("hasListing"));
                Assert.Empty(Names());
            });
            File.Delete(image);
        }

        [Fact]
        public void AnEngineErrorReplyIsShownInTheStatusLine()
        {
            string image = Path.Combine(Programs.TempFolder(), "blank.img");
            // One MiB of zeros holds no volume, so Discover has to fail with the engine's message
            // in the status line.
            File.WriteAllBytes(image, new byte[1 << 20]);
            WithReader(() => {
                Step("Discover", image);
                Assert.Equal("No APFS or HFS+ volume was found in this source.", Status());
                Assert.True(Field<bool>("operationError"));
                Assert.Empty(Field<ComboBox>("volumes").Items);
            });
        }
    }
}
