/*
 * Wires the main window's controls to their handlers, adapts the layout to the window size, and
 * runs an offscreen appearance self-test. Bind attaches click, selection and text handlers, starts
 * a one-second polling timer, and guards window closing against a running inspection, copy or
 * scan. AdaptLayout hides or shrinks parts of the window below fixed width and height thresholds.
 * TestAppearance calls Bind, moves the window content into an offscreen host, lays it out at two
 * sizes, and writes named pass/fail checks to a report file. AwaitUi pumps the dispatcher until a
 * task completes or times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.Windows.Automation;
using System.Windows.Input;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using System.Security.Cryptography;

namespace AlleZa
{
    public sealed partial class App
    {
        private void Bind()
        {
            // BindHome and BindBrowser run before the handlers below are attached.
            BindHome(); BindBrowser();
            // Builds the grouped results header in code: a semibold TextBlock bound to each
            // group's Name, added as the ResultsGrid group style.
            DataTemplate groupHeading = new DataTemplate();
            FrameworkElementFactory label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            label.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 10, 10, 6));
            label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(36, 52, 77)));
            groupHeading.VisualTree = label;
            Get<DataGrid>("ResultsGrid").GroupStyle.Add(new GroupStyle { HeaderTemplate = groupHeading });
            Get<Button>("RefreshButton").Click += async (_, __) => { await LoadDestinationAsync(); };
            Get<Button>("CheckContentsButton").Click += async (_, __) => { await CheckSelectedContents(); };
            Get<Button>("CheckShownButton").Click += async (_, __) => { await CheckShownContents(); };
            Get<Button>("FiltersButton").Click += (_, __) => ShowFilters();
            // The preview dialog opens only when a row is selected and no scan is running.
            Get<Button>("OpenPreviewButton").Click += (_, __) => { RecoveredFile item = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile; if (item != null && (runner == null || !runner.Running)) new PreviewWindow(window, item).ShowDialog(); };
            Get<Button>("ImageButton").Click += (_, __) => SelectImage();
            Get<Button>("CreateImageButton").Click += (_, __) => CreateImage();
            foreach (string viewName in new[] { "AllTab", "PhotosTab", "VideosTab", "DocumentsTab", "OtherTab" })
            {
                // Tab names map to category names by dropping the "Tab" suffix, so "PhotosTab"
                // becomes "Photos"; "AllTab" maps to "All types" instead.
                string view = viewName; string category = view == "AllTab" ? "All types" : view.Replace("Tab", "");
                // Skipped while syncingCategories is set, so checking a tab from code does not
                // change categoryFilter or re-run Filter.
                Get<RadioButton>(view).Checked += (_, __) => { if (!syncingCategories) { categoryFilter = category; Filter(); } };
            }
            Get<ComboBox>("SourceCombo").SelectionChanged += (_, __) => UpdateSource();
            Get<Button>("DestinationButton").Click += (_, __) => ChooseDestination();
            Get<ComboBox>("ProfileCombo").SelectionChanged += (_, __) => UpdateProfile();
            Get<Button>("StartButton").Click += (_, __) => Start();
            // Only asks the runner to stop; the button is disabled and the title changed at once,
            // without waiting for the scan to end.
            Get<Button>("StopButton").Click += (_, __) => { if (runner != null) runner.Stop("Scan stopped. Recovered files remain in your workspace; the last files may be incomplete. A new scan starts from the beginning."); Get<Button>("StopButton").IsEnabled = false; Text("StatusTitle").Text = "Stopping scan…"; };
            Get<Button>("OpenSessionButton").Click += async (_, __) => { if (runner == null || !runner.Running) await LoadReviewAsync(); };
            Get<Button>("SelectShownButton").Click += (_, __) => SetShownSelection(true);
            Get<Button>("ClearSelectionButton").Click += (_, __) => SetShownSelection(false);
            Get<Button>("SaveSelectedButton").Click += async (_, __) => await SaveSelectionAsync();
            Get<Button>("CancelSaveButton").Click += (_, __) => { if (exportCancellation != null) exportCancellation.Cancel(); };
            Get<Button>("OpenSavedButton").Click += (_, __) => { if (lastSavedFolder != null) RevealFolder(lastSavedFolder); };
            Get<Button>("FolderButton").Click += (_, __) => { if (session != null) RevealFolder(session.Folder); };
            Get<Button>("LogButton").Click += (_, __) => {
                if (session == null) return;
                // Prefers engine.log and falls back to records.log; if neither exists the click
                // does nothing.
                string log = Path.Combine(session.Folder, "engine.log"); if (!File.Exists(log)) log = Path.Combine(session.Folder, "records.log");
                // The path is quoted so workspace folders with spaces reach Notepad as a single
                // argument.
                if (File.Exists(log)) Process.Start(new ProcessStartInfo("notepad.exe", Format.Quote(log)) { UseShellExecute = false });
            };
            Get<Button>("RevealButton").Click += (_, __) => { RecoveredFile item = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile; if (item != null) Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Format.Quote(item.Path)) { UseShellExecute = false }); };
            Get<TextBox>("SearchBox").TextChanged += (_, __) => Filter();
            Get<ComboBox>("MethodCombo").SelectionChanged += (_, __) => Filter();
            Get<DataGrid>("ResultsGrid").SelectionChanged += (_, __) => Preview();
            Get<Button>("HelpButton").Click += (_, __) => { string guide = Path.Combine(appDirectory, "START-HERE.txt"); if (File.Exists(guide)) Process.Start(new ProcessStartInfo("notepad.exe", Format.Quote(guide)) { UseShellExecute = false }); };
            // The "runas" verb needs UseShellExecute, and relaunches this executable elevated. The
            // window closes only if Process.Start returned; if the launch throws, for example when
            // elevation is declined, the error is shown and the app stays open.
            Get<Button>("AdminButton").Click += (_, __) => { try { Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas", WorkingDirectory = appDirectory }); window.Close(); } catch (Exception ex) { Error(ex); } };
            if (Safety.IsAdministrator) { Get<Button>("AdminButton").Content = "Administrator active"; Get<Button>("AdminButton").IsEnabled = false; }
            Get<Button>("ScanInfoButton").Click += (_, __) => MakeScanInfo().ShowDialog();
            // F0 rounds to a whole percent, so a value of 42.6 shows as "43%".
            Get<ProgressBar>("Progress").ValueChanged += (_, __) => Text("ProgressLabel").Text = Get<ProgressBar>("Progress").Value.ToString("F0") + "%";
            // Poll is awaited on each one-second tick for as long as the timer runs; it is stopped
            // on close and in the appearance test.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; timer.Tick += async (_, __) => await Poll(); timer.Start();
            // The source list and destination are loaded only once the window exists, so the named
            // controls are available.
            window.Loaded += async (_, __) => { UpdateSource(); await LoadDestinationAsync(); };
            window.Closing += (_, e) => {
                // An update restart closes without prompts: the timer stops and the runner is
                // disposed.
                if (restartingForUpdate) { timer.Stop(); if (runner != null) runner.Dispose(); return; }
                // A running content inspection defers the close: it is cancelled,
                // closeAfterInspection is set and this close is cancelled.
                if (inspectionCancellation != null) { closeAfterInspection = true; inspectionCancellation.Cancel(); e.Cancel = true; return; }
                // Closing is refused outright while copying, with a message that explains how to
                // proceed.
                if (exporting) { e.Cancel = true; Error(new IOException("Copying is in progress. Use Cancel copy, wait for it to finish, then close the app.")); return; }
                // Any answer other than Yes keeps the window open and the scan running.
                if (runner != null && runner.Running && MessageBox.Show(window, "A scan is running. Stop it and keep the scan copies for later review?", "Close Sample Recovery Toolkit", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; return; }
                // The selection is persisted before the timer stops and the runner is disposed.
                PersistSelection(); timer.Stop(); if (runner != null) runner.Dispose();
            };
        }

        /// <summary>
        /// A width of 0 means "use the current window width". Height under 840 turns on compact
        /// mode, and width under 1200 hides the metric cards and the third results column and
        /// narrows the preview column. At 1040×700 every reduction applies: a 210 px preview column
        /// and a 72 px preview visual.
        /// </summary>
        private void AdaptLayout(double height, double width = 0)
        {
            if (width == 0) width = window.Width;
            bool compact = height < 840;
            Get<FrameworkElement>("MetricCards").Visibility = width < 1200 ? Visibility.Collapsed : Visibility.Visible;
            Text("HeroSubtitle").Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            Get<ColumnDefinition>("PreviewColumn").Width = new GridLength(width < 1200 ? 210 : 236);
            Get<DataGrid>("ResultsGrid").Columns[2].Visibility = width < 1200 ? Visibility.Collapsed : Visibility.Visible;
            Get<FrameworkElement>("PreviewVisual").Height = compact ? 72 : 140;
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, yielding each child before its
        /// descendants, so First() finds the earliest match in that order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<DependencyObject> VisualChildren(DependencyObject root)
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                yield return child;
                foreach (DependencyObject descendant in VisualChildren(child)) yield return descendant;
            }
        }

        private int TestAppearance(string report)
        {
            // A dispatcher synchronization context lets awaited continuations in the handlers
            // resume on this thread while the test pumps the dispatcher.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Bind();
            // The polling timer is stopped so Poll does not change controls while checks are
            // taken.
            timer.Stop();
            Dictionary<string, bool> checks = new Dictionary<string, bool>();
            string longDestination = Path.Combine(Path.GetTempPath(), "ZALDAVO scan copies with spaces");
            Get<TextBox>("DestinationBox").Text = longDestination;
            Get<TextBox>("SearchBox").Text = "Photo-original.jpg";
            // The content is detached from the window and hosted directly. Its resources, font
            // family and size are copied first because they are no longer inherited from the
            // window.
            FrameworkElement root = (FrameworkElement)window.Content;
            root.Resources = window.Resources;
            root.SetValue(TextElement.FontFamilyProperty, window.FontFamily);
            root.SetValue(TextElement.FontSizeProperty, window.FontSize);
            window.Content = null;
            HwndSource source = new HwndSource(new HwndSourceParameters("Appearance test") { Width = 1360, Height = 900, WindowStyle = unchecked((int)0x80000000) });
            try
            {
                source.RootVisual = root;
                // Thirty sample rows of 1 MiB each give the grid realistic content for the layout
                // checks.
                Get<DataGrid>("ResultsGrid").ItemsSource = Enumerable.Range(1, 30).Select(i => new RecoveredFile { Name = "Example photograph " + i + ".jpg", Length = 1048576, Method = "Backup file table" }).ToList();
                // Each check key is prefixed with the width, such as "1040 SearchBox padding
                // applied once", so both sizes are reported separately.
                foreach (Size size in new[] { new Size(1360, 900), new Size(1040, 700) })
                {
                    AdaptLayout(size.Height, size.Width);
                    // Layout runs twice, with an idle dispatcher pump between, so templates and
                    // bindings applied at lower priority settle before measuring.
                    root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout();
                    root.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                    root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout();
                    foreach (string name in new[] { "StartButton", "SaveSelectedButton", "SearchBox", "OpenSessionButton", "CheckContentsButton", "CheckShownButton", "FiltersButton", "OpenPreviewButton", "CreateImageButton" })
                    {
                        FrameworkElement control = Get<FrameworkElement>(name);
                        Rect bounds = control.TransformToAncestor(root).TransformBounds(new Rect(control.RenderSize));
                        // A control passes only if its bounds lie fully inside the size and it is
                        // larger than 40×20.
                        checks[size.Width + " " + name + " visible within window"] = bounds.X >= 0 && bounds.Y >= 0 && bounds.Right <= size.Width && bounds.Bottom <= size.Height && bounds.Width > 40 && bounds.Height > 20;
                    }
                    checks[size.Width + " results area remains usable"] = Get<DataGrid>("ResultsGrid").ActualHeight >= 180;
                    DataGrid results = Get<DataGrid>("ResultsGrid");
                    // The visible columns' actual widths must sum to no more than the grid's
                    // width, meaning no horizontal overflow.
                    checks[size.Width + " result columns fit"] = results.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth) <= results.ActualWidth;
                    foreach (string boxName in new[] { "DestinationBox", "SearchBox" })
                    {
                        TextBox box = Get<TextBox>(boxName);
                        // Compares the first character's rectangle with the template's content
                        // host to confirm text is not clipped vertically.
                        ScrollViewer host = (ScrollViewer)box.Template.FindName("PART_ContentHost", box);
                        Rect firstCharacter = box.GetRectFromCharacterIndex(0);
                        checks[size.Width + " " + boxName + " text has visible height"] = host.ViewportHeight >= firstCharacter.Height && firstCharacter.Height > 0 && firstCharacter.Y >= 0 && firstCharacter.Bottom <= box.ActualHeight;
                        // The first character must start between Padding.Left and 5 px past it; a
                        // larger offset means padding was added twice.
                        checks[size.Width + " " + boxName + " padding applied once"] = firstCharacter.X >= box.Padding.Left && firstCharacter.X <= box.Padding.Left + 5;
                    }
                    checks[size.Width + " workspace retains complete path and tooltip"] = Get<TextBox>("DestinationBox").Text == longDestination && Convert.ToString(Get<TextBox>("DestinationBox").ToolTip) == longDestination;
                }
                root.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                ComboBox mode = Get<ComboBox>("ScanModeCombo");
                checks["Standard scan is default"] = mode.SelectedIndex == 0;
                checks["Scan info button available"] = Get<Button>("ScanInfoButton").IsEnabled;
                mode.ApplyTemplate();
                // The first ToggleButton in the combo's template is the dropdown toggle.
                ToggleButton toggle = VisualChildren(mode).OfType<ToggleButton>().First();
                // SetCurrentValue keeps the template binding, and UpdateSource pushes the checked
                // state back so the dropdown actually opens.
                toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
                BindingExpression binding = toggle.GetBindingExpression(ToggleButton.IsCheckedProperty);
                if (binding != null) binding.UpdateSource();
                root.Dispatcher.Invoke(delegate { }, DispatcherPriority.Render);
                checks["Custom dropdown opens from toggle binding"] = mode.IsDropDownOpen;
                // Index 2 is expected to be the "Content scan" item.
                mode.SelectedIndex = 2;
                checks["Dropdown changes selected scan method"] = ((ComboBoxItem)mode.SelectedItem).Content.ToString() == "Content scan";
                mode.IsDropDownOpen = false;

                // Walks up from the scan-mode combo to the nearest ScrollViewer, the setup panel's
                // scroller.
                DependencyObject parent = mode; while (parent != null && !(parent is ScrollViewer)) parent = VisualTreeHelper.GetParent(parent);
                ScrollViewer scroll = (ScrollViewer)parent; scroll.ScrollToTop(); root.UpdateLayout();
                // Selects the vertical bar belonging to this scroll viewer itself, not one from a
                // nested control.
                ScrollBar bar = VisualChildren(scroll).OfType<ScrollBar>().First(b => b.Orientation == Orientation.Vertical && b.TemplatedParent == scroll);
                ScrollBar.PageDownCommand.Execute(null, bar);
                root.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); root.UpdateLayout();
                checks["Custom scrollbar page command moves setup panel"] = scroll.VerticalOffset > 0;
                scroll.ScrollToEnd(); root.UpdateLayout();
                ComboBox profile = Get<ComboBox>("ProfileCombo");
                Rect profileBounds = profile.TransformToAncestor(root).TransformBounds(new Rect(profile.RenderSize));
                // After scrolling to the end, the file-type selector must sit within the top 650
                // px of the layout.
                checks["File-type selector reachable by scrolling"] = profileBounds.Y >= 0 && profileBounds.Bottom < 650;
                foreach (int method in new[] { 6, 7, 8 })
                { Get<ComboBox>("MethodCombo").SelectedIndex = method; checks["New recovery filter " + method + " works"] = Get<DataGrid>("ResultsGrid").Items.Count == 0; }
                string zeroCopy = report + ".zero-test.mkv";
                // A file of 2,097,153 zero bytes (2 MiB plus one) is written next to the report to
                // stand as a copy without content.
                File.WriteAllBytes(zeroCopy, new byte[2097153]);
                RecoveredFile zero = new RecoveredFile { Name = "Zero-filled test.mkv", Path = zeroCopy, Length = 2097153, State = "Deleted record", Method = "File records" };
                Get<DataGrid>("ResultsGrid").ItemsSource = new[] { zero };
                Get<DataGrid>("ResultsGrid").SelectedItem = zero;
                Preview();
                checks["Older scan starts unverified"] = zero.ContentStatus == "Not checked" && Get<Button>("CheckContentsButton").IsEnabled;
                // The test runs on the UI thread, so the check is driven by pumping the dispatcher
                // until it completes or 20 seconds pass.
                Task inspection = CheckSelectedContents();
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (!inspection.IsCompleted && DateTime.UtcNow < deadline) { root.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); Thread.Sleep(5); }
                checks["Manual check flags all-zero copy"] = inspection.IsCompleted && zero.ContentStatus == "All zeros";
                checks["Preview explains missing video data"] = Text("PreviewDetail").Text.Contains("ALL-ZERO CONTENTS") && Text("PreviewDetail").Text.Contains("no photo or video data");
                checks["Check button resets and selection stays unchecked"] = Get<Button>("CheckContentsButton").Content.ToString() == "Check contents" && !zero.Selected;
                // The copy is reread to confirm checking contents did not modify it.
                checks["Manual check preserves copy"] = File.ReadAllBytes(zeroCopy).All(b => b == 0);
            }
            finally { if (source != null) source.Dispose(); }
            // Each line of the report reads as "key: True" or "key: False".
            File.WriteAllLines(report, checks.Select(c => c.Key + ": " + c.Value));
            // Returns 0 only if every recorded check passed, otherwise 1.
            return checks.All(c => c.Value) ? 0 : 1;
        }

        /// <summary>
        /// Blocks the calling UI thread while pumping its dispatcher at idle priority, so awaited
        /// UI work can keep running. After 40 seconds it throws TimeoutException. Otherwise
        /// GetResult rethrows any fault of the task directly rather than wrapped in an
        /// AggregateException.
        /// </summary>
        private static void AwaitUi(Task task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(40);
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Dispatcher.CurrentDispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); Thread.Sleep(5); }
            if (!task.IsCompleted) throw new TimeoutException("UI action timed out."); task.GetAwaiter().GetResult();
        }
    }
}
