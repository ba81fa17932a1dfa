/*
 * Scans a drive or folder on a background task, then lets the user browse the folder tree by size.
 * StartScan runs DiskSpaceScan.Scan off the UI thread and posts progress back through a Progress
 * callback. When the scan returns, StartScan fills the largest-files grid and hands the root
 * folder to Show. Show lists subfolders at once, then merges in a file listing fetched on another
 * task, using the view counter to drop listings that arrive too late. The cancellation field
 * doubles as the busy flag: UpdateControls, WorkRunning, the double-click handler and the progress
 * callback all read it. Smoke drives the same path without a running application and checks the
 * totals against a direct file enumeration.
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
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlleZa
{
    /// <summary>
    /// Disk Space Explorer: scans a drive or folder with DiskSpaceScan, then shows each folder's
    /// subfolders and largest files by size, the largest files overall, and opens them in Windows
    /// Explorer.
    /// </summary>
    public sealed class DiskSpaceWindow : ToolkitPageWindow
    {
        /// <summary>
        /// The combo box is editable, and StartScan reads its Text, so a typed folder path is
        /// scanned as well as a listed drive.
        /// </summary>
        readonly ComboBox source;
        readonly TextBlock status, detail, here;
        readonly ProgressBar progress;
        readonly DataGrid folders, largest;
        readonly TabControl views;
        readonly Button scan, stop, up, reveal;
        /// <summary>
        /// Non-null exactly while a scan runs.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// The last finished or stopped scan; null before the first scan and while a new one runs,
        /// which keeps Show in Explorer disabled.
        /// </summary>
        SpaceResult result;
        /// <summary>
        /// The folder whose contents fill the Folders grid; Up one folder moves to its Parent.
        /// </summary>
        SpaceFolder shown;
        /// <summary>
        /// Bumped on each folder shown, so a slower file listing of an earlier folder is dropped.
        /// </summary>
        int view;

        public DiskSpaceWindow(Window owner)
        {
            // Owner is set only when a loaded owner window is given.
            if (owner != null && owner.IsLoaded) Owner = OwnerFor(owner);
            Title = "Disk Space Explorer · MELRORIA"; Width = 1040; Height = 760; MinWidth = 820; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            App.StyleDialog(this, OwnerFor(owner));
            var root = new DockPanel { Margin = new Thickness(26) }; Content = root;
            var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            top.Children.Add(BrandIdentity.Header("Disk Space Explorer"));
            source = new ComboBox { IsEditable = true, MinWidth = 320, MinHeight = 34, ToolTip = "A drive or a full folder path, such as C:\\ or C:\\Users" };
            // Each drive's root name becomes a choice, and the first is preselected so Scan works
            // without typing.
            source.ItemsSource = DriveInfo.GetDrives().Select(d => d.Name).ToList();
            if (source.Items.Count > 0) source.SelectedIndex = 0;
            scan = new Button { Content = "Scan" }; ToolkitDesign.Accent(scan);
            stop = new Button { Content = "Stop" }; ToolkitDesign.Secondary(stop);
            foreach (Button button in new[] { scan, stop }) { button.Padding = new Thickness(14, 8, 14, 8); button.Margin = new Thickness(8, 0, 0, 0); }
            var bar = ToolkitDesign.ActionBar(source, scan, stop); bar.Margin = new Thickness(0, 4, 0, 12); top.Children.Add(bar);
            status = new TextBlock { Text = "Choose a drive or folder", FontSize = 20, FontWeight = FontWeights.SemiBold };
            detail = new TextBlock { Text = "Only sizes are read. Linked folders are listed but not followed.", Foreground = ToolkitDesign.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            progress = new ProgressBar { Height = 6, Margin = new Thickness(0, 10, 0, 10) };
            top.Children.Add(status); top.Children.Add(detail); top.Children.Add(progress);
            up = new Button { Content = "Up one folder" }; reveal = new Button { Content = "Show in Explorer" };
            var back = new Button { Content = "Back" };
            foreach (Button button in new[] { up, reveal, back }) { button.Padding = new Thickness(13, 8, 13, 8); button.Margin = new Thickness(0, 0, 8, 0); ToolkitDesign.Secondary(button); }
            var actions = ToolkitDesign.ActionBar(up, reveal, back); actions.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            here = new TextBlock { Foreground = ToolkitDesign.Muted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(here, Dock.Top); root.Children.Add(here);
            // The Folders grid's first column binds Name, while the largest-files grid binds Path,
            // because those files can come from any folder under the root.
            folders = Rows("Name"); largest = Rows("Path");
            views = new TabControl();
            views.Items.Add(new TabItem { Header = "Folders", Content = folders });
            views.Items.Add(new TabItem { Header = "Largest files", Content = largest });
            root.Children.Add(views);
            scan.Click += async (s, e) => await StartScan();
            // Stop only requests cancellation: the scan still returns a partial result and
            // StartScan's finally clears the field. Disabling the button blocks repeat presses in
            // the meantime.
            stop.Click += (s, e) => { if (cancellation != null) { cancellation.Cancel(); stop.IsEnabled = false; } };
            // At the root Parent is null, so the click does nothing.
            up.Click += async (s, e) => { if (shown != null && shown.Parent != null) await Show(shown.Parent); };
            // A folder opens on double-click; a linked folder was not read, so it has nothing to show.
            folders.MouseDoubleClick += async (s, e) =>
            {
                var row = folders.SelectedItem as SpaceRow;
                // Opening a folder is refused while a scan runs, since result and shown are being
                // reset then.
                if (row != null && row.Folder != null && !row.Folder.Skipped && cancellation == null) await Show(row.Folder);
            };
            reveal.Click += (s, e) => Reveal();
            back.Click += (s, e) => Close();
            // Closing does not wait; it only asks a running scan to stop so the background task
            // ends early.
            Closed += (s, e) => { if (cancellation != null) cancellation.Cancel(); };
            // Reports the same busy state that UpdateControls derives from cancellation.
            WorkRunning = () => cancellation != null;
            UpdateControls();
        }

        /// <summary>
        /// Builds a read-only, single-selection grid. The Size, Share and Files columns show
        /// formatted text but sort by the numeric Bytes, Percent and Files properties through
        /// SortMemberPath, so "900 MB" sorts below "1.2 GB".
        /// </summary>
        static DataGrid Rows(string first)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, MinRowHeight = 30 };
            grid.Columns.Add(new DataGridTextColumn { Header = first, Binding = new Binding(first), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Binding("Kind"), Width = new DataGridLength(150) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Binding("Size"), Width = new DataGridLength(100), SortMemberPath = "Bytes" });
            grid.Columns.Add(new DataGridTextColumn { Header = "Share", Binding = new Binding("Share"), Width = new DataGridLength(70), SortMemberPath = "Percent" });
            grid.Columns.Add(new DataGridTextColumn { Header = "Files", Binding = new Binding("Count"), Width = new DataGridLength(90), SortMemberPath = "Files" });
            return grid;
        }

        void UpdateControls()
        {
            // Every enabled state derives from this flag plus shown and result, so this method
            // must run after any of the three changes.
            bool idle = cancellation == null;
            source.IsEnabled = scan.IsEnabled = idle;
            stop.IsEnabled = !idle;
            progress.IsIndeterminate = !idle;
            up.IsEnabled = idle && shown != null && shown.Parent != null;
            reveal.IsEnabled = idle && result != null;
        }

        /// <summary>
        /// Scans the folder typed or chosen in source. Progress shows while the page is hidden.
        /// </summary>
        async Task StartScan()
        {
            // Returns without scanning when a scan is already running or CanStartOperation
            // refuses.
            if (cancellation != null || !CanStartOperation(false)) return;
            string path = source.Text;
            var token = new CancellationTokenSource();
            // The token is stored before any await so the buttons, the double-click handler and
            // the progress callback see the busy state at once. Clearing result and shown keeps
            // the previous tree from being browsed meanwhile.
            cancellation = token; result = null; shown = null;
            folders.ItemsSource = largest.ItemsSource = null; here.Text = "";
            UpdateControls();
            status.Text = "Scanning…"; detail.Text = "Reading folder sizes. Nothing is changed.";
            // Progress is created on the UI thread, so its callback runs there. Reports are posted
            // asynchronously and can land after the scan's finally block, so a report is only
            // shown while this scan's token is still current.
            var updates = new Progress<SpaceProgress>(p =>
            {
                if (cancellation == token) detail.Text = p.Files.ToString("N0") + " files · " + p.Folders.ToString("N0") + " folders · " + DiskSpaceScan.Size(p.Bytes) + "\n" + p.Path;
            });
            try
            {
                // Progress<T> implements Report only through IProgress<T>, hence the cast inside
                // the callback that the scan calls from the worker thread.
                SpaceResult found = await Task.Run(() => DiskSpaceScan.Scan(path, token.Token, p => ((IProgress<SpaceProgress>)updates).Report(p)));
                result = found;
                status.Text = found.Cancelled ? "Scan stopped · sizes are partial" : "Scan complete";
                // Only the first recorded issue is quoted: with Errors 3 the line reads "· 3
                // folders could not be read (…first issue…)", and the linked-folder note appears
                // only when SkippedFolders is above zero.
                detail.Text = DiskSpaceScan.Size(found.Root.Bytes) + " in " + found.Root.Files.ToString("N0") + " files and " + found.Root.Folders.ToString("N0") + " folders · " + found.Elapsed.TotalSeconds.ToString("0.0") + " s"
                    + (found.Errors > 0 ? " · " + found.Errors + " folders could not be read" + (found.Issues.Count > 0 ? " (" + found.Issues[0] + ")" : "") : "")
                    + (found.SkippedFolders > 0 ? " · " + found.SkippedFolders + " linked folders skipped" : "");
                // Share is measured against the whole root: a 2 GB file in an 8 GB scan shows 25.
                largest.ItemsSource = found.LargestFiles.Select(f => new SpaceRow { Name = Path.GetFileName(f.Path), Path = f.Path, Kind = "File", Bytes = f.Bytes, Percent = Share(f.Bytes, found.Root) }).ToList();
            }
            catch (Exception x) { status.Text = "Scan could not start"; detail.Text = x.Message; }
            finally
            {
                // Runs whether the scan finished, stopped or threw. Clearing cancellation returns
                // the page to idle, and the token is disposed only after Task.Run has completed,
                // so nothing uses it any longer.
                cancellation = null; token.Dispose();
                UpdateControls();
            }
            // Show runs after the finally block so the controls are already idle. If the scan
            // threw, result stays null and the grids stay empty.
            if (result != null) await Show(result.Root);
        }

        /// <summary>
        /// Percent of the given folder's size; a folder of 0 bytes gives 0 rather than the NaN or
        /// infinity that the division would produce.
        /// </summary>
        static double Share(long bytes, SpaceFolder folder) { return folder.Bytes > 0 ? 100.0 * bytes / folder.Bytes : 0; }

        /// <summary>
        /// Lists the folder's subfolders at once, then adds its largest files, read again from the
        /// folder, when that listing returns.
        /// </summary>
        async Task Show(SpaceFolder folder)
        {
            // Any later Show increments view, so mine identifies this call when its file listing
            // returns.
            shown = folder; int mine = ++view;
            // Subfolder rows come straight from the scan result. Kind prefers "skipped" over
            // "partly read" when both flags are set.
            var rows = folder.Children.Select(c => new SpaceRow { Name = c.Name, Path = c.FullPath, Bytes = c.Bytes, Files = c.Files, Percent = Share(c.Bytes, folder), Folder = c,
                Kind = c.Skipped ? "Linked folder · skipped" : c.Incomplete ? "Folder · partly read" : "Folder" }).ToList();
            // The grid gets a new sorted list each time. The unsorted rows list is kept so the
            // file rows can be appended below.
            folders.ItemsSource = rows.OrderByDescending(r => r.Bytes).ToList();
            here.Text = folder.FullPath + "  ·  " + DiskSpaceScan.Size(folder.Bytes);
            // Switches to the Folders tab so the folder just opened is visible.
            views.SelectedIndex = 0;
            UpdateControls();
            // The listing runs with no cancellation token, so it always completes; the check below
            // decides whether it is still wanted.
            SpaceListing files = await Task.Run(() => DiskSpaceScan.ListFiles(folder.FullPath, CancellationToken.None));
            // If the user opens A (view 1) and then B (view 2) before A's listing returns, A's
            // continuation sees 1 ≠ 2 and leaves B's rows alone.
            if (mine != view) return;
            // File shares are relative to the shown folder, not to the scan root.
            rows.AddRange(files.Files.Select(f => new SpaceRow { Name = Path.GetFileName(f.Path), Path = f.Path, Kind = "File", Bytes = f.Bytes, Percent = Share(f.Bytes, folder) }));
            folders.ItemsSource = rows.OrderByDescending(r => r.Bytes).ToList();
            // A listing error replaces the truncation note; otherwise a cut listing is noted, such
            // as "largest 500 of 12,000 files shown".
            if (files.Error != null) here.Text += "  ·  " + files.Error;
            else if (files.TotalFiles > files.Files.Count) here.Text += "  ·  largest " + files.Files.Count.ToString("N0") + " of " + files.TotalFiles.ToString("N0") + " files shown";
        }

        /// <summary>
        /// Opens the selected folder in Explorer, or the folder of the selected file with the file
        /// selected; with nothing selected, the folder shown.
        /// </summary>
        void Reveal()
        {
            // Tab 0 is Folders; any other tab reads the largest-files grid.
            var row = (views.SelectedIndex == 0 ? folders.SelectedItem : largest.SelectedItem) as SpaceRow;
            // With no row selected, the shown folder opens. A folder row opens that folder. A file
            // row, which includes every largest-files row since their Folder is null, uses
            // Explorer's /select, switch to open the parent folder with the file highlighted.
            string arguments = row == null ? (shown == null ? null : Format.Quote(shown.FullPath)) : row.Folder != null ? Format.Quote(row.Path) : "/select," + Format.Quote(row.Path);
            if (arguments == null) return;
            // explorer.exe is started directly rather than through the shell, and the process
            // object is disposed at once because nothing watches it.
            try { Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = false }).Dispose(); }
            catch (Exception x) { detail.Text = x.Message; }
        }

        /// <summary>
        /// Scans the folder through the page and compares the totals with a plain count of its
        /// files; one "name: result" line per check goes to report, a render to report + ".png".
        /// 0 when every check passed.
        /// </summary>
        internal static int Smoke(Window owner, string folder, string report)
        {
            // No Application.Run happens on this path, so awaits need the dispatcher context.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            // The window is built but never shown; its controls still work and can be inspected.
            var window = new DiskSpaceWindow(owner);
            // StartScan reads source.Text, so setting it stands in for typing a path.
            window.source.Text = folder;
            // Not awaited: StartScan runs up to its first await and returns, leaving the scan on
            // the thread pool.
            Task task = window.StartScan();
            var checks = new Dictionary<string, bool>();
            // Checked before any continuation can run, so it sees the busy state that StartScan
            // set synchronously.
            checks["Scan keeps the page busy"] = window.HasWork && !window.scan.IsEnabled;
            // A nested dispatcher loop runs the awaited continuations. The timer checks every 50
            // ms and ends the loop when the task finishes or after two minutes.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            DateTime deadline = DateTime.UtcNow.AddMinutes(2);
            timer.Tick += (s, e) => { if (task.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false; };
            timer.Start(); Dispatcher.PushFrame(frame); timer.Stop();
            if (!task.IsCompleted) throw new Exception("Disk space scan timed out");
            // An independent recursive count of the same folder, used as the reference for the
            // totals.
            var files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
            checks["Scan completes through UI"] = window.status.Text == "Scan complete" && window.result != null && !window.HasWork;
            checks["Total matches the folder"] = window.result.Root.Bytes == files.Sum(f => f.Length) && window.result.Root.Files == files.Length;
            // An empty folder passes without indexing LargestFiles.
            checks["Largest file listed first"] = files.Length == 0 || window.result.LargestFiles[0].Bytes == files.Max(f => f.Length);
            // StartScan awaits Show, so once the task has completed the grid already holds both
            // the subfolder and the file rows.
            checks["Folder contents listed by size"] = window.folders.Items.Cast<SpaceRow>().Select(r => r.Bytes).SequenceEqual(window.folders.Items.Cast<SpaceRow>().Select(r => r.Bytes).OrderByDescending(b => b));
            App.RenderHidden(window, report + ".png");
            File.WriteAllLines(report, checks.Select(c => c.Key + ": " + c.Value));
            // The return value is 0 only if every check is true; otherwise it is 1.
            return checks.All(c => c.Value) ? 0 : 1;
        }
    }
}
