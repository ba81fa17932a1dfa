/*
 * Copies a recovery source into an image folder through DiskImaging, or resumes a paused copy from
 * its image.xml. Begin runs DiskImaging.Run on the thread pool, feeding a Progress callback that
 * updates the bar and counters. The cancellation field is both the busy flag and the pause signal.
 * Closing during a run cancels it and defers the close until Begin's finally block. After a run,
 * result decides which buttons are enabled; "Scan this image" appears only for a complete result
 * and hands its path back through SelectedImage. Smoke drives the page without an application loop
 * and compares hashes of the image and its source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlleZa
{
    /// <summary>
    /// Copies a drive or image into a new image folder with DiskImaging, or resumes a saved one
    /// from its image.xml. A finished image can be handed back through SelectedImage for scanning.
    /// </summary>
    public sealed class ImagingWindow : ToolkitPageWindow
    {
        /// <summary>
        /// The source is fixed for the window's lifetime; app is passed through unchanged to
        /// DiskImaging.Run.
        /// </summary>
        readonly RecoverySource source;
        readonly string app;
        readonly TextBlock status, detail, counts;
        readonly ProgressBar progress;
        readonly Button start, resume, stop, use, open;
        /// <summary>
        /// Non-null exactly while imaging runs; Stop and closing pause through it.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Null before the first run, while a new run is in progress, and after a run throws; it
        /// gates Scan this image and Open image folder.
        /// </summary>
        ImageCopyResult result;
        /// <summary>
        /// Set by the Closing handler when a run is active; Begin's finally block closes the window
        /// once the run has returned.
        /// </summary>
        bool closeWhenStopped;

        /// <summary>
        /// Set only by the Scan this image button, together with DialogResult true.
        /// </summary>
        public string SelectedImage { get; private set; }

        public ImagingWindow(Window owner, RecoverySource selected, string directory)
        {
            if (owner != null && owner.IsLoaded) Owner = OwnerFor(owner);
            source = selected; app = directory;
            Title = "Recovery image · MELRORIA"; Width = 780; Height = 560; MinWidth = 640; MinHeight = 470;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            App.StyleDialog(this, OwnerFor(owner));
            var root = new StackPanel { Margin = new Thickness(26) }; Content = root;
            root.Children.Add(BrandIdentity.Header("Recovery image"));
            root.Children.Add(new TextBlock { Text = source.Label + "\nThe source is only read. The image needs room for the whole source on another drive; a paused image resumes from its image.xml.", TextWrapping = TextWrapping.Wrap, Foreground = ToolkitDesign.Muted });
            var panel = new StackPanel();
            status = new TextBlock { Text = "Choose where to save the image", FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            detail = new TextBlock { Text = "Unreadable areas are filled with zeros and listed in image-report.txt.", TextWrapping = TextWrapping.Wrap, Foreground = ToolkitDesign.Muted, Margin = new Thickness(0, 6, 0, 0) };
            progress = new ProgressBar { Height = 7, Maximum = 100, Margin = new Thickness(0, 14, 0, 10) };
            counts = new TextBlock { Text = "Nothing copied yet", FontSize = 12 };
            panel.Children.Add(status); panel.Children.Add(detail); panel.Children.Add(progress); panel.Children.Add(counts);
            var card = ToolkitDesign.Card(panel, new Thickness(18)); card.Margin = new Thickness(0, 16, 0, 0); root.Children.Add(card);
            start = new Button { Content = "Choose folder and start" }; ToolkitDesign.Accent(start);
            resume = new Button { Content = "Resume image…" }; stop = new Button { Content = "Pause" };
            use = new Button { Content = "Scan this image" }; open = new Button { Content = "Open image folder" };
            var back = new Button { Content = "Back" };
            foreach (Button button in new[] { start, resume, stop, use, open, back }) { button.Padding = new Thickness(13, 9, 13, 9); button.Margin = new Thickness(0, 0, 8, 8); }
            foreach (Button button in new[] { resume, stop, use, open, back }) ToolkitDesign.Secondary(button);
            root.Children.Add(ToolkitDesign.ActionBar(start, resume, stop, use, open, back));
            // A null folder means the picker was cancelled, so nothing starts. Passing a folder
            // with no manifest starts a new image.
            start.Click += async (s, e) => { string folder = ChooseFolder(); if (folder != null) await Begin(folder, null); };
            resume.Click += async (s, e) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Image progress record|image.xml", CheckFileExists = true };
                // ShowDialog returns bool?, so only an explicit true resumes; the null folder plus
                // a manifest path selects the resume path in Begin.
                if (dialog.ShowDialog(DialogOwner) == true) await Begin(null, dialog.FileName);
            };
            // Pause only signals the token. Begin's own code re-enables the buttons when the run
            // returns.
            stop.Click += (s, e) => { if (cancellation != null) { cancellation.Cancel(); stop.IsEnabled = false; status.Text = "Pausing after the current block…"; } };
            // The button is enabled only for a complete result, so result is non-null here. When
            // the window was shown as a dialog, setting DialogResult closes it and returns true.
            use.Click += (s, e) => { SelectedImage = result.ImagePath; DialogResult = true; };
            open.Click += (s, e) =>
            {
                // Enabled only when result.Folder existed at the last UpdateControls call.
                try { Process.Start(new ProcessStartInfo("explorer.exe", Format.Quote(result.Folder)) { UseShellExecute = false }); }
                catch (Exception x) { detail.Text = x.Message; }
            };
            back.Click += (s, e) => Close();
            // Closing pauses a running copy first; the committed part stays resumable.
            Closing += (s, e) =>
            {
                if (cancellation == null) return;
                // The close is cancelled for now. Once Begin's finally clears cancellation, its
                // Close call passes this handler because cancellation is null.
                e.Cancel = true; closeWhenStopped = true; cancellation.Cancel();
                status.Text = "Pausing after the current block…";
            };
            WorkRunning = () => cancellation != null;
            UpdateControls();
        }

        string ChooseFolder()
        {
            // A WinForms folder picker, disposed after use; any answer other than OK yields null.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Save the image on a different physical drive from the source.", ShowNewFolderButton = true })
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        void UpdateControls()
        {
            bool idle = cancellation == null;
            start.IsEnabled = resume.IsEnabled = idle;
            stop.IsEnabled = !idle;
            use.IsEnabled = idle && result != null && result.Complete;
            // Directory.Exists is checked only when controls update, not live.
            open.IsEnabled = idle && result != null && result.Folder != null && Directory.Exists(result.Folder);
        }

        /// <summary>
        /// Images the source into a new folder under the given one, or resumes from the given
        /// image.xml. Progress shows while the page is hidden; the result decides whether the image
        /// can be scanned.
        /// </summary>
        internal async Task Begin(string folder, string resumeManifest)
        {
            // Returns without running when imaging is already active or CanStartOperation refuses.
            if (cancellation != null || !CanStartOperation(false)) return;
            var token = new CancellationTokenSource();
            // Clearing result disables Scan and Open during the run.
            cancellation = token; result = null;
            UpdateControls();
            status.Text = resumeManifest == null ? "Preparing the image…" : "Checking the saved image…";
            var updates = new Progress<ImageProgress>(p =>
            {
                // Drops reports that are posted after this run's token is no longer current.
                if (cancellation != token) return;
                status.Text = p.Stage + "…";
                // Done 3 GB of Total 12 GB gives 25; a Total of 0 gives 0 instead of dividing by
                // zero.
                progress.Value = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
                counts.Text = Format.Bytes(p.Done) + " of " + Format.Bytes(p.Total) + "  ·  " + Format.Bytes(p.Unreadable) + " unreadable";
            });
            try
            {
                // The result arrives whether the run completed or was paused; result.Status and
                // Detail describe which.
                result = await Task.Run(() => DiskImaging.Run(source, folder, resumeManifest, app, token.Token, p => ((IProgress<ImageProgress>)updates).Report(p)));
                status.Text = result.Status; detail.Text = result.Detail;
                // The final bar value comes from the result, so a complete copy shows 100 even if
                // the last progress report was lower.
                progress.Value = result.Total > 0 ? 100.0 * result.Copied / result.Total : 0;
                counts.Text = Format.Bytes(result.Copied) + " of " + Format.Bytes(result.Total) + "  ·  " + Format.Bytes(result.Unreadable) + " unreadable";
            }
            catch (Exception x) { status.Text = "Imaging could not start"; detail.Text = x.Message; }
            finally
            {
                // Runs after success, pause or an exception: the page returns to idle and the
                // token is disposed once Run no longer uses it.
                cancellation = null; token.Dispose();
                UpdateControls();
                // The deferred close comes after UpdateControls, and the Closing handler now lets
                // it through.
                if (closeWhenStopped) Close();
            }
        }

        /// <summary>
        /// Images the given image file into the parent folder through the page, then writes one
        /// "name: result" line per check to report and a render to report + ".png". 0 when every
        /// check passed.
        /// </summary>
        internal static int Smoke(string image, string parent, string report)
        {
            // No Application.Run happens on this path, so awaits need the dispatcher context.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            // The window images a file source into the given parent and is never shown.
            var window = new ImagingWindow(null, RecoverySource.Image(image), AppDomain.CurrentDomain.BaseDirectory);
            var checks = new Dictionary<string, bool>();
            // Before any run, result is null, so Scan this image must be disabled.
            checks["Nothing to scan before imaging"] = !window.use.IsEnabled && !window.HasWork;
            // Not awaited; Begin returns at its first await with the busy state already set.
            Task task = window.Begin(parent, null);
            checks["Imaging keeps the page busy"] = window.HasWork && !window.start.IsEnabled;
            // A nested dispatcher loop runs Begin's continuations, checked every 50 ms with a
            // two-minute limit.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            DateTime deadline = DateTime.UtcNow.AddMinutes(2);
            timer.Tick += (s, e) => { if (task.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false; };
            timer.Start(); Dispatcher.PushFrame(frame); timer.Stop();
            if (!task.IsCompleted) throw new Exception("Imaging timed out");
            checks["Image completes through UI"] = window.use.IsEnabled && window.result.Complete && window.progress.Value == 100;
            // Equal file hashes show the image is byte-for-byte the same as the source file.
            checks["Image matches its source"] = window.result.ImagePath != null && UpdateTrust.HashFile(window.result.ImagePath) == UpdateTrust.HashFile(image);
            // Open image folder needs the new folder to exist on disk, so this also checks that
            // the folder was created.
            checks["Controls reset after completion"] = window.start.IsEnabled && !window.stop.IsEnabled && window.open.IsEnabled;
            App.RenderHidden(window, report + ".png");
            File.WriteAllLines(report, checks.Select(c => c.Key + ": " + c.Value));
            return checks.All(c => c.Value) ? 0 : 1;
        }
    }
}
