/*
 * A WPF dialog that checks for a newer "app" package, downloads it into a staging folder with
 * progress, and hands it to the installer for a restart. Once the content has rendered, Check
 * runs. The action button calls Proceed, which checks again when nothing newer is known, downloads
 * on the first press and starts the install on the next. Every step goes through Work, which uses
 * the working flag to run one job at a time and turns cancellations and exceptions into status
 * text. Closing cancels the shared token, and the client and token source are disposed only once
 * the window is closed and no job is running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlleZa
{
    public sealed class UpdateWindow : ToolkitPageWindow
    {
        readonly TextBlock status = new TextBlock(); readonly TextBox notes = new TextBox(); readonly Button action = new Button(), close = new Button();
        readonly ProgressBar progress = new ProgressBar();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly UpdateClient client;
        readonly Action beforeDownload; readonly Action beforeRestart;
        readonly TextBlock detail = new TextBlock();
        /// <summary>
        /// available holds an update only while it is newer than the installed version; folder is
        /// created once and kept for retries; handingOff is true only while the installer is
        /// starting.
        /// </summary>
        VerifiedUpdate available; string folder; bool working, downloaded, handingOff, closed, disposed;
        internal bool IsWorking { get { return working; } }
        internal string StatusText { get { return status.Text; } }
        internal string ActionText { get { return Convert.ToString(action.Content); } }
        public UpdateWindow(Window owner, Action downloadGuard, Action restartGuard)
            : this(owner, new UpdateClient(), downloadGuard, restartGuard) { }
        /// <summary>
        /// The client can be passed in here, while the public constructor makes its own. Each guard
        /// runs inside Work, so if a guard throws, the step stops and its message appears in the
        /// status line.
        /// </summary>
        internal UpdateWindow(Window owner, UpdateClient updateClient, Action downloadGuard, Action restartGuard)
        {
            client = updateClient; beforeDownload = downloadGuard; beforeRestart = restartGuard;
            var w = SystemParameters.WorkArea;
            // The size is capped at the work area, and the minimums below are capped at that size,
            // so on a 1366x700 work area Height becomes 700 and MinHeight 500.
            Title = "MBUT updates"; Width = Math.Min(820, w.Width); Height = Math.Min(720, w.Height);
            MinWidth = Math.Min(620, Width); MinHeight = Math.Min(500, Height); ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; UseLayoutRounding = true;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
            Background = new SolidColorBrush(Color.FromRgb(7, 23, 39));
            Foreground = new SolidColorBrush(Color.FromRgb(232, 241, 250)); Icon = BrandIdentity.Icon;
            // The owner's icon and resources are always taken, but the window is parented only to
            // a visible owner.
            if (owner != null) { if (owner.Icon != null) Icon = owner.Icon; if (owner.IsVisible) Owner = OwnerFor(owner); Resources = owner.Resources; }
            App.StyleDialog(this, OwnerFor(owner));
            var root = new DockPanel { Margin = new Thickness(28) }; Content = root;
            var header = BrandIdentity.Header("Toolkit updates"); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            // There are seven rows and only row 3, which holds the notes card, is star-sized, so
            // it takes the height the other auto-sized rows leave.
            var g = new Grid(); for (int i = 0; i < 7; i++)
                g.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            var card = ToolkitDesign.Card(g, new Thickness(28)); card.MaxWidth = 680;
            card.MaxHeight = 650;
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.VerticalAlignment = VerticalAlignment.Stretch; card.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(card);
            var hero = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) }; g.Children.Add(hero);
            var heroCard = ToolkitDesign.Card(ToolkitDesign.Icon("refresh", 30), new Thickness(16));
            heroCard.HorizontalAlignment = HorizontalAlignment.Center; heroCard.Margin = new Thickness(0, 0, 0, 16); hero.Children.Add(heroCard);
            hero.Children.Add(new TextBlock { Text = "MB UNIVERSAL TOOLKIT", Foreground = ToolkitDesign.Cyan, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center });
            status.FontSize = 23; status.FontWeight = FontWeights.SemiBold; status.Text = "Ready to check for updates.";
            status.TextWrapping = TextWrapping.Wrap; status.TextAlignment = TextAlignment.Center; status.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(status, 1); g.Children.Add(status);
            var version = new TextBlock { Text = "Installed version: " + UpdateTrust.Installed, FontSize = 12, Foreground = ToolkitDesign.Muted, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Grid.SetRow(version, 2); g.Children.Add(version);
            var panel = new DockPanel();
            var heading = new TextBlock { Text = "Update information", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(heading, Dock.Top); panel.Children.Add(heading);
            notes.Height = double.NaN; notes.MinHeight = 105; notes.VerticalAlignment = VerticalAlignment.Stretch;
            notes.VerticalContentAlignment = VerticalAlignment.Top; notes.FontSize = 14; notes.Foreground = ToolkitDesign.Muted; notes.IsReadOnly = true;
            notes.TextWrapping = TextWrapping.Wrap; notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            notes.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; notes.Padding = new Thickness(4); notes.Background = ToolkitDesign.Canvas; notes.BorderThickness = new Thickness(0);
            notes.Text = "Check for the latest toolkit update. Downloads are verified before installation.";
            AutomationProperties.SetName(notes, "Update information"); panel.Children.Add(notes); var notesCard = ToolkitDesign.Card(panel, new Thickness(18)); Grid.SetRow(notesCard, 3); g.Children.Add(notesCard);
            progress.Maximum = 100; progress.Height = 6; progress.Margin = new Thickness(0, 14, 0, 6); Grid.SetRow(progress, 4);
            g.Children.Add(progress); detail.Text = "Updates MBUT and its companion tools. Recovery files and imported drivers are kept."; detail.TextWrapping = TextWrapping.Wrap; detail.TextAlignment = TextAlignment.Center;
            detail.FontSize = 12; detail.Foreground = ToolkitDesign.Muted; detail.Margin = new Thickness(0, 8, 0, 20);
            Grid.SetRow(detail, 5); g.Children.Add(detail);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(actions, 6); g.Children.Add(actions);
            close.Content = "Close"; close.MinWidth = 84; close.Margin = new Thickness(0, 0, 10, 0); close.Padding = new Thickness(12, 9, 12, 9); close.IsCancel = true;
            close.Click += delegate { Close(); }; actions.Children.Add(close);
            action.Content = "Check again"; action.MinWidth = 160; action.Padding = new Thickness(14, 9, 14, 9);
            ToolkitDesign.Accent(action, false); action.Click += async delegate { await Proceed(); }; actions.Children.Add(action);
            // These delegates give the base window read access to the working and hand-off flags.
            WorkRunning = delegate { return working; };
            ExclusiveWork = delegate { return handingOff; };
            ContentRendered += async delegate { await Check(); };
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Once Closed has run, nothing is left to cancel.
                if (closed) return;
                // Closing is refused while the installer hand-off is in progress; otherwise the
                // token is cancelled so a running check or download stops.
                if (handingOff) { e.Cancel = true; return; }
                cancel.Cancel();
            };
            // If a job is still running, disposal is left to the finally block in Work.
            Closed += delegate { closed = true; DisposeWhenIdle(); };
        }

        async Task Check()
        {
            await Work(async delegate
            {
                detail.Text = "Updates MBUT and its companion tools. Recovery files and imported drivers are kept.";
                status.Text = "Checking for updates...";
                var u = await client.CheckPackage("app", cancel.Token);
                // The window may have closed during the await, so the UI is not touched after
                // that.
                available = u; if (closed) return;
                if (available.IsNewerThan(UpdateTrust.Installed))
                { status.Text = "Version " + u.Release.version + " is available."; notes.Text = u.Release.notes; action.Content = "Download update"; }
                else { status.Text = "You're up to date (" + UpdateTrust.Installed + ")."; notes.Text = "No newer toolkit version is available."; available = null; action.Content = "Check again"; }
            });
        }
        async Task Proceed()
        {
            // A second click while a job is running is ignored here before Work would ignore it.
            if (working) return;
            if (available == null) { await Check(); return; }
            await Work(async delegate
            {
                // The first successful pass downloads and sets downloaded, so the next press skips
                // straight to the restart branch.
                if (!downloaded)
                {
                    beforeDownload();
                    // The writability check runs before any staging or download, so its exception
                    // ends the step early.
                    UpdateInstaller.CheckWritable(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // The folder from an earlier failed or cancelled attempt is reused.
                    if (folder == null) folder = PackageUpdate.DownloadStage(available);
                    status.Text = "Downloading update...";
                    // Progress<int> created on the UI thread posts reports back to it, so the
                    // controls can be set directly; reports that arrive after closing are dropped.
                    var progressValue = new Progress<int>(p =>
                    {
                        if (closed) return;
                        progress.Value = p;
                        status.Text = "Downloading update... " + p + "%";
                    });
                    await client.Download(available, folder, progressValue, cancel.Token);
                    // The bar is forced to 100 even if the last report was lower.
                    if (closed) return; downloaded = true; progress.Value = 100;
                    status.Text = "Update verified. Restart when you're ready."; action.Content = "Restart and update"; return;
                }
                beforeRestart();
                // The close button is disabled and Closing is blocked until Begin finishes or
                // throws.
                handingOff = true; close.IsEnabled = false;
                status.Text = "Preparing to restart...";
                // handingOff is cleared before DialogResult is set, because setting DialogResult
                // closes the window and Closing would otherwise cancel it.
                try { await UpdateInstaller.Begin(folder, available, cancel.Token); handingOff = false; DialogResult = true; }
                finally { if (handingOff) handingOff = false; }
            });
        }
        void DisposeWhenIdle()
        {
            // Disposal happens at most once, and only after the window has closed and no job is
            // running; both Closed and Work call this, whichever finishes last.
            if (!closed || working || disposed) return; disposed = true;
            client.Dispose(); cancel.Dispose();
        }
        async Task Work(Func<Task> job)
        {
            // When the window is closed or busy, the job is skipped and the buttons are left as
            // they are.
            if (closed || working) return; working = true; action.IsEnabled = false;
            try
            {
                await job();
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from this window's token, such as a timeout, is
                // shown as a slow service; a cancellation caused by closing stays silent.
                if (!closed && !cancel.IsCancellationRequested) status.Text = "The service took too long. Please try again.";
            }
            catch (Exception ex) { if (!closed) status.Text = "Could not update: " + ex.Message; }
            finally { working = false; if (!closed) { action.IsEnabled = true; close.IsEnabled = true; } DisposeWhenIdle(); }
        }
    }
}
