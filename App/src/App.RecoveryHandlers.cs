/*
 * Event handlers for the recovery window: they refresh the list of source drives, add a newly
 * created disk image as a source, open a file preview, copy the selection to a folder and, on each
 * timer tick, poll a running scan. Several flags are shared between handlers. `refreshing`,
 * `exporting`, `runner.Running` and `inspectionCancellation` make handlers return early or disable
 * the Refresh button while other work is in progress. `ticks` and `catalogRead` let the tick
 * handler read the catalog every third tick and wait for that read to finish before the final one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using Screen = System.Windows.Forms.Screen;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace AlleZa;

public sealed partial class App
{
    /// <summary>
    /// Each `async void` handler hands off to an awaitable method, so that method's work runs on
    /// the UI thread between awaits.
    /// </summary>
    private async void OnCheckSelectedContents(object sender, RoutedEventArgs e) => await CheckSelectedContents();

    /// <summary>
    /// Passes every row in the results grid, not only the selected rows, as a list copied at click
    /// time.
    /// </summary>
    private async void OnCheckFiles(object sender, RoutedEventArgs e) => await CheckFiles(Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>().ToList());

    private async void OnOpenSession(object sender, RoutedEventArgs e) => await OpenSession();

    private async void OnTick(object? sender, EventArgs e) => await Tick();

    private async void OnRefresh(object sender, RoutedEventArgs e) => await Refresh();

    private async Task Refresh()
    {
        // This flag blocks a second refresh while one is still awaiting the drive inventory.
        if (refreshing) return;
        refreshing = true; Get<Button>("RefreshButton").IsEnabled = false;
        // Reads drives on the thread pool. An image that was selected is added back, because the
        // new list is built from fresh objects. The selection is then restored by matching `Path`
        // and `Identity`. If nothing matches, the combo box has no selection. In the `finally`
        // block, Refresh is re-enabled only if no export or scan is running.
        try { var box = Get<ComboBox>("SourceCombo"); var selected = box.SelectedItem as RecoverySource; var sources = await Task.Run(() => DiskInventory.Read()); if (selected != null && selected.IsImage) sources.Add(selected); box.ItemsSource = sources; if (selected != null) box.SelectedItem = sources.FirstOrDefault(x => x.Path == selected.Path && x.Identity == selected.Identity); if (sources.Count == 0) Text("SourceHint").Text = "No readable devices detected. Connect a card reader and refresh."; }
        catch (Exception error) { Text("SourceHint").Text = "Could not list drives: " + error.Message; }
        finally { refreshing = false; Get<Button>("RefreshButton").IsEnabled = !exporting && (runner == null || !runner.Running); }
    }

    private async void OnCreateImage(object sender, RoutedEventArgs e)
    {
        // Creating an image is refused while an export, a scan or an inspection is in progress.
        if (exporting || runner?.Running == true || inspectionCancellation != null) return;
        var selected = Get<ComboBox>("SourceCombo").SelectedItem as RecoverySource; if (selected == null) { Error(new IOException("Choose the source drive or image first.")); return; }
        var imaging = new ImagingWindow(window, selected, appDirectory); await imaging.ShowPageAsync(null, "Data Recovery");
        // Nothing changes if the imaging window returned no image or the toolkit is closing.
        if (imaging.SelectedImage == null || closingToolkit) return;
        try
        {
            // Device entries are kept and any older image entries are dropped. For example,
            // sources `A`, `B` and old image `X` become `A`, `B` and the new image, so only one
            // image is listed.
            var image = RecoverySource.Image(imaging.SelectedImage); var items = (Get<ComboBox>("SourceCombo").ItemsSource as IEnumerable<RecoverySource>) ?? new RecoverySource[0]; var list = items.Where(item => !item.IsImage).ToList(); list.Add(image); Get<ComboBox>("SourceCombo").ItemsSource = list; Get<ComboBox>("SourceCombo").SelectedItem = image;
            Text("StatusTitle").Text = "Image ready to scan"; Text("StatusDetail").Text = "Choose your scan workspace, then start a scan. Check the image report for unreadable areas.";
        }
        catch (Exception error) { Error(error); }
    }

    private async void OnView(object sender, RoutedEventArgs e)
    {
        var selected = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
        // A preview opens only for a selected file and only while no scan is running.
        if (selected != null && (runner == null || !runner.Running))
        {
            var preview = new PreviewWindow(window, selected);
            await preview.ShowPageAsync(null, "Data Recovery");
        }
    }

    /// <summary>
    /// If the folder dialog is cancelled, the handler returns and nothing is saved.
    /// </summary>
    private async void OnExport(object sender, RoutedEventArgs e)
        { using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Optional: copy selected workspace files to another folder. Use a different physical device from the source.", ShowNewFolderButton = false }) { if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return; await SaveSelectionTo(dialog.SelectedPath); } }

    private async Task Tick()
    {
        // These two calls run on every tick, even when no scan is active.
        UpdateToolkitActivity();
        PersistSelection();
        if (runner == null || !runner.Running) return;
        bool done = runner.Poll();
        // `Poll` reports whether the scan has ended. While it is still running, each tick shows
        // progress, and every third tick (3, 6, 9…) rereads the catalog. That read is stored in
        // `catalogRead` so the final read can wait for it.
        if (done)
        {
            Busy(false);
            Get<ProgressBar>("Progress").IsIndeterminate = false;
            // A completed scan shows 100. A stopped scan keeps the runner's last percent, or 0 if
            // there is none.
            Get<ProgressBar>("Progress").Value = session.Status == "Completed" ? 100 : runner.Percent ?? 0;
            Text("StatusTitle").Text = session.Status == "Completed" ? "Scan finished · files are in your workspace" : session.Status;
            Text("StatusDetail").Text = session.Message;
            Text("ProgressLabel").Text = session.Status == "Completed" ? "100%" : "STOPPED";
            // A read that an earlier tick started is awaited first, so this last read is not turned
            // away as busy.
            if (catalogRead != null) await catalogRead;
            // Once the scan ends, the catalog is read one last time before the preview refreshes.
            await ReadCatalog(); Preview();
        }
        else { ShowScanProgress(runner.Progress); if (++ticks % 3 == 0) { catalogRead = ReadCatalog(); await catalogRead; } }
    }
}
