/*
 * Wires the main window's controls to their handlers, fits the recovery layout to the window size,
 * and runs an offscreen appearance self-test. Bind connects buttons, tabs, combo boxes and the
 * results grid to methods elsewhere in App, starts a one-second timer and hooks Loaded and
 * Closing. AdaptLayout reads the shared toolkitShell field and named elements to choose compact or
 * wide settings. TestAppearance calls Bind itself, moves the window content into a separate host,
 * drives it through two sizes and several interactions, and writes every check to a report file.
 * AwaitUi pumps the dispatcher until a task finishes or times out.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Net.Http;
using Microsoft.Win32;

namespace AlleZa {
public sealed partial class App {
    void Bind() {
        BindHome();
        BindBrowser();
        BindRecoveryDesign();

        // The group header is built in code as a TextBlock bound to each group's Name, so grouped
        // rows in ResultsGrid get a semi-bold, light-coloured heading.
        var groupHeader = new FrameworkElementFactory(typeof(TextBlock));
        groupHeader.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        groupHeader.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        groupHeader.SetValue(TextBlock.MarginProperty, new Thickness(10, 10, 10, 6));
        groupHeader.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(232, 241, 250)));
        Get<DataGrid>("ResultsGrid").GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = groupHeader } });

        Get<Button>("RefreshButton").Click += async (s, e) => {
            await Refresh();
        };
        Get<Button>("CheckContentsButton").Click += async (s, e) => {
            await CheckSelectedContents();
        };
        Get<Button>("CheckShownButton").Click += OnCheckFiles;
        Get<Button>("FiltersButton").Click += (s, e) => ShowFilters();
        Get<Button>("OpenPreviewButton").Click += OnView;
        Get<Button>("ImageButton").Click += (s, e) => SelectImage();
        Get<Button>("CreateImageButton").Click += OnCreateImage;
        foreach (var tab in new[] { "AllTab", "PhotosTab", "VideosTab", "DocumentsTab", "OtherTab" }) {
            // "AllTab" maps to "All types" and every other tab drops its "Tab" suffix, so
            // "PhotosTab" becomes "Photos"; the local copy gives each handler its own category
            // value.
            string category = tab == "AllTab" ? "All types" : tab.Replace("Tab", "");
            Get<RadioButton>(tab).Checked += (s, e) => {
                // While syncingCategories is set, a tab checked from code does not overwrite
                // categoryFilter or re-run Filter.
                if (!syncingCategories) {
                    categoryFilter = category;
                    Filter();
                }
            };
        }
        Get<ComboBox>("SourceCombo").SelectionChanged += (s, e) => UpdateSource();
        Get<Button>("DestinationButton").Click += (s, e) => ChooseDestination();
        Get<ComboBox>("ProfileCombo").SelectionChanged += (s, e) => UpdateProfile();
        Get<Button>("StartButton").Click += (s, e) => Start();
        // The button is disabled and the title changed at once, before the runner has actually
        // stopped; with no runner only the UI changes.
        Get<Button>("StopButton").Click += (s, e) => { if (runner != null) runner.Stop("Scan stopped. Recovered files remain in your workspace; the last files may be incomplete. A new scan starts from the beginning."); Get<Button>("StopButton").IsEnabled = false; Text("StatusTitle").Text = "Stopping scan…"; };
        Get<Button>("OpenSessionButton").Click += async (s, e) => await OpenSession();
        Get<Button>("SelectShownButton").Click += (s, e) => SetShownSelection(true);
        Get<Button>("ClearSelectionButton").Click += (s, e) => SetShownSelection(false);
        Get<Button>("SaveSelectedButton").Click += OnExport;
        // Cancel only signals the token; the copy code decides when to stop, and nothing happens
        // when no copy is running.
        Get<Button>("CancelSaveButton").Click += (s, e) => { if (exportCancellation != null) exportCancellation.Cancel(); };
        Get<Button>("OpenSavedButton").Click += (s, e) => { if (lastSavedFolder != null) RevealFolder(lastSavedFolder); };
        Get<Button>("FolderButton").Click += (s, e) => { if (session != null) RevealFolder(session.Folder); };
        Get<Button>("LogButton").Click += (s, e) => {
            if (session == null) return;
            string engine = Path.Combine(session.Folder, "engine.log");
            // engine.log is preferred and records.log is the fallback; if neither exists nothing
            // is opened.
            var log = File.Exists(engine) ? engine : Path.Combine(session.Folder, "records.log");
            // Starting notepad.exe directly with a quoted path keeps session folders that contain
            // spaces intact.
            if (File.Exists(log)) Process.Start(new ProcessStartInfo("notepad.exe", Format.Quote(log)) { UseShellExecute = false });
        };
        Get<Button>("RevealButton").Click += (s, e) => {
            var item = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
            // The "/select," argument makes Explorer open the containing folder with this file
            // highlighted; nothing happens without a selected row.
            if (item != null) Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Format.Quote(item.Path)) { UseShellExecute = false });
        };
        Get<TextBox>("SearchBox").TextChanged += (s, e) => Filter();
        Get<ComboBox>("MethodCombo").SelectionChanged += (s, e) => Filter();
        Get<DataGrid>("ResultsGrid").SelectionChanged += (s, e) => Preview();
        Get<Button>("HelpButton").Click += (s, e) => {
            string guide = Path.Combine(appDirectory, "START-HERE.txt");
            if (File.Exists(guide)) Process.Start(new ProcessStartInfo("notepad.exe", Format.Quote(guide)) { UseShellExecute = false });
        };
        Get<Button>("AdminButton").Click += (s, e) => {
            try {
                // The runas verb asks Windows to relaunch the executable elevated; the window
                // closes only if Start returns, so a declined prompt lands in the catch and the
                // app stays open.
                Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas", WorkingDirectory = appDirectory });
                window.Close();
            } catch (Exception ex) {
                Error(ex);
            }
        };
        // When the process already runs elevated the button is relabelled and disabled, so it
        // cannot relaunch again.
        if (Safety.IsAdministrator) {
            Get<Button>("AdminButton").Content = "Administrator active";
            Get<Button>("AdminButton").IsEnabled = false;
        }
        Get<Button>("ScanInfoButton").Click += (s, e) => MakeScanInfo().ShowDialog();
        // The label shows the value with no decimals, so 42.6 reads "43%".
        Get<ProgressBar>("Progress").ValueChanged += (s, e) => Text("ProgressLabel").Text = Get<ProgressBar>("Progress").Value.ToString("F0") + "%";

        // OnTick runs once a second for the life of the window; both close paths below stop the
        // timer.
        timer = new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromSeconds(1) };
        timer.Tick += OnTick;
        timer.Start();
        // After the watchers are attached, the refresh and both update checks run one after
        // another, each awaited before the next starts.
        window.Loaded += async (s, e) => {
            Watch.On(Get<TextBox>("DestinationBox"));
            Watch.On(Text("DeviceLabel"));
            Watch.On(Text("ImageLabel"));
            await Refresh();
            await CheckForAppUpdate(false);
            await CheckForLiveToolsUpdate(false);
        };
        // Closing is decided in a fixed order: open toolkit pages, update restart, running
        // inspection, running copy, running scan; closingToolkit is reset whenever the close is
        // cancelled, and the selection is saved only when every guard passes.
        window.Closing += (s, e) => {
            if (pageStack.Count > 0) {
                closingToolkit = true;
                // If CloseToolkitPages returns false, the window stays open.
                if (!CloseToolkitPages()) { closingToolkit = false; e.Cancel = true; return; }
            }
            // A restart for an update skips every prompt and does not persist the selection.
            if (restartingForUpdate) { timer.Stop(); if (runner != null) runner.Dispose(); return; }
            if (inspectionCancellation != null) {
                closingToolkit = false;
                // The close is cancelled here and closeAfterInspection is set, leaving the
                // inspection code to close the window once cancellation completes.
                closeAfterInspection = true;
                inspectionCancellation.Cancel();
                e.Cancel = true;
                return;
            }
            if (exporting) {
                closingToolkit = false;
                e.Cancel = true;
                Error(new IOException("Copying is in progress. Use Cancel copy, wait for it to finish, then close the app."));
                return;
            }
            // Any answer other than Yes keeps the window and the scan running.
            if (runner != null && runner.Running && MessageBox.Show(window, "A scan is running. Stop it and keep the scan copies for later review?", "Close Corvell Universal Toolkit", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { closingToolkit = false; e.Cancel = true; return; }
            PersistSelection();
            timer.Stop();
            if (runner != null) runner.Dispose();
        };
    }

    /// <summary>
    /// Height below 840 selects the compact layout, and 208 is removed from the width when the
    /// toolkit shell is present; for example, width 1240 with the shell gives 1032, so the preview
    /// column is 210 wide and grid column 2 is hidden.
    /// </summary>
    void AdaptLayout(double height, double width = 0) {
        if (width == 0) width = window.Width;
        if (toolkitShell != null) width -= 208;
        bool compact = height < 840;
        if (toolkitShell != null) Get<FrameworkElement>("RecoveryHeading").Margin = compact ? new Thickness(28, 16, 28, 12) : new Thickness(28, 26, 28, 20);
        Get<FrameworkElement>("RecoverySteps").Margin = new Thickness(0, 0, 0, compact ? 10 : 18);
        Get<Border>("RecoveryStatusCard").Padding = compact ? new Thickness(16, 8, 16, 8) : new Thickness(16, 13, 16, 13);
        Get<FrameworkElement>("RecoveryResultsHeader").Margin = compact ? new Thickness(17, 10, 17, 8) : new Thickness(17, 16, 17, 12);
        Text("HeroSubtitle").Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // Below 1000 gives 180, below 1200 gives 210, otherwise 236.
        Get<ColumnDefinition>("PreviewColumn").Width = new GridLength(width < 1000 ? 180 : width < 1200 ? 210 : 236);
        // Column index 2 depends on the grid's column order; reordering columns changes which one
        // is hidden.
        Get<DataGrid>("ResultsGrid").Columns[2].Visibility = width < 1200 ? Visibility.Collapsed : Visibility.Visible;
        Get<FrameworkElement>("PreviewVisual").Height = compact ? 72 : 140;
        RefreshRecoveryDesign(width);
    }

    /// <summary>
    /// Yields every descendant depth-first, each parent before its own children, lazily and without
    /// the root itself.
    /// </summary>
    static IEnumerable<DependencyObject> VisualChildren(DependencyObject root) {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++) {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (DependencyObject descendant in VisualChildren(child)) yield return descendant;
        }
    }

    int TestAppearance(string report) {
        // The dispatcher synchronization context lets awaits inside the handlers called below
        // resume on this thread, which the pumping loops rely on.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext());
        var checks = new Dictionary<string, bool>();
        Bind();
        timer.Stop();
        // A path with spaces checks that the destination box keeps the full text and tooltip.
        string destination = Path.Combine(Path.GetTempPath(), "ZALDAVO scan copies with spaces");
        Get<TextBox>("DestinationBox").Text = destination;
        Get<TextBox>("SearchBox").Text = "Photo-original.jpg";
        var content = (FrameworkElement)window.Content;
        // Once detached from the window, the content no longer inherits its resources and font, so
        // they are copied onto it first.
        content.Resources = window.Resources;
        content.SetValue(TextElement.FontFamilyProperty, window.FontFamily);
        content.SetValue(TextElement.FontSizeProperty, window.FontSize);
        window.Content = null;
        var host = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("Appearance test") { Width=1360, Height=900, WindowStyle=unchecked((int)0x80000000) });
        try {
        host.RootVisual = content;
        Get<DataGrid>("ResultsGrid").ItemsSource = Enumerable.Range(1, 30).Select(i => new RecoveredFile { Name = "Example photograph " + i + ".jpg", Length = 1048576, Method = "Backup file table" }).ToList();
        // The second size is below 840 high, so the compact layout is exercised as well as the
        // full one.
        foreach (var size in new[] { new Size(1360, 900), new Size(1040, 700) }) {
            AdaptLayout(size.Height, size.Width);
            content.Measure(size); content.Arrange(new Rect(size)); content.UpdateLayout();
            // Invoking an empty action at ApplicationIdle lets queued layout and binding work run
            // before layout is repeated and measured.
            content.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            content.Measure(size); content.Arrange(new Rect(size)); content.UpdateLayout();
            foreach (var name in new[] { "StartButton", "SaveSelectedButton", "SearchBox", "OpenSessionButton", "CheckContentsButton", "CheckShownButton", "FiltersButton", "OpenPreviewButton", "CreateImageButton" }) {
                var element = Get<FrameworkElement>(name);
                var bounds = element.TransformToAncestor(content).TransformBounds(new Rect(element.RenderSize));
                // Keys look like "1040 StartButton visible within window"; an element passes only
                // if it lies fully inside the size and is larger than 40 by 20.
                checks[size.Width + " " + name + " visible within window"] = bounds.X >= 0 && bounds.Y >= 0 && bounds.Right <= size.Width && bounds.Bottom <= size.Height && bounds.Width > 40 && bounds.Height > 20;
            }
            var recoveryBounds = recoveryWorkspace.TransformToAncestor(content).TransformBounds(new Rect(recoveryWorkspace.RenderSize));
            var sidebarBounds = recoveryNav.TransformToAncestor(content).TransformBounds(new Rect(recoveryNav.RenderSize));
            // 208 is the sidebar width also subtracted in AdaptLayout; the sidebar must end at it
            // and the recovery area start at or after it.
            checks[size.Width + " recovery and sidebar do not overlap"] = sidebarBounds.Width > 100 && sidebarBounds.Right <= 208 && recoveryBounds.Left >= 208 && recoveryBounds.Right <= size.Width;
            checks[size.Width + " results area remains usable"] = Get<DataGrid>("ResultsGrid").ActualHeight >= 180;
            var results = Get<DataGrid>("ResultsGrid");
            checks[size.Width + " result columns fit"] = results.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth) <= results.ActualWidth;
            foreach (var name in new[] { "DestinationBox", "SearchBox" }) {
                var box = Get<TextBox>(name);
                var contentHost = (ScrollViewer)box.Template.FindName("PART_ContentHost", box);
                var line = box.GetRectFromCharacterIndex(0);
                checks[size.Width + " " + name + " text has visible height"] = contentHost.ViewportHeight >= line.Height && line.Height > 0 && line.Y >= 0 && line.Bottom <= box.ActualHeight;
                // The first character must start within 5 pixels of the left padding, which would
                // fail if the template added the padding a second time.
                checks[size.Width + " " + name + " padding applied once"] = line.X >= box.Padding.Left && line.X <= box.Padding.Left + 5;
            }
            checks[size.Width + " workspace retains complete path and tooltip"] =
                Get<TextBox>("DestinationBox").Text == destination && Convert.ToString(Get<TextBox>("DestinationBox").ToolTip) == destination;
        }
        content.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        var mode = Get<ComboBox>("ScanModeCombo");
        checks["Standard scan is default"] = mode.SelectedIndex==0;
        checks["Scan info button available"] = Get<Button>("ScanInfoButton").IsEnabled;
        mode.ApplyTemplate();
        // The first ToggleButton in the combo box template is checked and its binding pushed,
        // which should open the dropdown as a mouse click would.
        var toggle = VisualChildren(mode).OfType<ToggleButton>().First();
        toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        var toggleBinding = toggle.GetBindingExpression(ToggleButton.IsCheckedProperty);
        if (toggleBinding != null) toggleBinding.UpdateSource();
        content.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        checks["Custom dropdown opens from toggle binding"] = mode.IsDropDownOpen;
        mode.SelectedIndex = 2;
        // Index 2 is expected to read "Content scan" in the scan mode list.
        checks["Dropdown changes selected scan method"] = ((ComboBoxItem)mode.SelectedItem).Content.ToString() == "Content scan";
        mode.IsDropDownOpen = false;
        DependencyObject search = mode;
        while (search != null && !(search is ScrollViewer)) search = VisualTreeHelper.GetParent(search);
        var scroll = (ScrollViewer)search;
        scroll.ScrollToTop();
        content.UpdateLayout();
        // Only the viewer's own vertical bar is taken, so scroll bars inside nested controls are
        // ignored.
        var scrollBar = VisualChildren(scroll).OfType<ScrollBar>().First(b => b.Orientation == System.Windows.Controls.Orientation.Vertical && b.TemplatedParent == scroll);
        ScrollBar.PageDownCommand.Execute(null, scrollBar);
        content.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        content.UpdateLayout();
        checks["Custom scrollbar page command moves setup panel"] = scroll.VerticalOffset > 0;
        scroll.ScrollToEnd();
        content.UpdateLayout();
        var profile = Get<ComboBox>("ProfileCombo");
        var profileBounds = profile.TransformToAncestor(content).TransformBounds(new Rect(profile.RenderSize));
        checks["File-type selector reachable by scrolling"] = profileBounds.Y >= 0 && profileBounds.Bottom < 650;
        // Every sample row uses "Backup file table", so each of these filter choices is expected
        // to leave the grid empty.
        foreach (int index in new[] { 6, 7, 8 })
        {
            Get<ComboBox>("MethodCombo").SelectedIndex = index;
            checks["New recovery filter " + index + " works"] = Get<DataGrid>("ResultsGrid").Items.Count == 0;
        }

        // Every one megabyte chunk is empty, so the copy exists but cannot contain media.
        string zeroCopy = report + ".zero-test.mkv";
        // 2 * 1024 * 1024 + 1 bytes makes two full chunks plus a final one-byte chunk.
        File.WriteAllBytes(zeroCopy, new byte[2 * 1024 * 1024 + 1]);
        var zeroFile = new RecoveredFile { Name = "Zero-filled test.mkv", Path = zeroCopy, Length = 2L * 1024 * 1024 + 1, State = "Deleted record", Method = "File records" };
        Get<DataGrid>("ResultsGrid").ItemsSource = new[] { zeroFile };
        Get<DataGrid>("ResultsGrid").SelectedItem = zeroFile;
        Preview();
        checks["Older scan starts unverified"] = zeroFile.ContentStatus == "Not checked" && Get<Button>("CheckContentsButton").IsEnabled;
        // The check runs asynchronously; the loop pumps the dispatcher for up to 20 seconds
        // because blocking on the task would stop its continuations running on this thread.
        var check = CheckSelectedContents();
        var limit = DateTime.UtcNow.AddSeconds(20);
        while (!check.IsCompleted && DateTime.UtcNow < limit) {
            content.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Thread.Sleep(5);
        }
        checks["Manual check flags all-zero copy"] = check.IsCompleted && zeroFile.ContentStatus == "All zeros";
        checks["Preview explains missing video data"] = Text("PreviewDetail").Text.Contains("ALL-ZERO CONTENTS") && Text("PreviewDetail").Text.Contains("no photo or video data");
        checks["Check button resets and selection stays unchecked"] = Get<Button>("CheckContentsButton").Content.ToString() == "Check contents" && !zeroFile.Selected;
        // The copy is reread to confirm the check left every byte zero.
        checks["Manual check preserves copy"] = File.ReadAllBytes(zeroCopy).All(b => b == 0);
        } finally {
            // The host is disposed even if a check throws, in which case no report is written.
            if (host != null) host.Dispose();
        }
        File.WriteAllLines(report, checks.Select(c => c.Key + ": " + c.Value));
        // Returns 0 only when every recorded check is true, otherwise 1.
        return checks.All(c => c.Value) ? 0 : 1;
    }

    /// <summary>
    /// Pumps the dispatcher at ApplicationIdle for up to 40 seconds, throws TimeoutException if the
    /// task is still running, and otherwise rethrows any task failure through GetResult.
    /// </summary>
    static void AwaitUi(Task task){DateTime limit=DateTime.UtcNow.AddSeconds(40);while(!task.IsCompleted&&DateTime.UtcNow<limit){System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);Thread.Sleep(5);}if(!task.IsCompleted)throw new TimeoutException("UI action timed out.");task.GetAwaiter().GetResult();}
}
}
