/*
 * Routes the command line to the update installer, to one of many headless smoke tests or
 * off-screen renderers, or to the normal interactive launch. Main handles the apply-update switch
 * itself and otherwise calls Start. Start builds the WPF Application and an App controller, loads
 * the main window from the embedded XAML resource, then checks args[0] together with the exact
 * argument count in a fixed order; the first match returns its exit code. Test and render modes
 * reuse the controller's window and its Bind or BindHome setup. The interactive path wires toolkit
 * page hooks, error handling and a one-time startup update check before running the message loop,
 * and any exception ends with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using CornerRadius = System.Windows.CornerRadius;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using ListBox = System.Windows.Controls.ListBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;

namespace AlleZa
{
    public sealed partial class App
    {
        /// <summary>
        /// WPF requires the UI thread to be a single-threaded apartment; creating the Application
        /// or any window on an MTA thread throws.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // updater.exe is this program started from an update stage folder, where only
            // ZALDAVO.Rescue.exe is copied beside it. Its switch is handled before Start is
            // compiled, because Start's body names the other assemblies' types.
            if (args.Length == 2 && args[0] == "--apply-update") return UpdateInstaller.Run(args[1]);
            return Start(args);
        }

        /// <summary>
        /// NoInlining keeps Start a separate method that the JIT compiles only when it is called.
        /// If it were folded into Main, the types it names would be resolved while Main is
        /// compiled, before the update switch is checked.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Start(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "--apply-update")
                {
                    return UpdateInstaller.Run(args[1]);
                }
                if (args.Length == 2 && args[0] == "--update-feed-test")
                {
                    return UpdateTests.CheckLiveFeed(args[1]);
                }
                // The Application exists before any mode builds a window. The controller holds the
                // window, session, catalog and timer that most later modes read.
                Application app = new Application();
                App controller = new App();
                if (args.Length == 2 && args[0] == "--update-self-test")
                {
                    // The default shutdown mode would end the application when the last window
                    // closes. Explicit shutdown keeps it alive while the self test opens and
                    // closes windows.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    return UpdateTests.RunAndReport(args[1]);
                }
                if (args.Length == 3 && args[0] == "--preview-smoke")
                {
                    return PreviewWindow.Smoke(args[1], args[2]);
                }
                if (args.Length == 4 && args[0] == "--imaging-smoke")
                {
                    return ImagingWindow.Smoke(args[1], args[2], args[3]);
                }
                // If the resource is missing, the stream is null and loading fails. That exception
                // reaches the catch below, so Start returns 1.
                using (Stream xaml = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml"))
                {
                    controller.window = (Window)XamlReader.Load(xaml);
                }
                using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    // The icon is optional; without it the window keeps the default icon.
                    if (icon != null)
                    {
                        // OnLoad decodes the pixels immediately, so the stream can be disposed
                        // when the using block ends without losing the image.
                        controller.window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(icon, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    }
                }
                controller.Get<Image>("BrandLogo").Source = BrandIdentity.Logo;
                // Each resize re-runs AdaptLayout with the rendered height, so the layout follows
                // the window from here on in every mode.
                controller.window.SizeChanged += delegate { controller.AdaptLayout(controller.window.RenderSize.Height, 0); };
                if (args.Length == 4 && args[0] == "--ui-disktools-smoke")
                {
                    // No message loop runs yet because app.Run is never reached in this mode. The
                    // dispatcher context makes await continuations inside the smoke test resume on
                    // this UI thread.
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
                    return DiskToolsWindow.Smoke(controller.window, controller.appDirectory, args[1], args[2], args[3]);
                }
                if (args.Length == 2 && args[0] == "--render-scan-info")
                {
                    RenderHidden(controller.MakeScanInfo(), args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-scan-progress")
                {
                    controller.Bind();
                    // Stopping the controller's periodic timer keeps it from overwriting the
                    // sample progress before the screenshot is taken.
                    controller.timer.Stop();
                    // Fixed sample values give a repeatable image: 38.4 percent done, 412 seconds
                    // left and 257 seconds elapsed.
                    controller.ShowScanProgress(new ScanProgressView { Label = "Content search · pass 1", Percent = 38.4, SecondsLeft = 412, ElapsedSeconds = 257 });
                    RenderHidden(controller.window, args[1]); return 0;
                }
                if (args.Length == 3 && args[0] == "--ui-apple-smoke")
                {
                    return controller.TestApplePage(args[1], args[2]);
                }
                if (args.Length == 2 && args[0] == "--ui-background-smoke")
                {
                    return controller.TestBackgroundTools(args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-pages-smoke")
                {
                    return controller.TestToolkitPages(args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-system-smoke")
                {
                    controller.BindHome(); controller.ShowHome(true);
                    // The lines are written to args[1] and the screenshot to args[1] plus ".png".
                    // The exit code is 1 if any line contains "unavailable" or "No disk
                    // information".
                    string[] info = ReadHomeSystemInformation();
                    controller.DisplaySystemInformation(info);
                    File.WriteAllLines(args[1], info);
                    controller.window.Width = controller.window.MinWidth;
                    controller.window.Height = controller.window.MinHeight;
                    RenderHidden(controller.window, args[1] + ".png");
                    return info.Any(x => x.Contains("unavailable") || x.Contains("No disk information")) ? 1 : 0;
                }
                if (args.Length == 2 && (args[0] == "--render-recovery" || args[0] == "--render-recovery-min"))
                {
                    controller.Bind();
                    controller.timer.Stop();
                    // The "-min" variant shrinks the window to its minimum size before the
                    // recovery page is shown and rendered.
                    if (args[0].EndsWith("-min")) { controller.window.Width = controller.window.MinWidth; controller.window.Height = controller.window.MinHeight; }
                    controller.ShowHome(false);
                    RenderHidden(controller.window, args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-home")
                {
                    controller.BindHome(); controller.ShowHome(true);
                    RenderHidden(controller.window, args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--ui-updates-smoke")
                {
                    return controller.TestUpdateButtons(args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-home-smoke")
                {
                    return controller.TestHome(args[1]);
                }
                if (args.Length == 3 && args[0] == "--ui-space-smoke")
                {
                    return DiskSpaceWindow.Smoke(controller.window, args[1], args[2]);
                }
                if (args.Length == 2 && args[0] == "--ui-smart-smoke")
                {
                    return SmartWindow.Smoke(controller.window, args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-creator-review")
                {
                    return BootMediaWindow.Review(controller.window, controller.appDirectory, args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-boot-smoke")
                {
                    return BootMediaWindow.Smoke(controller.window, controller.appDirectory, args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-temperature-smoke")
                {
                    return controller.TestTemperatures(args[1]);
                }
                if (args.Length == 2 && args[0] == "--ui-temperature-live")
                {
                    return controller.TestTemperatureLive(args[1]);
                }
                if (args.Length == 2 && args[0] == "--render-home-min")
                {
                    controller.window.Width = controller.window.MinWidth; controller.window.Height = controller.window.MinHeight;
                    controller.BindHome(); controller.ShowHome(true);
                    RenderHidden(controller.window, args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-disktools-contrast")
                {
                    // Differs from the plain disk tools render only by a fixed window Height of
                    // 1150.
                    RenderHidden(new DiskToolsWindow(controller.window, controller.appDirectory, true) { Height = 1150 }, args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-disktools")
                {
                    RenderHidden(new DiskToolsWindow(controller.window, controller.appDirectory, true), args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-filters")
                {
                    RenderHidden(controller.MakeFilters(), args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--ui-style-smoke")
                {
                    return controller.TestAppearance(args[1]);
                }
                if (args.Length == 3 && args[0] == "--ui-health-smoke")
                {
                    return controller.TestHealthReview(args[1], args[2]);
                }
                if (args.Length == 2 && args[0] == "--ui-browser-smoke")
                {
                    return controller.TestBrowser(args[1]);
                }
                if (args.Length == 2 && args[0] == "--render-drives")
                {
                    controller.Bind(); controller.timer.Stop();
                    // The two sample sources have sizes that match their labels: 34359738368 is 32
                    // × 2^30 bytes and 1099511627776 is 2^40 bytes.
                    RenderHidden(controller.MakeDrivePicker(new[] {
                        new RecoverySource { Label = "SD card (E:)  |  32 GiB", Size = 34359738368, Path = "sample-card" },
                        new RecoverySource { Label = "External drive (F:)  |  1 TiB", Size = 1099511627776, Path = "sample-drive" }
                    }), args[1]);
                    return 0;
                }
                if (args.Length == 4 && args[0] == "--ui-salvage-smoke")
                {
                    return controller.TestSalvageWorkflow(args[1], args[2], args[3]);
                }
                // Five variants share one flow: args[1] is the disk image to scan, args[2] the
                // destination folder and args[3] the report file.
                if (args.Length == 4 && (args[0] == "--ui-smoke" || args[0] == "--ui-record-smoke" || args[0] == "--ui-thorough-smoke" || args[0] == "--ui-advanced-smoke" || args[0] == "--ui-compression-smoke"))
                {
                    // plainSmoke is true only for --ui-smoke itself.
                    bool plainSmoke = args[0] == "--ui-smoke", compressionTest = args[0] == "--ui-compression-smoke", advancedTest = args[0] == "--ui-advanced-smoke";
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
                    controller.Bind();
                    RecoverySource smokeSource = RecoverySource.Image(args[1]);
                    controller.Get<ComboBox>("SourceCombo").ItemsSource = new[] { smokeSource };
                    controller.Get<ComboBox>("SourceCombo").SelectedItem = smokeSource;
                    controller.Get<TextBox>("DestinationBox").Text = args[2];
                    // The thorough and advanced variants pick scan mode index 1; the others pick
                    // index 0.
                    controller.Get<ComboBox>("ScanModeCombo").SelectedIndex = (args[0] == "--ui-thorough-smoke" || advancedTest) ? 1 : 0;
                    // Raising ClickEvent runs the Start button's handlers exactly as a user click
                    // would, so the scan starts through the real UI path.
                    controller.Get<Button>("StartButton").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // A nested dispatcher frame pumps messages until the timer clears Continue.
                    // This lets the scan's UI-thread work and bindings progress while Start waits
                    // synchronously.
                    DispatcherFrame frame = new DispatcherFrame();
                    DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                    DispatcherTimer waitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    waitTimer.Tick += delegate
                    {
                        // The wait ends once the session is Completed and the catalog holds enough
                        // files: 1 for compression, 4 for the plain smoke and 2 otherwise. The
                        // thorough variant also needs a ScanMethod starting with "Lost
                        // filesystems". After 45 seconds the wait ends regardless of progress.
                        if ((controller.session != null && controller.session.Status == "Completed" && controller.catalog.Count >= (compressionTest ? 1 : (plainSmoke ? 4 : 2)) && (args[0] != "--ui-thorough-smoke" || controller.session.ScanMethod.StartsWith("Lost filesystems"))) || DateTime.UtcNow > deadline)
                        {
                            waitTimer.Stop();
                            frame.Continue = false;
                        }
                    };
                    waitTimer.Start();
                    Dispatcher.PushFrame(frame);
                    waitTimer.Stop();
                    controller.timer.Stop();
                    // The condition is evaluated again after the wait, so a timeout shows up as
                    // false in the report.
                    bool completed = controller.session != null && controller.session.Status == "Completed" && controller.catalog.Count >= (compressionTest ? 1 : (plainSmoke ? 4 : 2)) && (args[0] != "--ui-thorough-smoke" || controller.session.ScanMethod.StartsWith("Lost filesystems"));
                    if (!plainSmoke)
                    {
                        controller.Get<ComboBox>("MethodCombo").SelectedIndex = compressionTest ? 8 : (advancedTest ? 3 : 1);
                    }
                    controller.Get<TextBox>("SearchBox").Text = compressionTest ? "mixed-4096.txt" : (advancedTest ? "Photo-original.jpg" : "jpg");
                    DataGrid grid = controller.Get<DataGrid>("ResultsGrid");
                    // The search must leave exactly one visible row. In every variant except the
                    // plain smoke, all visible rows must also be record-based.
                    bool filtered = grid.Items.Count == 1 && (plainSmoke || System.Linq.Enumerable.All(System.Linq.Enumerable.Cast<RecoveredFile>(grid.Items), f => f.IsRecordBased));
                    grid.SelectedIndex = 0;
                    // The compression variant checks the preview text for "Compressed NTFS"; the
                    // others require the selected row's image preview to have been decoded.
                    bool previewReady = compressionTest ? controller.Text("PreviewDetail").Text.Contains("Compressed NTFS") : controller.Get<Image>("PreviewImage").Source != null;
                    bool controlsIdle = controller.Get<Button>("StartButton").IsEnabled && controller.Get<Button>("StopButton").Visibility == Visibility.Collapsed;
                    bool noDefaultSelection = !controller.Get<Button>("SaveSelectedButton").IsEnabled && controller.selectedPaths.Count == 0;
                    RecoveredFile row = grid.SelectedItem as RecoveredFile;
                    // A checkbox is built from the first column's cell template outside the grid
                    // and given the selected row as its DataContext. This exercises the checkbox
                    // binding without needing a realized grid row.
                    System.Windows.Controls.CheckBox checkBox = (System.Windows.Controls.CheckBox)((DataGridTemplateColumn)grid.Columns[0]).CellTemplate.LoadContent();
                    checkBox.DataContext = row;
                    // An empty Invoke at DataBind priority returns only after pending binding work
                    // has run, so the binding exists before it is read.
                    checkBox.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);
                    System.Windows.Data.BindingExpression checkBindingExpression = checkBox.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
                    if (checkBindingExpression != null) { checkBindingExpression.UpdateTarget(); }
                    // SetCurrentValue changes the value without replacing the binding, as a local
                    // value would. UpdateSource then pushes the check into the bound row.
                    checkBox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
                    if (checkBindingExpression != null) { checkBindingExpression.UpdateSource(); }
                    checkBox.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);
                    // Passes only if both the row's own flag and the controller's selectedPaths
                    // reflect the tick.
                    bool checkBoxSelectedRow = row != null && row.Selected && controller.selectedPaths.Contains(row.Path);
                    // Searching for "png" hides the selected JPEG row. The summary must then
                    // report "1 hidden" while Save stays enabled, proving the selection outlives
                    // the filter.
                    controller.Get<TextBox>("SearchBox").Text = "png";
                    if (!plainSmoke) { controller.Get<ComboBox>("MethodCombo").SelectedIndex = 2; }
                    bool hiddenSelectionSurvived = controller.Text("SelectionSummary").Text.Contains("1 hidden") && controller.Get<Button>("SaveSelectedButton").IsEnabled;
                    controller.PersistSelection();
                    // Reads the selection back from the session folder to confirm that
                    // PersistSelection wrote the ticked path.
                    bool persisted = SelectionStore.Load(controller.session.Folder).Contains(row.Path);
                    // The export runs as a task that a second nested frame waits on, polled every
                    // 100 ms with a 30 second deadline.
                    Task<ExportResult> export = controller.SaveSelectionTo(args[2]);
                    frame = new DispatcherFrame(); deadline = DateTime.UtcNow.AddSeconds(30);
                    DispatcherTimer exportTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    exportTimer.Tick += delegate
                    {
                        if (export.IsCompleted || DateTime.UtcNow > deadline)
                        {
                            exportTimer.Stop(); frame.Continue = false;
                        }
                    };
                    exportTimer.Start(); Dispatcher.PushFrame(frame); exportTimer.Stop();
                    // If the export has not finished by the deadline, the result is null and the
                    // save check fails. A faulted export rethrows here and ends in the catch.
                    ExportResult result = export.IsCompleted ? export.GetAwaiter().GetResult() : null;
                    // Exactly one file may be copied with no errors: one file matching the
                    // searched name and no PNG anywhere under the export folder.
                    bool onlySelectedSaved = result != null && result.Copied == 1 && result.Errors.Count == 0 && Directory.GetFiles(result.Folder, compressionTest ? "mixed-4096.txt" : "*.jpg", SearchOption.AllDirectories).Length == 1 && Directory.GetFiles(result.Folder, "*.png", SearchOption.AllDirectories).Length == 0;
                    // Exporting copies files out of the workspace; the scanned file must still
                    // exist and the catalog must still meet the required count.
                    bool scanKeptFile = File.Exists(row.Path) && controller.catalog.Count >= (compressionTest ? 1 : (plainSmoke ? 4 : 2));
                    controller.SetShownSelection(false);
                    bool cleared = controller.selectedPaths.Count == 0 && !controller.Get<Button>("SaveSelectedButton").IsEnabled;
                    // The runner is disposed before the report is written, so nothing from the
                    // scan outlives the test.
                    if (controller.runner != null)
                    {
                        controller.runner.Dispose();
                    }
                    // The report has one line per check. The exit code is 0 only if all eleven
                    // checks hold.
                    File.WriteAllText(args[3], "Scan completed through UI: " + completed + "\r\nSearch filter: " + filtered + "\r\n" + (compressionTest ? "Compression details shown: " : "JPEG preview decoded: ") + previewReady + "\r\nControls returned to idle: " + controlsIdle + "\r\nNo files selected by default: " + noDefaultSelection + "\r\nCheckbox binding selects file: " + checkBoxSelectedRow + "\r\nHidden selection survives filter: " + hiddenSelectionSurvived + "\r\nSelection persisted: " + persisted + "\r\nOnly selected file saved: " + onlySelectedSaved + "\r\nScan copies retained: " + scanKeptFile + "\r\nClear selection works: " + cleared);
                    return completed && filtered && previewReady && controlsIdle && noDefaultSelection && checkBoxSelectedRow && hiddenSelectionSurvived && persisted && onlySelectedSaved && scanKeptFile && cleared ? 0 : 1;
                }
                // Catch-all for any other --render- switch, since the specific render switches
                // above are matched first. Names containing "min" render at minimum size; a third
                // argument loads a saved session and shows its results.
                if (args.Length >= 2 && args[0].StartsWith("--render-"))
                {
                    if (args[0].Contains("min")) { controller.window.Width = controller.window.MinWidth; controller.window.Height = controller.window.MinHeight; }
                    controller.AdaptLayout(controller.window.Height, 0);
                    if (args.Length == 3)
                    {
                        controller.Bind();
                        controller.timer.Stop();
                        controller.ShowHome(false);
                        controller.session = RecoverySession.Load(args[2]);
                        controller.catalog = Catalog.Read(controller.session.Folder, false);
                        controller.Filter();
                        controller.ShowBrowser(true);
                        controller.Text("StatusTitle").Text = "Scan finished · files are in your workspace";
                        controller.Text("StatusDetail").Text = "Files are already in your workspace. Open them directly, or optionally copy selected files to another folder.";
                        controller.Text("Stats").Text = controller.catalog.Count + " scan copies available for review";
                        controller.Get<ProgressBar>("Progress").Value = 100;
                        DataGrid grid = controller.Get<DataGrid>("ResultsGrid");
                        // Prefers a file whose content is all zeros for the screenshot and falls
                        // back to the first JPEG. If neither exists, nothing is selected.
                        RecoveredFile selected = controller.catalog.Files.FirstOrDefault(f => f.ContentStatus == "All zeros");
                        if (selected == null) { selected = controller.catalog.Files.FirstOrDefault(f => f.Type == "JPG"); }
                        grid.SelectedItem = selected;
                    }
                    // The window's content is moved into a hidden HwndSource so it can be rendered
                    // without showing the window. Resources, font and colours are copied onto it
                    // because they were previously inherited from the window.
                    FrameworkElement shell = (FrameworkElement)controller.window.Content;
                    shell.Resources = controller.window.Resources;
                    shell.SetValue(TextElement.FontFamilyProperty, controller.window.FontFamily);
                    shell.SetValue(TextElement.FontSizeProperty, controller.window.FontSize);
                    shell.SetValue(TextElement.ForegroundProperty, controller.window.Foreground);
                    ((Panel)shell).Background = controller.window.Background;
                    // An element can have only one visual parent, so the window must let go of the
                    // content before the HwndSource takes it as its root.
                    controller.window.Content = null;
                    // Casting truncates the window size to whole pixels, and those values set both
                    // the hidden source and the bitmap size.
                    int width = (int)controller.window.Width, height = (int)controller.window.Height;
                    using (HwndSource hidden = new HwndSource(new HwndSourceParameters("RaltaVo Universal Toolkit render") { Width = width, Height = height, WindowStyle = unchecked((int)0x80000000) }))
                    {
                        hidden.RootVisual = shell;
                        shell.Measure(new System.Windows.Size(width, height));
                        shell.Arrange(new Rect(0, 0, width, height));
                        shell.UpdateLayout();
                        // Waiting at ApplicationIdle lets queued bindings, layout and rendering
                        // work finish. The second layout pass then picks up any changes that work
                        // made.
                        shell.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                        shell.UpdateLayout();
                        // At 96 DPI one bitmap pixel equals one device-independent unit, so the
                        // PNG matches the window size exactly.
                        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                        bitmap.Render(shell);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using (FileStream output = File.Create(args[1])) { encoder.Save(output); }
                    }
                    return 0;
                }
                // Normal interactive launch, reached only when no test or render switch matched.
                DesktopShortcut.RefreshExisting();
                app.MainWindow = controller.window;
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                controller.Bind();
                // These static hooks route page presentation and operation checks from toolkit
                // pages through this controller.
                ToolkitPageWindow.Present = controller.PresentToolkitPage;
                ToolkitPageWindow.PresentAsync = controller.PresentToolkitPageAsync;
                ToolkitPageWindow.AllowOperation = controller.CheckToolkitOperation;
                controller.ShowHome(true);
                controller.StartTemperatures();
                // Clamps the size to the work area minus 16, but never below the minimum. For
                // example, a width of 1400 on a 1366-wide work area becomes 1350; if the minimum
                // is larger, the minimum wins.
                controller.window.Width = Math.Max(controller.window.MinWidth, Math.Min(controller.window.Width, SystemParameters.WorkArea.Width - 16));
                controller.window.Height = Math.Max(controller.window.MinHeight, Math.Min(controller.window.Height, SystemParameters.WorkArea.Height - 16));
                // Exceptions on the UI thread are logged in full, but the notice shows only the
                // first 1500 characters. Setting Handled keeps the application running instead of
                // letting the exception terminate it.
                app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs eventArgs)
                {
                    string error = eventArgs.Exception.ToString();
                    string details = "An unexpected problem occurred, and the toolkit stopped this action instead of continuing in an unsafe state.\r\n\r\n" + (error.Length > 1500 ? error.Substring(0, 1500) : error);
                    controller.LogWarning("Unhandled interface error", error);
                    WarningWindow.Show(controller.window, "Something went wrong", "Could not complete that step", details, "Dismiss", "Try again");
                    controller.Text("StatusTitle").Text = "Action stopped"; controller.Text("StatusDetail").Text = "Dismiss the notice, change the target selection, and try the action again.";
                    eventArgs.Handled = true;
                };
                controller.window.ContentRendered += delegate
                {
                    // Interlocked.Exchange lets only the first ContentRendered queue the update
                    // check. ApplicationIdle priority delays the check until the window has
                    // finished its startup work.
                    if (Interlocked.Exchange(ref controller.startupUpdateCheckStarted, 1) == 0)
                    {
                        controller.window.Dispatcher.BeginInvoke(new Action(delegate { controller.FinishStartupUpdateCheck(); }), DispatcherPriority.ApplicationIdle);
                    }
                };
                // Run blocks until shutdown and returns the application's exit code. With
                // OnMainWindowClose, closing the main window ends it.
                return app.Run(controller.window);
            }
            catch (Exception ex)
            {
                // Test and render modes write the exception next to their last argument, so a
                // headless run leaves a file instead of a blocking message box.
                if (args.Length > 0 && (args[0].StartsWith("--render-") || args[0].StartsWith("--ui-")))
                {
                    File.WriteAllText(args[args.Length - 1] + ".error.txt", ex.ToString());
                }
                else
                {
                    System.Windows.MessageBox.Show(ex.ToString(), "RaltaVo Universal Toolkit could not start");
                }
                return 1;
            }
        }
    }
}
