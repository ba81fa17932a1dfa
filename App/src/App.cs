/*
 * Runs two self-tests of the toolkit page system and adds small lookup and error helpers.
 * TestToolkitPages moves the main window's content into a separate HwndSource, routes page
 * presentation through the ToolkitPageWindow hooks, and drives each page with dispatcher callbacks
 * queued before a blocking ShowDialog. TestBackgroundTools builds a 128 MiB file, starts surface,
 * space and imaging work, and navigates between sections while that work runs, probing that tasks
 * continue, pages are reused and close guards hold. Both write every check to RESULT.txt and
 * return 0 only when all checks are true, otherwise 1. The static Present, PresentAsync and
 * AllowOperation hooks are set at the start of a test and cleared at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlleZa
{
    public sealed partial class App
    {
        /// <summary>
        /// Opens five retained pages plus navigation and guarded-close scenarios, recording named
        /// pass/fail checks; folder receives RESULT.txt.
        /// </summary>
        internal int TestToolkitPages(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            Bind();
            timer.Stop();
            ShowHome(true);
            var checks = new Dictionary<string, bool>();
            // Once detached from the window, the surface no longer inherits its resources or text
            // properties, so they are copied onto it first.
            FrameworkElement surface = (FrameworkElement)window.Content;
            surface.Resources = window.Resources;
            // An element can have only one visual parent, so it must leave the window before it
            // becomes the host's RootVisual.
            window.Content = null;
            surface.SetValue(TextElement.FontFamilyProperty, window.FontFamily);
            surface.SetValue(TextElement.FontSizeProperty, window.FontSize);
            surface.SetValue(TextElement.ForegroundProperty, window.Foreground);
            using (HwndSource host = new HwndSource(new HwndSourceParameters(
                "Toolkit page review") { Width = 1360, Height = 900, WindowStyle = unchecked((int)0x80000000) }))
            {
                host.RootVisual = surface;
                // Pages are presented through these static hooks until they are set back to null
                // after the checks.
                ToolkitPageWindow.Present = PresentToolkitPage;
                ToolkitPageWindow.PresentAsync = PresentToolkitPageAsync;
                // Renders the surface at its current size and saves it as a PNG, e.g. probe
                // "Menu", first 2, frame 5 gives probe-menu-2-5.png in folder.
                Action<int, int, string> capture = (first, frame, probe) =>
                {
                    var image = new RenderTargetBitmap((int)surface.RenderSize.Width, (int)surface.RenderSize.Height,
                        96, 96, PixelFormats.Pbgra32);
                    image.Render(surface);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    using (var file = File.Create(Path.Combine(folder,
                        "probe-" + probe.ToLowerInvariant() + "-" + first + '-' + frame + ".png")))
                        encoder.Save(file);
                };
                // 64L * 1024 * 1024 is 67,108,864 bytes; the long literal keeps the product in
                // 64-bit arithmetic.
                RecoverySource readOnlyImage = new RecoverySource
                {
                    Label = "Test image · no device accessed",
                    IsImage = true,
                    Size = 64L * 1024 * 1024
                };
                // Factory order matches the name array below, so index 0 is Disk Tools and index 4
                // is Data Recovery.
                Func<ToolkitPageWindow>[] retained = {
                    () => new DiskToolsWindow(window, appDirectory, true),
                    () => new SmartWindow(window, readOnlyImage, true),
                    () => new DiskSpaceWindow(window),
                    () => new BootMediaWindow(window, appDirectory, true),
                    () => new BootMediaWindow(window, appDirectory, true)
                };
                int index = 0;
                foreach (Func<ToolkitPageWindow> factory in retained)
                {
                    ToolkitPageWindow page = factory();
                    activeTool = new[] { "Disk Tools", "Drive Health", "Disk Space Explorer",
                        "Rescue Creator", "Data Recovery" }[index];
                    page.NavigationKey = activeTool;
                    string name = "page-" + index++;
                    // Fresh counters per page, captured by the handlers, so each page's lifecycle
                    // is judged on its own.
                    int loaded = 0, closed = 0;
                    page.Loaded += (source, arguments) => loaded++;
                    page.Closed += (source, arguments) => closed++;
                    // The callback is queued at Background priority and only runs once ShowDialog
                    // starts pumping, so it can open a menu, activate and close the page while it
                    // is modal.
                    window.Dispatcher.BeginInvoke((Action)delegate
                    {
                        window.Focus();
                        var menu = new ContextMenu();
                        menu.Items.Add("Review menu");
                        menu.IsOpen = true;
                        page.Activate();
                        page.Close();
                    }, DispatcherPriority.Background);
                    page.ShowDialog();
                    // Passes only if Loaded and Closed each fired exactly once and no page remains
                    // on pageStack.
                    checks[name + " load/close lifecycle once"] =
                        (loaded == 1) && (closed == 1) && (pageStack.Count == 0);
                }
                bool navigated = false;
                activeTool = "Disk Tools";
                var route = new ToolkitPageWindow { Title = "Disk Tools", Content = new TextBlock { Text = "Navigation test" } };
                // Queued before route.ShowDialog, so the two navigations and the System key press
                // run while that dialog's loop is active.
                window.Dispatcher.BeginInvoke((Action)delegate
                {
                    Assert(TryToolkitPage("Disk Tools"), "Disk Tools navigation");
                    Assert(TryToolkitPage("Disk Tools"), "repeated Disk Tools navigation");
                    MainWindow_KeyDown(null, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window),
                        0, Key.System));
                    window.Close();
                }, DispatcherPriority.Background);
                route.ShowDialog();
                // Invoke at ApplicationIdle blocks until higher-priority queued work has run, so
                // closes still pending are processed before pageStack is counted.
                window.Dispatcher.Invoke(() => { },
                    DispatcherPriority.ApplicationIdle);
                checks["closed page is released"] = pageStack.Count == 0;
                var cancelled = new ToolkitPageWindow { Title = "Guarded page", Content = new TextBlock { Text = "Guarded page" } };
                bool block = true;
                // The close stays refused while block is true. The page is shown without waiting,
                // so the later callback runs, clears it, and the page can finally close.
                cancelled.Closing += (source, arguments) => arguments.Cancel = block;
                window.Dispatcher.BeginInvoke((Action)delegate { cancelled.Close(); }, DispatcherPriority.Background);
                cancelled.ShowPageAsync();
                var retry = new ToolkitPageWindow { Title = "Disk Tools", Content = new TextBlock { Text = "Parent" } };
                // block is cleared first so that later closes of the guarded page are no longer
                // cancelled by its Closing handler.
                window.Dispatcher.BeginInvoke((Action)delegate
                {
                    block = false;
                    MainWindow_KeyDown(null, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window),
                        0, Key.Escape));
                    Assert(TryToolkitPage("Disk Tools"), "move focus into page");
                    MainWindow_KeyDown(null, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window),
                        0, Key.System));
                    window.Close();
                }, DispatcherPriority.Background);
                retry.ShowDialog();
                window.Dispatcher.BeginInvoke((Action)delegate
                {
                    GotoWindow.SetWindowRect.SetValue<Rect>("Disk Toolz", new Rect());
                    GotoWindow.SetWindowRect.SetValue<Rect>("Disk Tools", new Rect(0, 0, 320000, 240000));
                    CreateCompatibilityReport("AlleZa-native-test-report");
                    CloseToolkitPages();
                }, DispatcherPriority.Background);
                OpenAppleReader();
                WaitForToolkitPages();
                // Passes only when the overview is shown and the tool page host is collapsed.
                checks["closing tools restores overview"] = (home.Visibility == Visibility.Visible) &&
                    (toolPageHost.Visibility == Visibility.Collapsed);
                ToolkitPageWindow.Present = null;
                ToolkitPageWindow.PresentAsync = null;
                // RootVisual is cleared before the surface goes back into the window, again
                // because it can have only one parent.
                host.RootVisual = null;
                window.Content = surface;
            }
            // Written after the host is disposed; each line reads "name: True" or "name: False".
            File.WriteAllLines(Path.Combine(folder, "RESULT.txt"), checks.Select(x => x.Key + ": " + x.Value));
            return checks.All(x => x.Value) ? 0 : 1;
        }

        /// <summary>
        /// Reads a non-public instance field by reflection; a missing field makes GetField return
        /// null and the call throw NullReferenceException, and a wrong T throws
        /// InvalidCastException.
        /// </summary>
        private static T PageField<T>(object page, string field)
        {
            return (T)page.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
        }

        /// <summary>
        /// Checks that tool work keeps running across section changes, that pages are reused rather
        /// than reloaded, and that exclusive work blocks other operations and closing.
        /// </summary>
        internal int TestBackgroundTools(string folder)
        {
            Directory.CreateDirectory(folder);
            // A dispatcher context makes awaits inside the tools resume on this UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Bind();
            timer.Stop();
            ShowHome(true);
            ToolkitPageWindow.PresentAsync = PresentToolkitPageAsync;
            ToolkitPageWindow.AllowOperation = CheckToolkitOperation;
            var checks = new Dictionary<string, bool>();
            Action<string, bool> probe = (name, value) => checks[name] = value;
            string sourceFile = Path.Combine(folder, "read-only-fixture.img");
            // A 1 MiB block from a seeded Random written 128 times gives a 134,217,728-byte file
            // with the same bytes on every run.
            using (FileStream output = File.Create(sourceFile))
            {
                byte[] block = new byte[1024 * 1024];
                new Random(42).NextBytes(block);
                for (int written = 0; written < 128; written++) output.Write(block, 0, block.Length);
            }
            // Kept for the check that simultaneous scans leave the fixture unchanged.
            string sourceHash = UpdateTrust.HashFile(sourceFile);

            var disks = new DiskToolsWindow(window, appDirectory, true);
            int loads = 0, closes = 0;
            disks.Loaded += (source, arguments) => loads++;
            disks.Closed += (source, arguments) => closes++;
            Task disksLife = null;
            NavigateToolkit("Disk Tools", () => disksLife = disks.ShowPageAsync(null, null));
            ComboBox sources = PageField<ComboBox>(disks, "sources");
            sources.ItemsSource = new[] { RecoverySource.Image(sourceFile) };
            sources.SelectedIndex = 0;
            // Started and not awaited, so the scan is still running when the overview is shown
            // next.
            Task surfaceScan = disks.Surface();
            probe("Surface scan starts before navigation", disks.HasWork);
            // Taken before leaving so the check can show that navigation did not request
            // cancellation.
            System.Threading.CancellationTokenSource cancellation =
                PageField<System.Threading.CancellationTokenSource>(disks, "cancellation");
            NavigateToolkit("Overview", () => ShowHome(true));
            probe("Leaving surface scan neither cancels nor closes it",
                !cancellation.IsCancellationRequested && !disksLife.IsCompleted && closes == 0);
            probe("Overview remains usable during scan", home.Visibility == Visibility.Visible && toolPageHost.Visibility == Visibility.Collapsed);
            UpdateToolkitActivity();
            probe("Sidebar identifies running task", toolActivity["Disk Tools"].Text == "●");

            var space = new DiskSpaceWindow(window);
            Task spaceLife = null;
            NavigateToolkit("Disk Space Explorer", () => spaceLife = space.ShowPageAsync(null, null));
            PageField<ComboBox>(space, "source").Text = folder;
            // StartScan is non-public and invoked by reflection; its return value is cast to the
            // running Task.
            Task spaceScan = (Task)typeof(DiskSpaceWindow).GetMethod("StartScan",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(space, null);
            probe("Two independent tools may run together", space.HasWork && disks.HasWork);
            bool duplicate = false;
            // duplicate is true only if the second ShowPageAsync returns an unfinished task, so
            // false means the existing page was reused.
            NavigateToolkit("Disk Tools", () => duplicate = !disks.ShowPageAsync(null, null).IsCompleted);
            probe("Returning reuses the original tool", (!duplicate) && (loads == 1) &&
                hostedPages.Last(x => x.Page == disks).Layout.Visibility == Visibility.Visible);
            NavigateToolkit("Data Recovery", () => ShowHome(false));
            probe("Recovery visible while other tools continue", recoveryWorkspace.Visibility == Visibility.Visible &&
                toolPageHost.Visibility == Visibility.Collapsed);
            // exporting simulates recovery work for one navigation and is reset right after.
            exporting = true;
            NavigateToolkit("Overview", () => ShowHome(true));
            probe("Recovery work does not prevent section navigation", CanSwitchTools() &&
                exporting && home.Visibility == Visibility.Visible);
            exporting = false;
            bool blocked = false;
            // RequireUpdateIdle signals busy work by throwing IOException; at the later call it is
            // not caught, so a throw there ends the test.
            try { RequireUpdateIdle(); } catch (IOException) { blocked = true; }
            probe("Updater blocks restart during background tasks", blocked);
            // A non-null result names a conflict; the second argument requests an exclusive
            // operation.
            probe("Repair and USB writes cannot overlap other work", ToolkitOperationConflict(null, true) != null);
            probe("Independent read tasks remain allowed", ToolkitOperationConflict(null, false) == null);
            // Both scans must finish before the completed-report checks below.
            AwaitUi(Task.WhenAll(surfaceScan, spaceScan));
            NavigateToolkit("Disk Tools", () => disks.ShowPageAsync(null, null));
            probe("Surface scan completes while hidden", PageField<TextBlock>(disks, "status").Text.Contains("complete") &&
                !disks.HasWork);
            string completed = PageField<TextBox>(disks, "output").Text;
            // Twenty round trips; the report text and the single load must survive all of them.
            for (int round = 0; round < 20; round++)
            {
                NavigateToolkit("Overview", () => ShowHome(true));
                NavigateToolkit("Disk Tools", () => duplicate = !disks.ShowPageAsync(null, null).IsCompleted);
            }
            probe("Repeated navigation preserves report and loads once", completed.Length > 0 &&
                PageField<TextBox>(disks, "output").Text == completed && loads == 1 && !duplicate);
            NavigateToolkit("Disk Space Explorer", () => space.ShowPageAsync(null, null));
            probe("Disk space results remain available", PageField<TextBlock>(space, "status").Text == "Scan complete" &&
                PageField<object>(space, "result") != null);

            // The first child is parented to the hidden space page, the second to the visible
            // disks page.
            var firstChild = new ToolkitPageWindow { Title = "First child", Content = new TextBlock { Text = "First child" } };
            Task<bool?> firstTask = firstChild.ShowPageAsync(space, null);
            NavigateToolkit("Disk Tools", () => disks.ShowPageAsync(null, null));
            var secondChild = new ToolkitPageWindow { Title = "Second child", Content = new TextBlock { Text = "Second child" } };
            Task<bool?> secondTask = secondChild.ShowPageAsync(disks, null);
            // Setting DialogResult on the hidden child completes its task with true while the
            // other child stays open.
            firstChild.DialogResult = true;
            probe("Hidden child returns immediately while other child stays open", firstTask.IsCompleted &&
                firstTask.Result == true && !secondTask.IsCompleted);
            probe("Hidden completion does not steal current view", hostedPages.Last(x => x.Page == secondChild).Layout.Visibility == Visibility.Visible);
            secondChild.Close();
            probe("Child close restores its own parent", hostedPages.Last(x => x.Page == disks).Layout.Visibility == Visibility.Visible);

            var imaging = new ImagingWindow(null, RecoverySource.Image(sourceFile), appDirectory);
            Task<bool?> imagingTask = imaging.ShowPageAsync(disks, null);
            string copyFolder = Path.Combine(folder, "copies");
            Directory.CreateDirectory(copyFolder);
            // Copies the fixture into copies while the section is then hidden, and its completion
            // is awaited below.
            Task imagingRun = imaging.Begin(copyFolder, null);
            NavigateToolkit("Overview", () => ShowHome(true));
            probe("Imaging continues when section is hidden", imaging.HasWork && !imagingTask.IsCompleted);
            AwaitUi(imagingRun);
            probe("Background imaging finishes successfully", PageField<Button>(imaging, "use").IsEnabled);
            probe("Background completion leaves Overview visible", activeTool == "Overview" && home.Visibility == Visibility.Visible);
            imaging.Close();

            // WorkRunning and ExclusiveWork both report true, so this page blocks other operations
            // until closed.
            var guarded = new ToolkitPageWindow { Title = "Protected write", Content = new TextBlock { Text = "Protected write" },
                WorkRunning = () => true, ExclusiveWork = () => true };
            bool canClose = false;
            int closeAttempts = 0;
            guarded.Closing += (source, arguments) => { closeAttempts++; if (!canClose) arguments.Cancel = true; };
            NavigateToolkit("Rescue Creator", () => guarded.ShowPageAsync(null, null));
            NavigateToolkit("Overview", () => ShowHome(true));
            probe("Navigation never invokes protected close handler", closeAttempts == 0 && !guarded.Finished);
            probe("New work is blocked during protected write", ToolkitOperationConflict(null, false) == "Rescue Creator");
            // Closing is attempted exactly once and refused, so CloseToolkitPages returns false
            // and Rescue Creator stays active.
            probe("App close still honours active task guard", !CloseToolkitPages() &&
                !guarded.Finished && closeAttempts == 1 && activeTool == "Rescue Creator");
            canClose = true;
            guarded.Close();
            probe("Fixtures unchanged by simultaneous scans", UpdateTrust.HashFile(sourceFile) == sourceHash);
            probe("Finished tasks permit updating", !pageStack.Any(p => p.HasWork));
            RequireUpdateIdle();
            // closes == 1 requires the disks page to have closed exactly once across the whole
            // test.
            probe("All retained tools close cleanly", CloseToolkitPages() && hostedPages.Count == 0 &&
                pageStack.Count == 0 && disksLife.IsCompleted && spaceLife.IsCompleted && closes == 1);
            File.WriteAllLines(System.IO.Path.Combine(folder, "RESULT.txt"), checks.Select(x => x.Key + ": " + x.Value));
            // Hooks are cleared after results are written, so later pages no longer use them.
            ToolkitPageWindow.PresentAsync = null;
            ToolkitPageWindow.AllowOperation = null;
            return checks.All(x => x.Value) ? 0 : 1;
        }

        /// <summary>
        /// Returns null when no element has that name or it is not a T.
        /// </summary>
        private T Get<T>(string name) where T : class
        {
            return window.FindName(name) as T;
        }

        private TextBlock Text(string name)
        {
            return Get<TextBlock>(name);
        }

        /// <summary>
        /// Shows only the exception message, owned by the main window, with an OK button.
        /// </summary>
        private void Error(Exception ex)
        {
            MessageBox.Show(window, ex.Message, "Universal Toolkit", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }
}
