using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace AlleZa
{
    // The self-test switches of Main that check one job each through the window: each writes one
    // "check: result" line per check to its report and returns 0 only when all hold.
    public sealed partial class App
    {
        static int Report(string report, Dictionary<string, bool> checks)
        {
            File.WriteAllLines(report, checks.Select(x => x.Key + ": " + x.Value));
            return checks.All(x => x.Value) ? 0 : 1;
        }

        /// <summary>
        /// --ui-apple-smoke FIXTURE REPORT: the Apple Drive Reader hosted as a page lists the
        /// volumes of a fixture image, then closes with its page.
        /// </summary>
        internal int TestApplePage(string fixture, string report)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Bind();
            timer.Stop();
            ShowHome(true);
            ToolkitPageWindow.PresentAsync = PresentToolkitPageAsync;
            ToolkitPageWindow.AllowOperation = CheckToolkitOperation;
            var run = new ReaderTestState { owner = this, fixture = fixture, report = report };
            // The poll closes the page by its deadline, before WaitForToolkitPages gives up.
            var poll = new ReaderTestPoll { run = run, deadline = DateTime.UtcNow.AddSeconds(30), watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) } };
            poll.watch.Tick += poll.Poll;
            poll.watch.Start();
            OpenAppleReader();
            var checks = new Dictionary<string, bool>();
            checks["Apple reader opens as a page"] = pageStack.Count == 1 && activeTool == "Apple Drive Reader";
            WaitForToolkitPages();
            poll.watch.Stop();
            checks["Fixture volumes listed (" + run.detail + ")"] = run.passed;
            checks["Closing the reader returns to the overview"] = pageStack.Count == 0 && home.Visibility == Visibility.Visible;
            ToolkitPageWindow.PresentAsync = null;
            ToolkitPageWindow.AllowOperation = null;
            return Report(report, checks);
        }

        /// <summary>
        /// --ui-home-smoke REPORT: the overview opens first, its sidebar names every tool, and the
        /// Data Recovery and Overview entries switch between the two views.
        /// </summary>
        internal int TestHome(string report)
        {
            BindHome();
            ShowHome(true);
            var checks = new Dictionary<string, bool>();
            checks["Overview opens first"] = home.Visibility == Visibility.Visible && toolPageHost.Visibility == Visibility.Collapsed && activeTool == "Overview";
            checks["Sidebar lists every tool"] = new[] { "Overview", "Data Recovery", "Disk Tools", "Drive Health", "Disk Space Explorer", "Apple Drive Reader", "Rescue Creator", "Check for updates", "Create desktop shortcut", "About & licences", "Donate" }
                .All(title => toolkitNavigation.Any(b => (string)b.Tag == title));
            checks["System and temperature cards built"] = homeSystemValues.Length == 3 && sensorSetupButton != null && cpuTemperature != null;
            recoveryNav.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            checks["Data Recovery entry opens the workspace"] = recoveryWorkspace.Visibility == Visibility.Visible && home.Visibility == Visibility.Collapsed && activeTool == "Data Recovery";
            overviewNav.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            checks["Overview entry returns"] = home.Visibility == Visibility.Visible && recoveryWorkspace.Visibility == Visibility.Collapsed;
            RenderHidden(window, report + ".png");
            return Report(report, checks);
        }

        /// <summary>
        /// --ui-health-smoke SESSION.XML REPORT: Check shown checks every listed copy of a saved
        /// scan, remembers the verdicts with it, and the health filters use them.
        /// </summary>
        internal int TestHealthReview(string sessionFile, string report)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Bind();
            timer.Stop();
            session = RecoverySession.Load(sessionFile);
            catalog = Catalog.Read(session.Folder, false);
            Filter();
            var checks = new Dictionary<string, bool>();
            DataGrid grid = Get<DataGrid>("ResultsGrid");
            AwaitUi(CheckFiles(grid.Items.Cast<RecoveredFile>().ToList()));
            checks["Every shown copy checked"] = catalog.Files.Count > 0 && catalog.Files.All(f => !string.IsNullOrEmpty(f.Health));
            checks["Verdicts remembered with the scan"] = Catalog.Read(session.Folder, false).Files.Count(f => f.Digest != null) == catalog.Files.Count(f => f.Digest != null);
            healthFilter = "Issues only";
            Filter();
            checks["Issues only lists every issue and nothing else"] = grid.Items.Count == catalog.Files.Count(f => f.HasIssue) && grid.Items.Cast<RecoveredFile>().All(f => f.HasIssue);
            healthFilter = "All health";
            hideDuplicates = true;
            Filter();
            checks["Identical extra copies hidden"] = grid.Items.Cast<RecoveredFile>().All(f => f.DuplicateOf == null) && grid.Items.Count == catalog.Files.Count(f => f.DuplicateOf == null);
            return Report(report, checks);
        }

        /// <summary>
        /// --ui-browser-smoke REPORT: Browse results shows the original folders; a folder lists its
        /// files and subfolders but not a folder whose name only starts the same.
        /// </summary>
        internal int TestBrowser(string report)
        {
            Bind();
            timer.Stop();
            catalog = new Catalog();
            foreach (string original in new[] { @"C:\Photos\a.jpg", @"C:\Photos\2020\b.jpg", @"C:\Photos2\c.jpg", null })
            {
                string name = original == null ? "d.jpg" : original.Substring(original.LastIndexOf('\\') + 1);
                catalog.Files.Add(new RecoveredFile { Name = name, Path = Path.Combine(Path.GetTempPath(), name), OriginalPath = original, Length = 1 });
            }
            catalog.Count = catalog.Files.Count;
            Filter();
            ShowBrowser(true);
            TreeView tree = Get<TreeView>("FolderTree");
            Func<string> shown = () => string.Join(",", Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>().Select(f => f.Name).OrderBy(n => n));
            var checks = new Dictionary<string, bool>();
            checks["Browse replaces the scan setup"] = Get<FrameworkElement>("BrowserPanel").Visibility == Visibility.Visible && Get<FrameworkElement>("SetupPanel").Visibility == Visibility.Collapsed && tree.Items.Count == 3;
            var drive = (TreeViewItem)tree.Items[1];
            drive.IsExpanded = true;
            ((TreeViewItem)drive.Items[0]).IsSelected = true;
            checks["A folder lists its files and subfolders"] = shown() == "a.jpg,b.jpg";
            ((TreeViewItem)tree.Items[2]).IsSelected = true;
            checks["Files without a folder listed apart"] = shown() == "d.jpg";
            ((TreeViewItem)tree.Items[0]).IsSelected = true;
            checks["All folders lists everything"] = shown() == "a.jpg,b.jpg,c.jpg,d.jpg";
            ShowBrowser(false);
            checks["Scan setup returns"] = Get<FrameworkElement>("SetupPanel").Visibility == Visibility.Visible && Get<Button>("StartButton").Visibility == Visibility.Visible;
            return Report(report, checks);
        }

        /// <summary>
        /// --ui-salvage-smoke IMAGE WORKSPACE REPORT: a Thorough scan salvages files from damaged or
        /// rebuilt records, flags them for checking, and saves them; the scan copies stay.
        /// </summary>
        internal int TestSalvageWorkflow(string image, string workspace, string report)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Bind();
            RecoverySource source = RecoverySource.Image(image);
            Get<ComboBox>("SourceCombo").ItemsSource = new[] { source };
            Get<ComboBox>("SourceCombo").SelectedItem = source;
            Get<TextBox>("DestinationBox").Text = workspace;
            Get<ComboBox>("ScanModeCombo").SelectedIndex = 1;
            Get<Button>("StartButton").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The one-second tick polls the scan and reads the results; the wait ends after 120 s.
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            while ((runner == null || runner.Running || catalogBusy) && DateTime.UtcNow < deadline)
            {
                Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                Thread.Sleep(20);
            }
            timer.Stop();
            var checks = new Dictionary<string, bool>();
            checks["Thorough scan completed"] = session != null && session.Status == "Completed" && session.ScanMethod.StartsWith("Lost filesystems");
            List<RecoveredFile> salvaged = catalog.Files.Where(f => f.ContentStatus.EndsWith("· verify")).ToList();
            checks["Salvaged files listed"] = salvaged.Count > 0;
            checks["Salvaged files flagged for checking"] = salvaged.All(f => f.HasIssue);
            foreach (RecoveredFile file in salvaged) file.Selected = true;
            Task<ExportResult> export = SaveSelectionTo(workspace);
            AwaitUi(export);
            checks["Salvaged files saved"] = export.Result != null && export.Result.Copied == salvaged.Count && export.Result.Errors.Count == 0;
            checks["Scan copies retained"] = salvaged.All(f => File.Exists(f.Path));
            if (runner != null) runner.Dispose();
            return Report(report, checks);
        }
    }
}
