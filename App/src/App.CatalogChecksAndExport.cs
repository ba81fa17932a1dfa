/*
 * Runs the work behind the results view: reading a scan workspace into the file list, opening a
 * saved scan, checking file contents and copying the selected files elsewhere. These members share
 * App's state: `session` names the workspace, `catalog` holds the files read from it, and
 * `selectedPaths` carries ticked paths across reads. The flags `catalogBusy`, `exporting` and
 * `inspectionCancellation`, plus a running `runner`, keep reads, checks, copies and drive picking
 * from overlapping. `OpenSession` must assign the new session before `ReadCatalog` runs, because
 * the read always uses whatever session is current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Drawing = System.Drawing;
using FormsApplication = System.Windows.Forms.Application;
using Web = System.Web.Script.Serialization;
using System.Windows.Threading;
using Microsoft.Win32;
namespace AlleZa
{
public sealed partial class App
{
// Reads the scan workspace into the result list.
async Task ReadCatalog()
{
// `catalogBusy` turns away a second read while one is awaiting. `folder` is captured so the result
// can later be matched against the session that is current by then.
if (catalogBusy || session == null) return;
catalogBusy = true;
var folder = session.Folder;
try {
    try {
        var running = runner != null && runner.Running;
        // The captured folder, not `session.Folder`, goes to the background read, since the
        // session can be replaced during the await.
        var read = await Task.Run(() => Catalog.Read(folder, running));
        // If another scan was opened meanwhile, this result belongs to the old workspace and is
        // dropped; the finally block reads the new one.
        if (session.Folder != folder) return;
        foreach (var file in read.Files) {
            // Ticks are restored from `selectedPaths` and handlers attached before the list
            // replaces `catalog`, so the new rows start with the remembered selection.
            file.Selected = selectedPaths.Contains(file.Path);
            file.PropertyChanged += OnFileSelectionChanged;
        }
        catalog = read;
        Filter();
        var elapsed = running ? "  ·  " + (DateTime.Now - started).ToString("hh\\:mm\\:ss") + " elapsed" : "";
        Text("Stats").Text = catalog.Count.ToString("N0") + " files found  ·  " + Format.Bytes(catalog.Bytes) + " in scan workspace" + elapsed;
    } catch (Exception ex) { Text("ListHint").Text = "Could not read results: " + ex.Message; }
} finally {
    // The flag is cleared before the re-read; otherwise the recursive call would return at once.
    catalogBusy = false;
    // A scan opened during this read was turned away as busy, so it is read now.
    if (session != null && session.Folder != folder) await ReadCatalog();
}
}

// Opens a saved workspace scan and asks the result grid to use it.
async Task OpenSession()
{
var dialog = new OpenFileDialog {
    Title = "Open a saved scan", Filter = "Recovery scan (session.xml)|session.xml",
    CheckFileExists = true
};
if (dialog.ShowDialog(window) != true) return;
try {
    // The current scan's ticks are saved before its session is replaced.
    PersistSelection();
    var loaded = RecoverySession.Load(dialog.FileName);
    var restored = SelectionStore.Load(loaded.Folder);
    // Fields change only after both loads succeed, so a failed load leaves the open scan in place.
    session = loaded; selectedPaths = restored; selectionDirty = false; folderFilter = null; lastSavedFolder = null; Get<Button>("OpenSavedButton").IsEnabled = false;
    // Any runner still belongs to the previous scan and is released.
    if (runner != null) { runner.Dispose(); runner = null; }
    Text("StatusTitle").Text = session.Status;
    Text("StatusDetail").Text = session.Status == "Completed" ? "Files are already in your workspace. Open them directly, or optionally copy selected files to another folder." : session.Message;
    Get<ProgressBar>("Progress").IsIndeterminate = false; Get<ProgressBar>("Progress").Value = session.Status == "Completed" ? 100 : 0;
    Text("ProgressLabel").Text = session.Status == "Completed" ? "100%" : "SAVED SCAN";
    Get<Button>("FolderButton").IsEnabled = Get<Button>("LogButton").IsEnabled = true;
    await ReadCatalog();
    ShowBrowser(true);
} catch (Exception ex) { Error(ex); }
}

async Task CheckSelectedContents()
{
// With no row selected the list is empty. `CheckFiles` then only cancels a running check, or does
// nothing.
var file = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
await CheckFiles(file != null ? new List<RecoveredFile> { file } : new List<RecoveredFile>());
}

async void RestartForUpdate()
{
if (ActivateToolkitTool("Check for updates")) return;
try {
RequireUpdateIdle();
var update = new UpdateWindow(window, GuardUpdateDownload, PrepareUpdateRestart);
// `restartingForUpdate` is set before `Close`, so it is already true while the window closes.
if (await update.ShowPageAsync(null, "Check for updates") == true) { restartingForUpdate = true; window.Close(); }
} catch (Exception ex) { Error(ex); }
}

async void PickDrive()
{
// No picker is shown while a scan, copy or content check is in progress.
if (runner is { Running: true } || exporting || inspectionCancellation != null) return;
await Refresh();
// A missing or differently typed `ItemsSource` yields an empty list.
var sources = (Get<ComboBox>("SourceCombo").ItemsSource as IEnumerable<RecoverySource> ?? new RecoverySource[0]).ToList();
var picker = MakeDrivePicker(sources);
picker.Owner = window;
picker.ShowDialog();
}

async Task CheckFiles(List<RecoveredFile> files)
{
// A call during a running check acts as its cancel button, and then `CheckToolkitOperation` is not
// consulted.
if (inspectionCancellation == null && !CheckToolkitOperation(null, false)) return;
if (inspectionCancellation != null) { inspectionCancellation.Cancel(); return; }
if (files.Count == 0 || exporting || runner is { Running: true }) return;
var cancellation = new CancellationTokenSource();
inspectionCancellation = cancellation;
Get<Button>("CheckContentsButton").Content = "Cancel check";
Get<Button>("CheckContentsButton").IsEnabled = true;
Get<Button>("CheckShownButton").Content = "Cancel checks";
foreach (var control in new[] { "StartButton", "OpenSessionButton", "SourceCombo", "ImageButton", "CreateImageButton", "RefreshButton", "AdminButton" })
    Get<Control>(control).IsEnabled = false;
UpdateSelectionSummary();
// Results are saved to the workspace the check started in, even if another scan is opened
// meanwhile.
var folder = session?.Folder;
// True when cancelled.
var cancelled = false;
var processed = 0;
try {
try {
    foreach (var file in files) {
        cancellation.Token.ThrowIfCancellationRequested();
        // A per-file copy of the counter keeps the progress text on the right file.
        var number = processed + 1;
        Text("Stats").Text = "Checking " + number + " of " + files.Count + ": " + file.Name;
        // Reports are dropped once this check has ended or a newer one has begun.
        var progress = new Progress<double>(p => {
            if (inspectionCancellation == cancellation)
                Text("Stats").Text = "Checking " + number + " of " + files.Count + " · " + p.ToString("F0") + "% · " + file.Name;
        });
        try {
            var result = await Task.Run(() => {
                var clock = Stopwatch.StartNew();
                return FileHealth.Check(file.Path, cancellation.Token, (read, total) => {
                    // Updates are throttled to one per 150 ms. A zero total shows 100 instead of
                    // dividing by zero; read 50 of total 200 shows 25.
                    if (clock.ElapsedMilliseconds > 150) {
                        ((IProgress<double>)progress).Report(total == 0 ? 100 : 100.0 * read / total);
                        clock.Restart();
                    }
                });
            });
            // A length that no longer matches the row is handled like any failed check and marks
            // the file unreadable.
            if (result.Length != file.Length) throw new IOException("Copy changed length; reopen the scan before checking it.");
            HealthStore.Set(file, result);
        } catch (OperationCanceledException) { throw; }
        catch (Exception checkError) {
            // A failure affects only this file, and the loop goes on; only cancellation leaves the
            // loop.
            file.Health = "Unreadable"; file.HealthDetail = "Check could not finish: " + checkError.Message; file.Digest = null;
        }
        // Count finished copies.
        processed++;
        // The grid is redrawn so the new health values appear, and the preview is refreshed if it
        // shows this file.
        Get<DataGrid>("ResultsGrid").Items.Refresh();
        if (Get<DataGrid>("ResultsGrid").SelectedItem == file) Preview();
    }
} catch (OperationCanceledException) {
    // `processed` keeps the count of files finished before the cancel.
    cancelled = true;
}
} finally {
string hashMemoryProblem = null;
// Duplicates are marked across the whole catalog, including after a cancel.
HealthStore.MarkDuplicates(catalog.Files);
if (folder != null) {
    // A save failure does not throw; its message is appended to the final status.
    try { HealthStore.Save(folder, catalog.Files); } catch (Exception problem) { hashMemoryProblem = problem.Message; }
}
// Forget this check on every exit.
inspectionCancellation = null; cancellation.Dispose();
Get<Button>("CheckContentsButton").Content = "Check contents";
Get<Button>("CheckShownButton").Content = "Check shown";
foreach (var control in new[] { "StartButton", "OpenSessionButton", "SourceCombo", "ImageButton", "CreateImageButton", "RefreshButton", "AdminButton" })
    Get<Control>(control).IsEnabled = true;
// The loop above turns the admin button back on, so it is disabled again when already elevated.
if (Safety.IsAdministrator) Get<Button>("AdminButton").IsEnabled = false;
if (session != null) Filter();
UpdateSelectionSummary();
Preview();
// For example: "Check cancelled · 3 of 10 checked · 1 issues · 2 duplicates".
Text("Stats").Text = (cancelled ? "Check cancelled · " : "") + processed + " of " + files.Count + " checked · " + catalog.Files.Count(f => f.HasIssue) + " issues · " + catalog.Files.Count(f => f.DuplicateOf != null) + " duplicates" + (hashMemoryProblem == null ? "" : " · Could not remember checks: " + hashMemoryProblem);
// A close requested during the check is carried out only now, after the results are saved.
if (closeAfterInspection) window.Close();
}
}

async Task<ExportResult> SaveSelectionTo(string destination)
{
    // Every refusal returns null, as do failed and pre-copy-cancelled copies, so callers must
    // handle null.
    if (!CheckToolkitOperation(null, false)) return null;
    if (exporting) return null;
    // The selection is snapshotted, and the grid and search box are disabled below, so ticks
    // cannot change mid-copy.
    var selection = catalog.Files.Where(f => f.Selected).ToList();
    if (selection.Count == 0 || session == null || runner is { Running: true }) return null;
    // Block new actions during copy.
    exporting = true; exportCancellation = new CancellationTokenSource();
    Busy(true); Get<DataGrid>("ResultsGrid").IsEnabled = false; Get<TextBox>("SearchBox").IsEnabled = false;
    Get<Button>("CancelSaveButton").Visibility = Visibility.Visible;
    Text("StatusTitle").Text = "Copying selected files…";
    // The progress object is created on the UI thread, so `ShowExportProgress` runs there.
    var progress = new Progress<ExportProgress>(ShowExportProgress);
    try {
        PersistSelection();
        var result = await Task.Run(() => SelectionExporter.Save(session, selection, destination, progress, exportCancellation.Token));
        lastSavedFolder = result.Folder;
        Get<Button>("OpenSavedButton").IsEnabled = true;
        // A cancel outranks errors: a partially copied, cancelled run reads "Copy cancelled".
        Text("StatusTitle").Text = result.Cancelled ? "Copy cancelled" : result.Errors.Count > 0 ? "Copy finished with errors" : "Selected files copied";
        if (!result.Cancelled && result.Errors.Count == 0) Get<ProgressBar>("Progress").Value = 100;
        // For example, "3 of 5 selected files copied to …" with the save-report hint when any file
        // failed.
        Text("StatusDetail").Text = result.Copied + " of " + selection.Count + " selected files copied to " + result.Folder + (result.Errors.Count > 0 ? ". See save-report.txt for errors." : ". Your workspace files remain available.");
        return result;
    } catch (OperationCanceledException) {
        Text("StatusTitle").Text = "Copy cancelled";
        Text("StatusDetail").Text = "Cancelled before copying began. The workspace files remain available.";
    } catch (Exception ex) {
        Text("StatusTitle").Text = "Could not copy selected files";
        Text("StatusDetail").Text = ex.Message;
        Error(ex);
    } finally {
        // The copy state and controls are reset on every exit, including after an error.
        exporting = false; exportCancellation.Dispose(); exportCancellation = null;
        Get<Button>("CancelSaveButton").Visibility = Visibility.Collapsed;
        Get<DataGrid>("ResultsGrid").IsEnabled = true; Get<TextBox>("SearchBox").IsEnabled = true;
        Busy(false); UpdateSelectionSummary();
    }
    return null;
}
}
}
