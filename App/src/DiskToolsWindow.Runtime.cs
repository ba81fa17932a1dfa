/*
 * Runs the page's long operations: a read-only surface scan, and a Windows filesystem check or
 * repair. It also holds a self-test that drives the window without user input. Both operations
 * follow the same path. They refuse to start while another run holds `cancellation`, install a
 * fresh token there, run the worker on the thread pool and route its progress back to the UI
 * thread through `Progress<T>`. Each `finally` then clears the token, resets the controls and
 * completes any close that was requested meanwhile. A repair starts only from `ReviewRepair`,
 * which asks the user before calling `Check` with `confirmed` set.
 */
using System;
using System.Collections.Generic;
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
    public sealed partial class DiskToolsWindow
    {
        internal async Task Surface()
        {
            // Returns silently if any run is active or no source or log folder exists. The scan
            // passes `false` to `CanStartOperation`, while `Check` passes `true` only for repair
            // modes.
            if (cancellation != null || Source == null || folder == null || !CanStartOperation(false))
                return;
            // `Source` reads the ComboBox, so it is captured here on the UI thread and the worker
            // never touches the control.
            RecoverySource source = Source;
            CancellationTokenSource token = new CancellationTokenSource();
            // Setting `cancellation` before `UpdateControls` makes the page non-idle, which
            // disables selection and actions and enables Stop.
            cancellation = token;
            reportPath = null;
            output.Clear();
            UpdateControls();
            status.Text = "Preparing read-only scan…";
            detail.Text = "A device read can take time to respond to Stop.";
            // The callback compares `cancellation` with this run's token, so a report queued
            // before `finally` cleared it is dropped.
            Progress<SurfaceResult> updates = new Progress<SurfaceResult>(delegate(SurfaceResult r)
            {
                if (cancellation == token)
                    Display(r);
            });
            try
            {
                // The inner delegate forwards each interim result through `IProgress`, so
                // `Display` runs on the dispatcher rather than on the worker thread.
                SurfaceResult result = await Task.Run(delegate { return SurfaceScanner.Run(source, folder, app, token.Token, delegate(SurfaceResult r) { ((IProgress<SurfaceResult>)updates).Report(r); }); });
                // `Display` also copies `result.Folder` into `reportPath`, which enables the
                // report button once controls are reset.
                Display(result);
                output.Text = File.ReadAllText(Path.Combine(result.Folder, "surface-report.txt"));
            }
            catch (Exception x)
            {
                // Any exception from the scanner or from reading the report file ends up here.
                status.Text = "Scan could not start";
                detail.Text = x.Message;
            }
            finally
            {
                // Clearing the token first lets `UpdateControls` see an idle page. `Close` comes
                // last so the `Closing` handler finds no running work and lets the window go.
                cancellation = null;
                token.Dispose();
                UpdateControls();
                if (closeWhenStopped) Close();
            }
        }

        /// <summary>
        /// Needs the backup box ticked and a volume chosen. Index 0 of `modes` maps to
        /// `FixFilesystem` and any other index maps to `RecoverBadClusters`. The dialog defaults to
        /// No.
        /// </summary>
        async Task ReviewRepair()
        {
            if (backedUp.IsChecked != true || volumes.SelectedItem == null)
                return;
            DiskVolume volume = (DiskVolume)volumes.SelectedItem;
            DiskCheckMode mode = modes.SelectedIndex == 0 ? DiskCheckMode.FixFilesystem : DiskCheckMode.RecoverBadClusters;
            string message = WindowsDiskCheck.ModeName(mode) + " on " + volume + "?\n\nThis writes to the filesystem and can change or discard damaged records. Recover important files first. It cannot repair physical hardware.\n\nWindows must obtain a volume lock. MBUT will decline forced dismount and restart scheduling; close other apps using this volume if it cannot lock.\n\nOnce repair starts, let it finish. Do not unplug the drive.";
            if (MessageBox.Show(DialogOwner, message, "Confirm volume repair", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await Check(mode, true);
        }

        /// <summary>
        /// Serves both the read-only check (`confirmed` false) and a confirmed repair.
        /// </summary>
        async Task Check(DiskCheckMode mode, bool confirmed)
        {
            if (cancellation != null || Source == null || folder == null || volumes.SelectedItem == null || !CanStartOperation(mode != DiskCheckMode.CheckOnly))
                return;
            RecoverySource source = Source;
            DiskVolume volume = (DiskVolume)volumes.SelectedItem;
            // Acknowledged only when the dialog was accepted and the box is still ticked. A plain
            // check always passes `false`.
            bool acknowledged = confirmed && backedUp.IsChecked == true;
            CancellationTokenSource token = new CancellationTokenSource();
            cancellation = token;
            // While `repairing` is set, Stop stays disabled, closing is refused and
            // `ExclusiveWork` reports true.
            repairing = mode != DiskCheckMode.CheckOnly;
            reportPath = null;
            output.Clear();
            UpdateControls();
            status.Text = WindowsDiskCheck.ModeName(mode);
            detail.Text = repairing ? "Let Windows finish the repair. Do not unplug the drive." : "Checking filesystem metadata without requesting repairs. A busy volume can produce misleading errors.";
            // The check reports only text, so the progress bar spins and the range map is greyed
            // out instead of filled.
            progress.IsIndeterminate = true;
            counts.Text = "Windows filesystem check · see output below";
            foreach (Border cell in cells)
                cell.Background = Brushes.LightGray;
            Progress<string> updates = new Progress<string>(delegate(string text)
            {
                if (!ReferenceEquals(cancellation, token))
                    return;
                // Keeps the log bounded. For example, at 60,500 characters it keeps the last
                // 40,000 (from index 20,500) and then appends.
                if (output.Text.Length > 60000)
                    output.Text = output.Text.Substring(output.Text.Length - 40000);
                output.AppendText(text);
                output.ScrollToEnd();
            });
            try
            {
                DiskCheckResult diskCheckResult = await Task.Run(delegate { return WindowsDiskCheck.Run(source, volume, mode, acknowledged, folder, app, token.Token, delegate(string text) { ((IProgress<string>)updates).Report(text); }); });
                // `reportPath` is set only when the check returns. A failure leaves it `null` from
                // the reset above.
                reportPath = diskCheckResult.Folder;
                status.Text = "Windows check finished";
                detail.Text = diskCheckResult.Summary;
                counts.Text = "Windows exit code: " + diskCheckResult.ExitCode;
            }
            catch (Exception x)
            {
                status.Text = "Windows check could not complete";
                detail.Text = x.Message;
            }
            finally
            {
                cancellation = null;
                repairing = false;
                token.Dispose();
                progress.IsIndeterminate = false;
                // Unticking after every run means each repair needs a fresh acknowledgement.
                backedUp.IsChecked = false;
                UpdateControls();
                if (closeWhenStopped) Close();
            }
        }

        /// <summary>
        /// Builds a test-mode window, injects an image source, runs `Surface` and records named
        /// pass/fail checks. It writes those checks and a rendering to `reportFile` and returns 0
        /// only if all of them hold, otherwise 1.
        /// </summary>
        internal static int Smoke(Window owner, string app, string imagePath, string parent, string reportFile)
        {
            DiskToolsWindow window = new DiskToolsWindow(owner, app, true);
            Dictionary<string, bool> checks = new Dictionary<string, bool>();
            // In test mode `Loaded` never refreshes sources, so the list starts empty.
            checks["No device or repair selected at startup"] = window.Source == null && !window.scan.IsEnabled && !window.repair.IsEnabled;
            RecoverySource source = RecoverySource.Image(imagePath);
            window.sources.ItemsSource = new[] { source };
            window.sources.SelectedItem = source;
            window.UpdateControls();
            checks["Reports use app logs automatically"] = window.folder == Path.Combine(Path.GetFullPath(app), "logs");
            checks["Image enables surface test only"] = window.scan.IsEnabled && !window.check.IsEnabled && !window.repair.IsEnabled;
            Task task = window.Surface();
            // The nested frame pumps the UI thread so the awaited continuations and progress posts
            // can run. The timer polls every 50 ms and leaves the frame once the task finishes or
            // 30 seconds pass.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            timer.Tick += delegate
            {
                if (task.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            // A timeout throws instead of returning 1.
            if (!task.IsCompleted)
                throw new Exception("UI scan timed out");
            task.GetAwaiter().GetResult();
            checks["Read-only scan completes through UI"] = window.status.Text == "Surface scan complete" && window.progress.Value == 100;
            checks["Report accessible after scan"] = window.report.IsEnabled && File.Exists(Path.Combine(window.reportPath, "surface-report.txt"));
            checks["Repair remains disabled for image"] = !window.repair.IsEnabled && !window.check.IsEnabled;
            checks["Controls reset after completion"] = window.scan.IsEnabled && !window.stop.IsEnabled;
            App.RenderHidden(window, reportFile + ".png");
            File.WriteAllLines(reportFile, checks.Select(delegate(KeyValuePair<string, bool> c) { return c.Key + ": " + c.Value; }));
            return checks.All(delegate(KeyValuePair<string, bool> c) { return c.Value; }) ? 0 : 1;
        }
    }
}
