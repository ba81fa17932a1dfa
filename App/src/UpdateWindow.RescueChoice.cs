/*
 * Presents a window that checks for toolkit updates, downloads and verifies them, and then hands
 * off to the installer. The same window can instead open a local Rescue-media creator. The
 * constructor builds the layout in code, and the first Check runs once the window has rendered.
 * After that, the action button goes through Proceed, which moves from checking to downloading to
 * restarting based on the shared available, downloaded and folder fields. The check and the
 * download-or-restart steps both run inside Work, which stops runs from overlapping, disables the
 * controls and turns exceptions into status text. Closing cancels the shared token unless a
 * hand-off is in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlleZa {
public sealed class UpdateWindow : Window {
 readonly TextBlock status = new TextBlock(), detail = new TextBlock();
 readonly TextBox notes = new TextBox();
 readonly Button action = new Button(), close = new Button();
 readonly ProgressBar progress = new ProgressBar();
 readonly CancellationTokenSource cancel = new CancellationTokenSource();
 readonly UpdateClient client;
 readonly ComboBox selection = new ComboBox();
 readonly Action beforeDownload, beforeRestart;
 /// <summary>
 /// kind is set only by the selection handler and is either "app" or "local". savedDownload holds
 /// the path returned by the last completed download.
 /// </summary>
 string kind = "app", savedDownload;
 VerifiedUpdate available;
 string folder;
 /// <summary>
 /// closed is checked after each await, because a check or download can finish after the window has
 /// closed and its UI and client have been torn down.
 /// </summary>
 bool working, downloaded, handingOff, closed;
 /// <summary>
 /// These are read-only views of the window's state for code in the same assembly.
 /// </summary>
 internal bool IsWorking { get { return working; } }
 internal string StatusText { get { return status.Text; } }
 internal string ActionText { get { return Convert.ToString(action.Content); } }
 /// <summary>
 /// Uses its own UpdateClient. The window disposes the client in Closed either way, so a client
 /// passed to the other constructor is owned by this window.
 /// </summary>
 public UpdateWindow(Window owner, Action downloadGuard, Action restartGuard) : this(owner, new UpdateClient(), downloadGuard, restartGuard) {}
 internal UpdateWindow(Window owner, UpdateClient updateClient, Action downloadGuard, Action restartGuard) {
  client = updateClient;
  beforeDownload = downloadGuard;
  beforeRestart = restartGuard;
  System.Windows.Rect area = SystemParameters.WorkArea;
  Title = "MBUT updates";
  // The preferred size is clamped to the work area, and the minimums are clamped to the result.
  // For example, on a work area 600 wide, Width becomes 600 and MinWidth becomes 600 rather than
  // 620.
  Width = Math.Min(820, area.Width);
  Height = Math.Min(680, area.Height);
  MinWidth = Math.Min(620, Width);
  MinHeight = Math.Min(500, Height);
  ResizeMode = System.Windows.ResizeMode.CanResize;
  WindowStartupLocation = WindowStartupLocation.CenterOwner;
  UseLayoutRounding = true;
  FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14;
  Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 246, 251));
  Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 52, 77));
  Icon = BrandIdentity.Icon;
  // WPF throws if Owner is set to a window that has never been shown, so the owner is attached
  // only when it is visible. Sharing its resources lets the "Primary" style lookup for the action
  // button succeed.
  if (owner != null) { if (owner.Icon != null) Icon = owner.Icon; if (owner.IsVisible) Owner = owner; Resources = owner.Resources; }
  Grid shell = new Grid { Margin = new Thickness(20) }; Content = shell;
  // There are seven rows. Row 3 holds the notes box and takes all leftover height, and every other
  // row sizes to its content.
  foreach (int row in new int[] { 0,1,2,3,4,5,6 }) shell.RowDefinitions.Add(new RowDefinition { Height = row == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
  TextBlock installed = new TextBlock { Text = "Installed version: " + UpdateTrust.Installed, FontSize = 18, FontWeight = FontWeights.SemiBold }; { StackPanel header = new StackPanel(); shell.Children.Add(header); header.Children.Add(installed); }
  // The header panel is fetched as child 0, so it must stay the first child added to the grid.
  selection.ItemsSource = new string[] { "Toolkit app and companion tools", "Build or refresh MB Rescue locally" }; selection.SelectedIndex = 0; selection.MinHeight = 32; selection.Margin = new Thickness(0,10,0,10); { StackPanel header = (StackPanel)shell.Children[0]; header.Children.Add(selection); }
  // Index 0 maps to "app" and any other index to "local". Every result and download from the
  // previous choice is discarded before re-checking, so a package found for one kind is never
  // acted on under the other.
  selection.SelectionChanged += async delegate { kind = selection.SelectedIndex == 0 ? "app" : "local"; available = null; folder = null; savedDownload = null; downloaded = false; progress.Value = 0; await Check(); };
  status.Text = "Ready to check for updates."; status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0,0,0,12);
  shell.Children.Add(status); Grid.SetRow(status, 1);
  TextBlock notesTitle = new TextBlock { Text = "Update information", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8) };
  shell.Children.Add(notesTitle); Grid.SetRow(notesTitle, 2);
  notes.Height = double.NaN; notes.VerticalAlignment = VerticalAlignment.Stretch; notes.VerticalContentAlignment = VerticalAlignment.Top;
  notes.FontSize = 16; notes.IsReadOnly = true; notes.TextWrapping = TextWrapping.Wrap;
  notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; notes.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
  notes.Padding = new Thickness(14); notes.Background = System.Windows.Media.Brushes.White; notes.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 227, 237));
  notes.Text = "Checks run only when you ask. Updates are downloaded from Cloudflare and verified before installation.";
  AutomationProperties.SetName(notes, "Update information");
  shell.Children.Add(notes); Grid.SetRow(notes, 3);
  progress.Maximum = 100; progress.Height = 6; progress.Margin = new Thickness(0,8,0,4);
  shell.Children.Add(progress); Grid.SetRow(progress, 4);
  detail.Text = "Updates MBUT and its companion tools. Recovery files and imported drivers are kept. Build or refresh Rescue locally; no USB is changed automatically.";
  detail.TextWrapping = TextWrapping.Wrap; detail.FontSize = 12; detail.Foreground = System.Windows.Media.Brushes.SlateGray;
  detail.Margin = new Thickness(0,4,0,14); shell.Children.Add(detail); Grid.SetRow(detail, 5);
  StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
  shell.Children.Add(buttons); Grid.SetRow(buttons, 6);
  action.Content = "Check again"; action.MinWidth = 180; action.Padding = new Thickness(14,8,14,8); if (Resources.Contains("Primary")) action.Style = (Style)Resources["Primary"]; action.Click += async delegate { await Proceed(); }; buttons.Children.Add(action);
  close.Content = "Close"; close.MinWidth = 84; close.Margin = new Thickness(10,0,0,0); close.Padding = new Thickness(12,8,12,8); close.IsCancel = true; close.Click += delegate { Close(); }; buttons.Children.Add(close);
  ContentRendered += async delegate { await Check(); };
  // While handingOff is set, closing is refused so the installer hand-off is not cut short.
  // Otherwise the shared token is cancelled to abort any check or download in flight.
  Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (handingOff) { e.Cancel = true; return; } cancel.Cancel(); };
  // closed is set before the client and token are disposed, so continuations that resume later see
  // it and skip UI updates.
  Closed += delegate { closed = true; client.Dispose(); cancel.Dispose(); };
 }
 /// <summary>
 /// The local kind makes no network call and only sets up text and the button label. The app kind
 /// asks the client for the "app" package, and available stays set only when that package is newer
 /// than the installed version. A null available makes the next click run another check.
 /// </summary>
 async Task Check() { await Work(async delegate {
  detail.Text = "Updates MBUT and its companion tools. Recovery files and imported drivers are kept. Build or refresh Rescue locally; no USB is changed automatically.";
  if (kind == "local") { available = null; status.Text = "Create MB Rescue using this PC’s Microsoft tools."; notes.Text = "Open the Rescue creator to build a new ISO and USB with the current companion tools and your existing driver collection.\n\nIf needed, Microsoft’s installers will open so you can review their terms. Existing ADK and Windows PE installations are reused.\n\nTo refresh an older USB, prepare a new local image first, then select the USB and review the erase confirmation. Back up files from that USB before replacing it."; action.Content = "Open Rescue creator"; detail.Text = "No prebuilt Windows PE download. Preparing an image does not change your USB."; return; }
  status.Text = "Checking for updates...";
  available = await client.CheckPackage("app", cancel.Token);
  if (closed) return;
  if (available.IsNewerThan(UpdateTrust.Installed)) { status.Text = "Version " + available.Release.version + " is available."; notes.Text = available.Release.notes; action.Content = "Download update"; }
  else { status.Text = "You're up to date (" + UpdateTrust.Installed + ")."; notes.Text = "No newer toolkit version is available. Select Build or refresh MB Rescue locally to create new boot media."; available = null; action.Content = "Check again"; }
 }); }
 /// <summary>
 /// Each click advances one step: open the local creator, check again when nothing is available,
 /// download when not yet downloaded, and otherwise act on the finished download.
 /// </summary>
 async Task Proceed() {
  if (working) return;
  if (kind == "local") {
   // This path runs outside Work, so the controls stay enabled. A failure in the download guard or
   // in the dialog is shown in the status line instead of propagating.
   try { beforeDownload(); new BootMediaWindow(this, Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), false).ShowDialog(); }
   catch (Exception ex) { status.Text = "Could not open Rescue creator: " + ex.Message; }
   return; }
  if (available == null) { await Check(); return; }
  await Work(async delegate {
  if (!downloaded) {
   beforeDownload();
   if (kind == "app") UpdateInstaller.CheckWritable(System.Reflection.Assembly.GetExecutingAssembly().Location);
   // The stage folder is kept after a failed attempt, so a retry downloads into the same folder.
   if (folder == null) folder = PackageUpdate.DownloadStage(available);
   status.Text = "Downloading update...";
   // Progress<int> is created on the UI thread, so its callback runs there. The callback still
   // checks closed, and values are shown against the bar's maximum of 100.
   savedDownload = await client.Download(available, folder, new Progress<int>(delegate(int p) { if (!closed) { progress.Value = p; status.Text = "Downloading update... " + p + "%"; } }), cancel.Token);
   if (closed) return;
   // downloaded becomes true only after the download returns, so a cancelled or failed download
   // leaves it false and the next click starts the download again.
   downloaded = true; progress.Value = 100; status.Text = kind == "app" ? "Update verified. Restart when you're ready." : "Rescue download verified. Open the folder to use it.";
   action.Content = kind == "app" ? "Restart and update" : "Open download folder";
   return;
  }
  if (kind != "app") { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + savedDownload + "\"") { UseShellExecute = true }); return; }
  // The close button is disabled and the Closing handler refuses to close while the installer
  // starts.
  beforeRestart(); handingOff = true; close.IsEnabled = false; status.Text = "Preparing to restart...";
  // handingOff is cleared before DialogResult is set, because setting DialogResult closes the
  // window and Closing would otherwise cancel that close. The finally block clears the flag when
  // Begin throws.
  try { await UpdateInstaller.Begin(folder, available, cancel.Token); handingOff = false; DialogResult = true; }
  finally { if (handingOff) handingOff = false; }
  });
 }
 /// <summary>
 /// If work is already running, the call returns at once. The action button and the selection are
 /// locked for the duration of the job.
 /// </summary>
 async Task Work(Func<Task> job) {
  if (working) return;
  working = true; action.IsEnabled = false; selection.IsEnabled = false;
  // A cancellation is reported as a timeout only when this window's token was not cancelled. The
  // finally block also re-enables the close button disabled during the hand-off, but only while
  // the window is still open.
  try { await job(); }
  catch (OperationCanceledException) { if (!closed && !cancel.IsCancellationRequested) status.Text = "The service took too long. Please try again."; }
  catch (Exception ex) { if (!closed) status.Text = "Could not update: " + ex.Message; }
  finally { working = false; if (!closed) { action.IsEnabled = true; close.IsEnabled = true; selection.IsEnabled = true; } }
 }
}
}
