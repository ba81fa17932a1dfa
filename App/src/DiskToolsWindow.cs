/*
 * Builds the disk tools page in code. The left column picks a device or image and offers a
 * read-only surface scan, a volume check and a confirmed repair. The right column shows status
 * text, a progress bar, a 20 by 8 map of coloured range cells and a log box, and the bottom row
 * holds Stop, report folder and Back. Button handlers start the async operations in the other part
 * of the class. `UpdateControls` recomputes every enabled state from `cancellation`, `repairing`,
 * `loading`, `reportPath` and the current selections, so each change to those is followed by a
 * call to it. Choosing a device loads its volumes in the background, and a generation counter
 * discards stale results. While work runs, closing a scan waits for it to stop, and closing during
 * a repair is refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace AlleZa
{
    public sealed partial class DiskToolsWindow : ToolkitPageWindow
    {
        /// <summary>
        /// Application directory. It is passed to the scanner, the check and the imaging window,
        /// and `folder` is derived from it.
        /// </summary>
        readonly string app;
        readonly ComboBox sources, volumes, modes;
        readonly Button refresh, image, scan, stop, check, repair, createImage, report, smart;
        readonly CheckBox backedUp;
        readonly TextBlock status, detail, counts, volumeHint;
        readonly TextBox output;
        readonly ProgressBar progress;
        /// <summary>
        /// 160 cells, matching the 20 by 8 `UniformGrid` below. `Display` indexes `r.Map` with the
        /// same 0–159 range.
        /// </summary>
        readonly Border[] cells = new Border[20 * 8];
        string folder;
        string reportPath;
        /// <summary>
        /// Non-null exactly while a scan or check runs. It serves both as the busy flag and as the
        /// identity of the current run.
        /// </summary>
        CancellationTokenSource cancellation;
        bool repairing;
        /// <summary>
        /// True while the device list is being read, which keeps the page non-idle.
        /// </summary>
        bool loading;
        bool closeWhenStopped;
        /// <summary>
        /// Incremented by each `LoadVolumes` call so only the newest volume lookup may update the
        /// list.
        /// </summary>
        int selectionGeneration;

        /// <summary>
        /// Set when the imaging window produced an image. This window then closes, so the owner
        /// reads it afterwards.
        /// </summary>
        public string SelectedImage { get; private set; }
        RecoverySource Source { get { return sources.SelectedItem as RecoverySource; } }

        public DiskToolsWindow(Window owner, string directory, bool test = false)
        {
            // WPF rejects an `Owner` that has not been shown, so an unloaded owner is ignored.
            if (owner != null && owner.IsLoaded)
                Owner = owner;
            app = directory;
            // `Smoke` compares against this same expression, so both must stay in step.
            folder = Path.Combine(Path.GetFullPath(app), "logs");
            Title = "Disk Tools · MBUT";
            Width = 1040;
            Height = 810;
            MinWidth = 960;
            MinHeight = 710;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(243, 246, 251));
            Foreground = new SolidColorBrush(Color.FromRgb(23, 36, 59));
            App.StyleDialog(this, owner);

            Grid root = new Grid { Margin = new Thickness(28) };
            Content = root;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel header = new StackPanel();
            root.Children.Add(header);
            header.Children.Add(Label("Disk Tools", 28, true));
            header.Children.Add(Label("Check readability, inspect the filesystem and choose a repair when needed.", 13, false));

            Grid main = new Grid { Margin = new Thickness(0, 18, 0, 12) };
            Grid.SetRow(main, 1);
            root.Children.Add(main);
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            main.ColumnDefinitions.Add(new ColumnDefinition());

            StackPanel controls = new StackPanel();
            main.Children.Add(new ScrollViewer { Content = controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 6, 0) });
            controls.Children.Add(Label("1  Choose a device", 16, true));
            sources = new ComboBox { Margin = new Thickness(0, 9, 0, 8), MinHeight = 40 };
            sources.ItemTemplate = SourceTemplate();
            controls.Children.Add(sources);
            WrapPanel sourceButtons = new WrapPanel();
            controls.Children.Add(sourceButtons);
            refresh = Button("Refresh", sourceButtons);
            image = Button("Open image", sourceButtons);
            smart = Button("SMART / Drive Health", controls);
            createImage = Button("Create / resume recovery image", controls);
            controls.Children.Add(Label("A failing drive can deteriorate during any scan. Image or recover important files before repair.", 12, false));

            controls.Children.Add(Label("2  Read-only checks", 16, true));
            scan = Button("Start surface scan", controls);
            controls.Children.Add(Label("Reads the entire physical device or image. Reports unreadable 4 KiB regions; does not write to it.", 12, false));
            controls.Children.Add(Label("Windows volume", 13, true));
            volumes = new ComboBox { Margin = new Thickness(0, 8, 0, 8), MinHeight = 40 };
            controls.Children.Add(volumes);
            volumeHint = Label("Choose a device to list its Windows volumes.", 12, false);
            controls.Children.Add(volumeHint);
            check = Button("Check filesystem", controls);
            controls.Children.Add(Label("3  Repair (writes to this volume)", 16, true));
            // The order of these items matters: `ReviewRepair` treats index 0 as `FixFilesystem`
            // and every other index as `RecoverBadClusters`.
            modes = new ComboBox { Margin = new Thickness(0, 8, 0, 8), MinHeight = 40, ItemsSource = new[] { "Repair filesystem errors (/f)", "Repair + check bad clusters (/r)" }, SelectedIndex = 0 };
            controls.Children.Add(modes);
            backedUp = new CheckBox { Content = new TextBlock { Text = "I have backed up or recovered the important files", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 12) };
            controls.Children.Add(backedUp);
            repair = Button("Review repair…", controls);
            controls.Children.Add(Label("Repair can change or discard damaged filesystem records. It cannot physically fix failing hardware. /r includes repair and can take hours.", 12, false));

            Grid results = new Grid();
            Grid.SetColumn(results, 2);
            main.Children.Add(results);
            results.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            results.RowDefinitions.Add(new RowDefinition());
            StackPanel map = new StackPanel();
            results.Children.Add(map);
            status = Label("Ready when you are", 20, true);
            map.Children.Add(status);
            detail = Label("Choose a device. Reports are saved automatically in the logs folder beside MBUT.exe.", 13, false);
            map.Children.Add(detail);
            progress = new ProgressBar { Height = 7, Margin = new Thickness(0, 14, 0, 14), Maximum = 100 };
            map.Children.Add(progress);
            counts = Label("No sectors tested", 13, true);
            map.Children.Add(counts);
            // Cells fill row by row, so cell `i` sits at row `i / 20` and column `i % 20`. Cell
            // 47, for example, is in row 2, column 7.
            UniformGrid regions = new UniformGrid { Columns = 20, Rows = 8, Margin = new Thickness(0, 18, 0, 8) };
            map.Children.Add(regions);
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = new Border { Height = 15, Margin = new Thickness(2), CornerRadius = new CornerRadius(2), Background = Brushes.LightGray };
                regions.Children.Add(cells[i]);
            }
            map.Children.Add(Label("Grey: untested  ·  Green: readable  ·  Amber: slow  ·  Red: unreadable", 11, false));
            map.Children.Add(Label("Each square represents a range. Slow reads alone do not mean bad sectors.", 11, false));

            output = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(0, 12, 0, 0),
                Height = double.NaN,
                MinHeight = 90,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetRow(output, 1);
            results.Children.Add(output);

            WrapPanel actions = new WrapPanel();
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);
            stop = Button("Stop scan", actions);
            report = Button("Open report folder", actions);
            Button back = Button("Back", actions);
            refresh.Click += async (s, e) => { await RefreshSources(); };
            image.Click += (s, e) => ChooseImage();
            scan.Click += async (s, e) => { await Surface(); };
            // Repeats the enabled-state conditions, so a click that slips through while busy or on
            // an image does nothing.
            smart.Click += (s, e) => { if (Source != null && !Source.IsImage && cancellation == null) new SmartWindow(this, Source, false).ShowDialog(); };
            check.Click += async (s, e) => { await Check(DiskCheckMode.CheckOnly, false); };
            repair.Click += async (s, e) => { await ReviewRepair(); };
            // The imaging dialog is modal. If it returns an image, this window records it and
            // closes, and the button is enabled only when idle, so `Closing` does not interfere.
            createImage.Click += (s, e) =>
            {
                if (Source == null) return;
                ImagingWindow imaging = new ImagingWindow(this, Source, app);
                imaging.ShowDialog();
                if (imaging.SelectedImage != null)
                {
                    SelectedImage = imaging.SelectedImage;
                    Close();
                }
            };
            // Fires on every selection change, including the reset to -1 after a refresh or when
            // an image replaces the list.
            sources.SelectionChanged += async (s, e) => await LoadVolumes();
            // Changing the volume unticks the backup box, so the acknowledgement always applies to
            // the volume now shown.
            volumes.SelectionChanged += (s, e) => { backedUp.IsChecked = false; UpdateControls(); };
            backedUp.Checked += (s, e) => UpdateControls();
            backedUp.Unchecked += (s, e) => UpdateControls();
            // Ignored during a repair. The button disables itself at once, and the worker stops
            // once it next observes the token.
            stop.Click += (s, e) => { if (cancellation != null && !repairing) { cancellation.Cancel(); stop.IsEnabled = false; status.Text = "Stopping after the current device read…"; } };
            back.Click += (s, e) => Close();
            report.Click += (s, e) =>
            {
                // The folder path is quoted so spaces survive as a single `explorer.exe` argument.
                try { if (reportPath != null) Process.Start(new ProcessStartInfo("explorer.exe", Format.Quote(reportPath)) { UseShellExecute = false }); }
                catch (Exception x) { detail.Text = x.Message; }
            };
            Closing += (s, e) =>
            {
                // A running scan or check is cancelled and the close is replayed from that run's
                // `finally`. During a repair the close is simply refused.
                if (cancellation != null)
                {
                    e.Cancel = true;
                    if (repairing)
                    {
                        detail.Text = "Windows repair is still running. Wait for it to finish before closing.";
                        return;
                    }
                    closeWhenStopped = true;
                    cancellation.Cancel();
                    status.Text = "Stopping after the current read…";
                }
            };
            // Test mode skips the device inventory so `Smoke` controls the source list itself.
            if (!test)
                Loaded += async (s, e) => await RefreshSources();
            // A scan or check keeps the page busy; a repair writes, so no other work may run then.
            WorkRunning = () => cancellation != null;
            ExclusiveWork = () => repairing;
            UpdateControls();
        }

        /// <summary>
        /// Shows each source's `Label`, trimmed with an ellipsis, with the full text as a tooltip.
        /// </summary>
        static DataTemplate SourceTemplate()
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Label"));
            return new DataTemplate { VisualTree = text };
        }

        static TextBlock Label(string text, int size, bool strong)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = strong ? new SolidColorBrush(Color.FromRgb(23, 36, 59)) : Brushes.SlateGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, strong ? 12 : 5, 0, 4)
            };
        }

        static Button Button(string text, Panel parent)
        {
            Button b = new Button { Content = text, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(13, 9, 13, 9) };
            parent.Children.Add(b);
            return b;
        }

        /// <summary>
        /// Derives every enabled state from current fields. With an image selected, for example,
        /// scan is enabled while volumes, SMART, check and repair stay disabled.
        /// </summary>
        void UpdateControls()
        {
            bool idle = cancellation == null && !loading;
            bool available = Source != null && folder != null;
            sources.IsEnabled = refresh.IsEnabled = image.IsEnabled = idle;
            createImage.IsEnabled = idle && Source != null;
            smart.IsEnabled = idle && Source != null && !Source.IsImage;
            scan.IsEnabled = idle && available;
            volumes.IsEnabled = idle && Source != null && !Source.IsImage;
            modes.IsEnabled = backedUp.IsEnabled = idle && volumes.SelectedItem != null;
            // `available` already requires a non-null `Source`, so `Source.IsImage` is evaluated
            // only when a source exists.
            check.IsEnabled = idle && available && !Source.IsImage && volumes.SelectedItem != null;
            // Repair is offered only where a check is possible and the backup box is ticked.
            repair.IsEnabled = check.IsEnabled && backedUp.IsChecked == true;
            stop.IsEnabled = cancellation != null && !repairing;
            report.IsEnabled = reportPath != null && cancellation == null;
        }

        async Task RefreshSources()
        {
            // `loading` makes the page non-idle so no operation starts while the list is replaced.
            loading = true; UpdateControls();
            try
            {
                List<RecoverySource> items = await Task.Run(() => DiskInventory.Read());
                sources.ItemsSource = items;
                // Clears the selection so no device is chosen until the user picks one.
                sources.SelectedIndex = -1;
                status.Text = "Choose a device";
            }
            catch (Exception x) { detail.Text = x.Message; }
            finally { loading = false; UpdateControls(); }
        }

        async Task LoadVolumes()
        {
            // For example, if device A takes generation 1 and B takes 2 before A's lookup returns,
            // A's result sees 1 ≠ 2 and is discarded.
            int generation = ++selectionGeneration;
            RecoverySource source = Source;
            // Clearing the box and the list first stops a stale volume from staying selectable
            // during the lookup.
            backedUp.IsChecked = false;
            volumes.ItemsSource = null;
            UpdateControls();
            if (source == null || source.IsImage)
            {
                volumeHint.Text = "Windows filesystem repair is available for mounted local volumes, not image files.";
                return;
            }
            volumeHint.Text = "Looking for volumes…";
            try
            {
                List<DiskVolume> result = await Task.Run(() => WindowsDiskCheck.Volumes(source));
                // A newer selection has taken over, so this result is dropped. `finally` still
                // refreshes the controls.
                if (generation != selectionGeneration) return;
                volumes.ItemsSource = result;
                volumes.SelectedIndex = -1;
                volumeHint.Text = result.Count == 0 ? "No supported mounted volume found. Surface scanning and imaging are still available." : "Select the exact volume to check or repair.";
            }
            catch (Exception x) { if (generation == selectionGeneration) volumeHint.Text = x.Message; }
            finally { UpdateControls(); }
        }

        void ChooseImage()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Raw disk images|*.img;*.dd;*.raw;*.bin", CheckFileExists = true };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            // Replaces the list with just the image. The selection change then runs `LoadVolumes`,
            // which shows the image-only hint.
            try { RecoverySource source = RecoverySource.Image(dialog.FileName); sources.ItemsSource = new[] { source }; sources.SelectedItem = source; }
            catch (Exception x) { detail.Text = x.Message; }
        }

        void Display(SurfaceResult r)
        {
            // "Completed" becomes a success or unreadable-areas message, "Scanning" becomes a
            // reading message, and any other status is shown as is.
            status.Text = r.Status == "Completed" ? (r.Unreadable == 0 ? "Surface scan complete" : "Unreadable areas found") : (r.Status == "Scanning" ? "Reading device surface…" : r.Status);
            detail.Text = r.Detail;
            counts.Text = Format.Bytes(r.Tested) + " / " + Format.Bytes(r.Length) + " tested  ·  " + Format.Bytes(r.Unreadable) + " unreadable";
            progress.IsIndeterminate = false;
            // Percentage of bytes tested. For example, 250 GB tested of 1,000 GB gives 25.
            progress.Value = 100.0 * r.Tested / r.Length;
            Brush[] brushes = new Brush[] { new SolidColorBrush(Color.FromRgb(221, 228, 238)), new SolidColorBrush(Color.FromRgb(76, 162, 125)), new SolidColorBrush(Color.FromRgb(228, 167, 51)), new SolidColorBrush(Color.FromRgb(219, 88, 88)) };
            // Map values select grey, green, amber or red in legend order, so each entry must lie
            // in 0–3.
            for (int i = 0; i < cells.Length; i++) { cells[i].Background = brushes[(int)r.Map[i]]; cells[i].ToolTip = "Range " + (i + 1) + " of " + cells.Length; }
            reportPath = r.Folder;
        }
    }
}
