/*
 * Shows CPU and GPU temperatures on the home screen, runs an elevated sensor-driver installer only
 * after its SHA-256 digest matches a fixed value, and drives the home screen and toolkit pages
 * through self-checks. DisplayTemperatures repaints the readings, the setup button and the status
 * line from one snapshot plus the sensorInstalling, sensorRestartNeeded and sensorSetupMessage
 * fields. SensorSetup sets those fields step by step and repaints after each step. Each self-check
 * records named true/false results, writes them as "name: value" lines with a PNG beside them, and
 * returns 0 only when all pass. The small nested classes hold shared state and methods shaped as
 * event or timer handlers.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;

namespace AlleZa
{
    public sealed partial class App
    {
        /// <summary>
        /// Open pages in stacking order; the checks below treat Last() as the page currently on
        /// top.
        /// </summary>
        readonly List<ToolkitPageWindow> pageStack = new List<ToolkitPageWindow>();
        /// <summary>
        /// Pairs each page with its layout panel; the checks find a hosted Windows Forms page
        /// through the single ScrollViewer in that panel.
        /// </summary>
        readonly List<HostedPage> hostedPages = new List<HostedPage>();
        sealed class HostedPage
        {
            internal ToolkitPageWindow Page;
            internal DockPanel Layout;
        }
        string activeTool = "Overview";
        string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Catalog catalog = new Catalog();
        /// <summary>
        /// Case-insensitive, so two paths that differ only in letter case count as one selection;
        /// kept in step by OnFileSelectionChanged.
        /// </summary>
        HashSet<string> selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string healthFilter = "All health", categoryFilter = "All types", groupMode = "No grouping";
        readonly List<Button> toolkitNavigation = new List<Button>();
        readonly Dictionary<string, TextBlock> toolActivity = new Dictionary<string, TextBlock>();
        readonly object temperatureGate = new object();
        /// <summary>
        /// Latest snapshot, empty at start; SensorSetup repaints from it and the live check
        /// compares its ReadUtc over time.
        /// </summary>
        TemperatureSnapshot temperatures = new TemperatureSnapshot();

        void DisplayTemperatures(TemperatureSnapshot value)
        {
            // Taken once so every freshness test in this repaint is judged against the same
            // instant.
            DateTime now = DateTime.UtcNow;
            cpuTemperature.Text = value.Display("CPU", now);
            gpuTemperature.Text = value.Display("GPU", now);
            cpuSensor.Text = value.Detail("CPU", now);
            gpuSensor.Text = value.Detail("GPU", now);
            // The detail text doubles as the tooltip for both the sensor label and the temperature
            // value.
            cpuSensor.ToolTip = cpuSensor.Text;
            gpuSensor.ToolTip = gpuSensor.Text;
            cpuTemperature.ToolTip = cpuSensor.Text;
            gpuTemperature.ToolTip = gpuSensor.Text;
            // Bright blue only when the snapshot is fresh and a reading is selected for that kind;
            // otherwise the muted colour marks the value as unavailable.
            cpuTemperature.Foreground = value.Fresh(now) && value.Selected("CPU") != null
                ? new SolidColorBrush(Color.FromRgb(33,200,255))
                : new SolidColorBrush(Color.FromRgb(155,179,200));
            gpuTemperature.Foreground = value.Fresh(now) && value.Selected("GPU") != null
                ? new SolidColorBrush(Color.FromRgb(33,200,255))
                : new SolidColorBrush(Color.FromRgb(155,179,200));
            // The button may not exist yet, so only the text blocks are painted in that case.
            if (sensorSetupButton != null)
            {
                // Stays disabled during an install and after a restart-required result, so the
                // installer cannot be started a second time in those states.
                sensorSetupButton.IsEnabled = !sensorInstalling && !sensorRestartNeeded;
                // Label priority: installing, then restart needed, then the driver state from the
                // snapshot.
                sensorSetupButton.Content = sensorInstalling ? "Installing sensors…"
                    : sensorRestartNeeded ? "Restart required"
                    : value.CpuDriverInstalled ? "Sensors enabled" : "Enable sensors";
                sensorSetupButton.ToolTip = value.CpuDriverInstalled
                    ? "Refresh CPU and GPU readings"
                    : "Installs the bundled signed PawnIO sensor driver once on this PC.";
            }
            // A pending setup message replaces the whole status line; otherwise it shows the local
            // read time as HH:mm:ss or a waiting note.
            sensorTime.Text = sensorSetupMessage ?? ((value.Fresh(now) ? "Updated " + value.ReadUtc.ToLocalTime().ToString("HH:mm:ss") : "Waiting for a recent reading") + " · CPU / GPU only · refreshes every 15 seconds");
        }

        /// <summary>
        /// Returns the installer path only if the file exists and its SHA-256 digest equals the
        /// embedded constant. Either failure throws IOException with a user-facing message, which
        /// SensorSetup shows in the status line.
        /// </summary>
        internal static string VerifiedSensorInstaller(string directory)
        {
            string installer = Path.Combine(directory, "sensors", "PawnIO", "PawnIO_setup.exe");
            if (!File.Exists(installer)) throw new IOException("The bundled sensor installer is missing. Extract the complete MELRORIA ZIP again.");
            using (FileStream stream = File.OpenRead(installer))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase pairs split by dashes ("AB-CD-…"). Dropping the
                // dashes yields 64 uppercase hex characters, and the comparison below is ordinal
                // and case-sensitive.
                string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (digest != "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032") throw new IOException("The bundled sensor installer has changed. Extract a fresh MELRORIA ZIP before trying again.");
            }
            return installer;
        }

        /// <summary>
        /// Maps the installer's exit code to a message. 0 and 3010 are success, with 3010 asking
        /// for a restart, and 1223 is cancellation. Any other code throws, for example 5 becomes
        /// "…(Windows error 5)…", which the caller's catch then displays.
        /// </summary>
        internal static string SensorInstallResult(int code)
        {
            if (code == 0) return "Sensor driver installed. Refreshing temperatures…";
            if (code == 3010) return "Sensor driver installed. Restart Windows when convenient to finish setup.";
            if (code == 1223) return "Sensor setup was cancelled. You can try again when ready.";
            throw new IOException("Sensor setup did not complete (Windows error " + code + "). Try again with administrator access.");
        }

        /// <summary>
        /// Runs on the UI thread. The flags and message are set first and the screen is repainted
        /// so the button locks at once; the slow steps are awaited off-thread, and finally always
        /// unlocks the button again.
        /// </summary>
        async Task SensorSetup()
        {
            // Stops a second run while one is in progress, and stops a run when there is no button
            // to reflect it.
            if (sensorInstalling || sensorSetupButton == null) return;
            sensorInstalling = true;
            sensorSetupMessage = "Waiting for administrator approval…";
            DisplayTemperatures(temperatures);
            Process process = null;
            try
            {
                // Hashing and the elevation request run on the thread pool. A verification failure
                // surfaces here as an exception and goes to the general catch.
                process = await Task.Run(() =>
                {
                    // UseShellExecute must be true for the "runas" verb to request elevation.
                    return Process.Start(new ProcessStartInfo(VerifiedSensorInstaller(appDirectory), "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        CreateNoWindow = true
                    });
                });
                if (process == null) throw new IOException("Windows did not start the sensor driver installer. Try again with administrator access.");
                // Waiting on a pool thread keeps the UI responsive for as long as the installer
                // runs.
                await Task.Run(() => process.WaitForExit());
                sensorSetupMessage = SensorInstallResult(process.ExitCode);
                DisplayTemperatures(temperatures);
                // ConfigureAwait(true) resumes on the UI thread so the fields and controls below
                // are touched there. The 750 ms pause leaves the result message on screen before
                // the refresh.
                await Task.Delay(750).ConfigureAwait(true);
                // Latches the restart state, which keeps the button disabled and relabelled from
                // now on.
                if (process.ExitCode == 3010) sensorRestartNeeded = true;
                await RefreshTemperatures();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error 1223 is treated as a cancelled approval and gets the same message
                // as exit code 1223; other start failures show the system message.
                sensorSetupMessage = ex.NativeErrorCode == 1223 ? "Sensor setup was cancelled. You can try again when ready." : ex.Message;
                DisplayTemperatures(temperatures);
            }
            catch (Exception ex)
            {
                sensorSetupMessage = ex.Message;
                DisplayTemperatures(temperatures);
            }
            finally
            {
                // The message is left in place, so the last outcome stays in the status line after
                // the button unlocks.
                if (process != null) process.Dispose();
                sensorInstalling = false;
                DisplayTemperatures(temperatures);
            }
        }

        /// <summary>
        /// Lays out the home screen, feeds hand-built snapshots through DisplayTemperatures and
        /// checks the rendered text. It also runs ReadTemperatures against a folder that does not
        /// exist, then writes the results and a hidden render.
        /// </summary>
        internal int TestTemperatures(string path)
        {
            BindHome();
            ShowHome(true);
            // Explicit measure, arrange and update make the controls laid out without showing the
            // window; the visual-tree search and the render below depend on this.
            home.Measure(new System.Windows.Size(window.Width, window.Height));
            home.Arrange(new System.Windows.Rect(0, 0, window.Width, window.Height));
            home.UpdateLayout();
            var checks = new Dictionary<string, bool>();
            TemperatureSnapshot snapshot = new TemperatureSnapshot
            {
                ReadUtc = DateTime.UtcNow,
                CpuDriverInstalled = true
            };
            snapshot.Readings.Add(new TemperatureReading { Kind = "CPU", Device = "Demo CPU", Sensor = "CPU Package", Celsius = 54.5 });
            snapshot.Readings.Add(new TemperatureReading { Kind = "GPU", Device = "Demo GPU", Sensor = "GPU Core", Celsius = 42 });
            DisplayTemperatures(snapshot);
            // Matches the substrings "54" and "42" rather than the exact formatted text.
            checks["Both live-style temperatures visible"] = cpuTemperature.Text.Contains("54") && gpuTemperature.Text.Contains("42")
                && cpuSensor.Text.Contains("Package");
            // A one-minute-old read time is expected to fail the freshness test and blank both
            // values.
            snapshot.ReadUtc = DateTime.UtcNow.AddMinutes(-1);
            DisplayTemperatures(snapshot);
            checks["Stale values are removed"] = cpuTemperature.Text == "Unavailable" && gpuTemperature.Text == "Unavailable";
            // A new snapshot leaves CpuDriverInstalled false and has no readings, which is the
            // missing-driver case.
            snapshot = new TemperatureSnapshot { ReadUtc = DateTime.UtcNow };
            DisplayTemperatures(snapshot);
            checks["Missing CPU driver is explained"] = cpuSensor.Text.Contains("driver needed") && cpuTemperature.Text == "Unavailable";
            // Adds a GPU reading to the same driverless snapshot, so the GPU must show while the
            // CPU stays unavailable.
            snapshot.Readings.Add(new TemperatureReading { Kind = "GPU", Device = "Demo GPU", Sensor = "GPU Core", Celsius = 37 });
            DisplayTemperatures(snapshot);
            checks["GPU works independently of CPU"] = gpuTemperature.Text.Contains("37") && cpuTemperature.Text == "Unavailable";
            string saved = appDirectory;
            // A fresh GUID folder under the temp path is certain not to exist; the real directory
            // is restored right after the read.
            appDirectory = Path.Combine(Path.GetTempPath(), "mbdr-missing-" + Guid.NewGuid().ToString("N"));
            TemperatureSnapshot missing = ReadTemperatures();
            appDirectory = saved;
            // Expects an empty reading list and an Error text that begins with "Unavailable".
            checks["Missing helper is a readable unavailable state"] = missing.Readings.Count == 0 && missing.Error.StartsWith("Unavailable");
            DisplayTemperatures(snapshot);
            // Reference equality confirms that the very button instance lives in the home visual
            // tree, not merely a button of the same kind.
            checks["Sensor setup is accessible"] = VisualChildren(home).OfType<Button>().Any(b => object.ReferenceEquals(b, sensorSetupButton));
            RenderHidden(window, path + ".png");
            File.WriteAllLines(path, checks.Select(x => x.Key + ": " + x.Value));
            return checks.All(x => x.Value) ? 0 : 1;
        }

        /// <summary>
        /// Starts the real refresh cycle and pumps a nested dispatcher frame for up to 24 seconds
        /// while a 100 ms timer watches ReadUtc. It then checks the outcome, stops the refresh
        /// timer, writes the results and renders.
        /// </summary>
        internal int TestTemperatureLive(string path)
        {
            // Installs a dispatcher context so awaits inside the refresh code resume on this
            // thread while the frame is pumped.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            BindHome();
            ShowHome(true);
            StartTemperatures();
            DispatcherFrame frame = new DispatcherFrame();
            DateTime until = DateTime.UtcNow.AddSeconds(24);
            DateTime first = default(DateTime);
            int beats = 0;
            var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            pulse.Tick += (s, e) =>
            {
                // The baseline read time is taken only while no refresh is running and no helper
                // process exists.
                if (!(temperatureBusy || temperatureProcess != null) && first == default(DateTime)) first = temperatures.ReadUtc;
                else if (first != default(DateTime) && temperatures.ReadUtc > first) beats++;
                if (beats >= 2 || DateTime.UtcNow > until) frame.Continue = false;
            };
            pulse.Start();
            // Blocks here while still dispatching messages, until a tick sets Continue to false.
            Dispatcher.PushFrame(frame);
            pulse.Stop();
            // Stops further refreshes so the values checked below stay put.
            temperatureTimer.Stop();
            var checks = new Dictionary<string, bool>();
            checks["Sensor refresh completes twice without blocking UI"] = temperatures.ReadUtc > first && beats >= 2;
            checks["GPU returned a live temperature"] = temperatures.Selected("GPU") != null;
            // Passes when the driver is installed or when no CPU reading is selected at all.
            checks["Missing CPU driver cannot produce a false zero"] = temperatures.CpuDriverInstalled || temperatures.Selected("CPU") == null;
            checks["No helper remains active"] = temperatureProcess == null && !temperatureBusy;
            DisplayTemperatures(temperatures);
            RenderHidden(window, path + ".png");
            File.WriteAllLines(path, checks.Select(x => x.Key + ": " + x.Value));
            return checks.All(x => x.Value) ? 0 : 1;
        }
        /// <summary>
        /// Tree node whose children are sorted by key and looked up case-insensitively.
        /// </summary>
        sealed class FolderBranch
        {
            public string Name;
            public string Key;
            public int Count;
            public readonly SortedDictionary<string, FolderBranch> Children = new SortedDictionary<string, FolderBranch>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Shared between ReaderTestPoll and its creator: launched marks the first poll, and passed
        /// with detail carry the outcome.
        /// </summary>
        sealed class ReaderTestState
        {
            public bool launched; public bool passed; public string detail;
            public App owner; public string fixture; public string report;
        }
        sealed class ReaderTestPoll
        {
            public ReaderTestState run; public DateTime deadline; public DispatcherTimer watch;
            /// <summary>
            /// Works in two phases on timer ticks. The first tick calls the hosted form's private
            /// Discover with the fixture. Later ticks wait while its private busy flag is set and
            /// the deadline has not passed, then stop the timer, record the result, and close the
            /// page. Members are reached by reflection over non-public instance names, so renaming
            /// them in the form breaks this method.
            /// </summary>
            public void Poll(object s, EventArgs e)
            {
                // Nothing to inspect until a page is open.
                if (run.owner.pageStack.Count == 0) return;
                var page = run.owner.pageStack.Last();
                // Finds the form by taking the last layout entry for the top page, then its only
                // ScrollViewer, whose Content is the WindowsFormsHost. Single throws unless there
                // is exactly one ScrollViewer.
                var host = (System.Windows.Forms.Integration.WindowsFormsHost)run.owner.hostedPages.Last(x => x.Page == page).Layout.Children.OfType<ScrollViewer>().Single().Content;
                var mount = (System.Windows.Forms.Form)host.Child;
                Type type = mount.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                if (!run.launched)
                {
                    run.launched = true;
                    type.GetMethod("Discover", flags).Invoke(mount, new object[] { run.fixture });
                    return;
                }
                bool busy = (bool)type.GetField("busy", flags).GetValue(mount);
                if (busy && DateTime.UtcNow < deadline) return;
                watch.Stop();
                var volumes = (System.Windows.Forms.ComboBox)type.GetField("volumes", flags).GetValue(mount);
                // A non-empty volume list counts as a pass; the status label text is kept as the
                // detail.
                run.passed = volumes.Items.Count > 0;
                run.detail = ((System.Windows.Forms.Label)type.GetField("status", flags).GetValue(mount)).Text;
                if (run.passed) using (var bitmap = new System.Drawing.Bitmap(mount.Width, mount.Height)) { mount.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, mount.Size)); bitmap.Save(run.report + ".png"); }
                // Still busy means the deadline ran out. The worker is killed, ignoring any
                // failure, and busy is cleared so the close-while-busy guard seen in
                // CheckAppleReader does not hold the page open.
                if ((bool)type.GetField("busy", flags).GetValue(mount))
                {
                    var worker = (Process)type.GetField("worker", flags).GetValue(mount);
                    if (worker != null) { try { worker.Kill(); } catch { } }
                    type.GetField("busy", flags).SetValue(mount, false);
                }
                page.Close();
            }
        }
        sealed class PageTestContext
        {
            public Dictionary<string, bool> checks; public FrameworkElement surface;
            /// <summary>
            /// Lays out the surface at w×h and waits for an ApplicationIdle no-op so
            /// higher-priority queued work runs first. After a second layout pass it renders at 96
            /// dpi and writes folder/name.png, replacing any earlier file.
            /// </summary>
            public void Capture(int w, int h, string name)
            {
                surface.Measure(new System.Windows.Size(w, h)); surface.Arrange(new System.Windows.Rect(0,0,w,h)); surface.UpdateLayout(); surface.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate { }); surface.UpdateLayout();
                var target = new System.Windows.Media.Imaging.RenderTargetBitmap(w,h,96,96,System.Windows.Media.PixelFormats.Pbgra32); target.Render(surface);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
                using (var stream = File.Create(Path.Combine(this.folder, name + ".png"))) encoder.Save(stream);
            }
            public App owner; public string folder;
            /// <summary>
            /// Checks that the top page hosts its form as a visible non-top-level child owned by
            /// the main window. With busy set, closing must be refused and the form kept; busy is
            /// cleared before Close, and the form must then be disposed.
            /// </summary>
            public void CheckAppleReader()
            {
                var page = owner.pageStack.Last();
                var host = (System.Windows.Forms.Integration.WindowsFormsHost)owner.hostedPages.Last(x => x.Page == page).Layout.Children.OfType<ScrollViewer>().Single().Content;
                var mount = (System.Windows.Forms.Form)host.Child;
                var busy = mount.GetType().GetField("busy", BindingFlags.Instance | BindingFlags.NonPublic);
                checks["Apple reader is hosted as a native child"] = !mount.TopLevel && mount.Visible && page.DialogOwner == owner.window;
                busy.SetValue(mount, true);
                checks["Apple reader keeps operation close guard"] = !page.TryClosePage() && !mount.IsDisposed;
                busy.SetValue(mount, false);
                page.Close();
                checks["Apple reader disposes child on return"] = mount.IsDisposed;
            }
        }
        sealed class PageTestScenario
        {
            public PageTestContext context; public Action<int,int,string> capture;
            public RecoverySource source; public bool navigated;
            public ToolkitPageWindow route;
            /// <summary>
            /// Both factories wrap the same recovery source; the imaging page gets no owner and the
            /// application directory.
            /// </summary>
            public ToolkitPageWindow CreateSmart()
            {
                return new SmartWindow(context.owner.window, source, true);
            }
            public ToolkitPageWindow CreateImaging()
            {
                return new ImagingWindow(null, source, context.owner.appDirectory);
            }
            public void MarkNavigated()
            {
                navigated = true;
            }
            public ToolkitPageWindow guarded;
            public bool block;
            /// <summary>
            /// NavigateToolkit must invoke the callback while the route page stays in the stack
            /// unfinished; the page is closed afterwards so later checks start clean.
            /// </summary>
            public void CheckSidebarNavigation()
            {
                context.owner.NavigateToolkit("Data Recovery", () => navigated = true);
                context.checks["sidebar navigation preserves page"] = navigated && context.owner.pageStack.Contains(route) && !route.Finished;
                route.Close();
            }
            /// <summary>
            /// Cancels every close attempt while block is true.
            /// </summary>
            public void BlockClose(object s, CancelEventArgs e) { e.Cancel = block; }
            /// <summary>
            /// Expects navigation to proceed, shown by the callback running, while the guarded page
            /// stays open. block is cleared first so the final Close goes through.
            /// </summary>
            public void CheckBusyNavigation()
            {
                bool forbidden = false;
                context.owner.NavigateToolkit(() => forbidden = true);
                context.checks["busy page allows navigation without closing"] = !guarded.Finished && forbidden;
                block = false;
                guarded.Close();
            }
            public ToolkitPageWindow parent;
            public void CheckNestedPage()
            {
                var child = new ToolkitPageWindow { Title = "SMART", Content = new TextBlock { Text = "Child" } };
                // Queued at Background priority before ShowDialog so it runs inside the dialog's
                // modal loop and ends it with a true result.
                context.owner.window.Dispatcher.BeginInvoke((Action)(() => child.DialogResult = true), DispatcherPriority.Background);
                context.checks["nested page returns its result"] = child.ShowDialog() == true;
                // After the child returns, the parent must be the only stacked page and the page
                // host must still be visible.
                context.checks["nested page restores its parent"] = context.owner.pageStack.Count == 1 && context.owner.pageStack[0] == parent && context.owner.toolPageHost.Visibility == Visibility.Visible;
                parent.Close();
            }
        }
        sealed class PageCaptureTest
        {
            public PageTestScenario scenario; public PageTestContext context;
            public ToolkitPageWindow page; public string name;
            public int loaded; public int closed;
            public void OnLoaded(object s, RoutedEventArgs e) { loaded++; }
            public void OnClosed(object s, EventArgs e) { closed++; }
            /// <summary>
            /// Captures at 1360×900 and at 1040×700 with a "-min" suffix, then checks the sidebar.
            /// The page is closed even when a capture throws.
            /// </summary>
            public void CapturePage()
            {
                try
                {
                    scenario.capture(1360, 900, name);
                    scenario.capture(1040, 700, name + "-min");
                    context.checks[name + " sidebar remains active"] = context.owner.toolPageHost.Visibility == Visibility.Visible && context.owner.recoveryNav.IsEnabled && page.DialogOwner == context.owner.window;
                }
                finally { page.Close(); }
            }
        }
        sealed class PageLifecycleTest
        {
            public Dictionary<string, bool> checks;
            public DiskToolsWindow disks;
            public int loads, closes;
            public Task<bool?> disksLife;
            /// <summary>
            /// Records the check, then throws with its name, so the first failed requirement ends
            /// the run with that check saved.
            /// </summary>
            public void Require(string name, bool value)
            {
                checks[name] = value;
                if (!value) throw new Exception(name);
            }
            public void OnLoaded(object s, RoutedEventArgs e) { loads++; }
            public void OnClosed(object s, EventArgs e) { closes++; }
            public void ShowDisks() { disksLife = disks.ShowPageAsync(null, "Disk Tools"); }
            public DiskSpaceWindow space;
            public Task<bool?> spaceLife;
            public void ShowSpace() { spaceLife = space.ShowPageAsync(null, "Disk Space Explorer"); }
            public bool duplicate;
            /// <summary>
            /// These marker methods all set the same flag, so duplicate only tells whether any of
            /// them ran.
            /// </summary>
            public void MarkDuplicate() { duplicate = true; }
            public App owner;
            public ToolkitPageWindow second;
            public bool IsDisksPage(HostedPage x) { return x.Page == disks; }
            public void MarkSecondDuplicate() { duplicate = true; }
            public void MarkThirdDuplicate() { duplicate = true; }
            public void MarkFourthDuplicate() { duplicate = true; }
            public void MarkFifthDuplicate() { duplicate = true; }
            public bool IsSecondPage(HostedPage x) { return x.Page == second; }
            public bool IsDisksPageAgain(HostedPage x) { return x.Page == disks; }
            public int closeAttempts;
            public bool canClose;
            /// <summary>
            /// Counts every close attempt and cancels it unless canClose is set.
            /// </summary>
            public void GuardClose(object s, CancelEventArgs e) { closeAttempts++; e.Cancel = !canClose; }
            public ToolkitPageWindow guarded;
            /// <summary>
            /// The returned task is discarded, unlike ShowDisks and ShowSpace, which keep theirs.
            /// </summary>
            public void ShowGuarded() { guarded.ShowPageAsync(null, "Rescue Creator"); }
        }
        sealed class WindowHandlers
        {
            public App controller;
            /// <summary>
            /// Note the argument order: height first, then width.
            /// </summary>
            public void OnSizeChanged(object s, SizeChangedEventArgs e) { controller.AdaptLayout(e.NewSize.Height, e.NewSize.Width); }
            /// <summary>
            /// Reports the exception and marks it handled so the dispatcher keeps running.
            /// </summary>
            public void OnUnhandledException(object s, DispatcherUnhandledExceptionEventArgs e) { controller.Error(e.Exception); e.Handled = true; }
            /// <summary>
            /// Waits 8 seconds, skips the cleanup if the main window is no longer visible, then
            /// runs it on the thread pool.
            /// </summary>
            public async void CleanUpAfterUpdate(object s, EventArgs e)
            {
                await Task.Delay(8000);
                if (!controller.window.IsVisible) return;
                await Task.Run(() => UpdateCleanup.Run(Assembly.GetExecutingAssembly().Location, UpdateInstaller.Root, null));
            }
        }
        sealed class RecoveryTestState
        {
            public WindowHandlers host;
            public bool compressionTest, advancedTest;
            public DispatcherFrame frame;
            public Task<ExportResult> export;
            public DateTime deadline;
            public void WaitForScan(object s, EventArgs e)
            {
                // Ends the frame once a runner exists, has stopped and the catalog is idle, or
                // once the deadline has passed.
                if ((host.controller.runner != null && !host.controller.runner.Running && !host.controller.catalogBusy) || DateTime.UtcNow > deadline) frame.Continue = false;
            }
            /// <summary>
            /// The compression flag wins over the advanced flag; with neither set, the expected
            /// method is "File records".
            /// </summary>
            public bool MatchesMethod(RecoveredFile f) { return f.Method == (compressionTest ? "Compressed NTFS" : advancedTest ? "Rebuilt layout" : "File records"); }
            public void WaitForExport(object s, EventArgs e)
            {
                if (export.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false;
            }
        }
        /// <summary>
        /// The sender is the file whose Selected changed. Adding or removing the path is harmless
        /// when repeated, and the summary waits during batch selection while selectionDirty records
        /// that it is out of date.
        /// </summary>
        void OnFileSelectionChanged(object s, PropertyChangedEventArgs e)
        {
            var file = (RecoveredFile)s;
            if (file.Selected) selectedPaths.Add(file.Path); else selectedPaths.Remove(file.Path);
            selectionDirty = true;
            if (!batchSelection) UpdateSelectionSummary();
        }
        static bool IsProblemFile(RecoveredFile f) { return f.HasIssue; }
        static bool IsDuplicateFile(RecoveredFile f) { return f.DuplicateOf != null; }
        static bool IsSelectedFile(RecoveredFile f) { return f.Selected; }

        void ShowExportProgress(ExportProgress p)
        {
            // Progress arriving after an export has ended is ignored.
            if (!exporting) return;
            Get<System.Windows.Controls.ProgressBar>("Progress").IsIndeterminate = false;
            // Multiplying by 100.0 first gives floating-point division, so 250 of 1000 bytes shows
            // 25. Zero total bytes shows 0 instead of dividing by zero.
            Get<System.Windows.Controls.ProgressBar>("Progress").Value = p.TotalBytes==0 ? 0 : 100.0*p.BytesCopied/p.TotalBytes;
            Text("StatusDetail").Text = p.Completed+" of "+p.Total+" files copied · "+p.FileName;
        }

        void HideHome()
        {
            ShowHome(false);
        }
        TemperatureSnapshot SampleTemperatures()
        {
            return ReadTemperatures();
        }
    }
}
