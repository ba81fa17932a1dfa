/*
 * Provides a window for choosing a physical drive, reading its SMART health, running a read-only
 * surface scan, or checking and repairing one of its volumes, then saving the text report. Slow
 * work runs on Task.Run. The fields job, for health, scan and check runs, and loading, for drive
 * and volume listing, make each entry point return early while another is active, and they block
 * closing. Run wraps health, scan and check work. It creates job, disables the controls, turns
 * errors and cancellation into summary text, and clears job afterwards. Progress<T> objects relay
 * scanner and check output back to the label, bar and report box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlleZa
{
    public sealed class RescueDiskTools : SelsaFen.SurfaceForm
    {
        private readonly string app; private readonly ComboBox drives; private readonly ComboBox volumes; private readonly ComboBox checkMode;
        private readonly FlowLayoutPanel buttons; private readonly TextBox report; private readonly Label summary; private readonly Button stop; private readonly ProgressBar progress;
        /// <summary>
        /// job is non-null only while Run is executing an action, and Stop cancels it. loading is
        /// true while the drive or volume list is being read.
        /// </summary>
        private CancellationTokenSource job; private bool loading;

        /// <summary>
        /// When test is true, the drive list is not read automatically once the window is shown.
        /// </summary>
        internal RescueDiskTools(bool test = false)
        {
            app = AppDomain.CurrentDomain.BaseDirectory;
            drives = new RescueComboBox(); volumes = new RescueComboBox(); checkMode = new RescueComboBox();
            buttons = new FlowLayoutPanel(); report = new TextBox(); summary = new Label(); stop = new SelsaFen.ActionButton { Text = "Stop" }; progress = new SelsaFen.ActivityBar();
            Text = "MB Disk Tools · Rescue"; AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); Size = new Size(1000, 730); MinimumSize = new Size(640, 440); StartPosition = FormStartPosition.CenterScreen;
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; Controls.Add(scroll);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 6, Padding = new Padding(16) };
            scroll.Controls.Add(root);
            // Ties root's width to the visible client width minus a scrollbar, so its auto-sized
            // rows grow downward instead of sideways. Math.Max keeps the width at least 1.
            scroll.ClientSizeChanged += delegate { root.Width = Math.Max(1, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth); };
            for (int i = 0; i < 4; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(RescueStyle.Header("MB Disk Tools", "SMART / drive health, surface scan and filesystem checks"), 0, 0);
            drives.DropDownStyle = ComboBoxStyle.DropDownList; drives.Dock = DockStyle.Top; root.Controls.Add(drives, 0, 1);
            // Choosing a drive reloads the volume list. ReadVolumes ignores the event while
            // loading is set.
            drives.SelectedIndexChanged += async delegate { await ReadVolumes(); };
            buttons.AutoSize = true; buttons.Dock = DockStyle.Top; root.Controls.Add(buttons, 0, 2);
            Add("Refresh drives", async delegate { await RefreshDrives(); });
            Add("SMART / Drive health", async delegate { await Health(); });
            Add("Read-only surface scan", async delegate { await Surface(); });
            // The volume selector sits after the three buttons above, and the flow break starts a
            // new line after it.
            volumes.Width = 285; volumes.DropDownStyle = ComboBoxStyle.DropDownList; buttons.Controls.Add(volumes); buttons.SetFlowBreak(buttons.Controls[buttons.Controls.Count - 1], true);
            // Check casts SelectedIndex directly to DiskCheckMode, so it relies on this item order
            // matching that enum.
            checkMode.Width = 270; checkMode.DropDownStyle = ComboBoxStyle.DropDownList; checkMode.Items.AddRange(new object[] { "Check filesystem (no repairs)", "Repair filesystem errors", "Repair and check bad clusters" }); checkMode.SelectedIndex = 0; buttons.Controls.Add(checkMode);
            Add("Run filesystem check", async delegate { await Check(); });
            Add("Save report...", SaveReport);
            // Stop sits inside the buttons panel, so SetBusy's loop disables it along with
            // everything else and then sets it separately.
            stop.AutoSize = true; buttons.Controls.Add(stop); stop.Click += delegate { if (job != null) job.Cancel(); };
            summary.AutoSize = true; summary.MaximumSize = new Size(0, 0); summary.Dock = DockStyle.Top; summary.Padding = new Padding(0, 8, 0, 8); summary.Text = "Select a drive. No scan or repair starts automatically."; root.Controls.Add(summary, 0, 3);
            report.Height = 300; report.Multiline = true; report.ReadOnly = true; report.WordWrap = true; report.ScrollBars = ScrollBars.Vertical; report.Dock = DockStyle.Fill; root.Controls.Add(report, 0, 4);
            progress.Dock = DockStyle.Top; progress.Height = 14; root.Controls.Add(progress, 0, 5);
            // SetBusy(false) leaves Stop disabled, because no job exists yet.
            SelsaFen.Theme.GroupRows(root, new[] { new[]{0}, new[]{1,2}, new[]{3,4,5} }); RescueStyle.Apply(this); RescueStyle.Fit(this); SetBusy(false);
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (job != null || loading) { e.Cancel = true; summary.Text = "Wait for the current operation to finish before closing."; } };
            if (!test) Shown += async delegate { await RefreshDrives(); };
        }
        /// <summary>
        /// Wraps the action in a click handler that shows an exception thrown by the call, such as
        /// a failed file write in SaveReport, in the summary label.
        /// </summary>
        private void Add(string text, Action action)
        {
            Button b = new SelsaFen.ActionButton { Text = text, AutoSize = true, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(3) };
            b.Click += delegate
            {
                try { action(); }
                catch (Exception x) { summary.Text = x.Message; }
            };
            buttons.Controls.Add(b);
        }
        private void SetBusy(bool busy)
        {
            // Stop is usable only while busy with a cancellable job. Loading the drive or volume
            // list leaves it disabled.
            drives.Enabled = !busy; foreach (Control c in buttons.Controls) c.Enabled = !busy; stop.Enabled = busy && job != null;
        }
        private async Task RefreshDrives()
        {
            if (job != null || loading) return;
            loading = true; SetBusy(true);
            // Setting DataSource can raise SelectedIndexChanged while loading is still true, so
            // ReadVolumes returns early. SelectedIndex -1 then leaves no drive chosen, and the old
            // volume list is cleared.
            try { List<RecoverySource> list = await Task.Run(delegate { return DiskInventory.Read(); }); drives.DataSource = list; drives.SelectedIndex = -1; volumes.DataSource = null; }
            catch (Exception x) { summary.Text = x.Message; }
            finally { loading = false; SetBusy(false); }
        }
        private async Task ReadVolumes()
        {
            if (loading || job != null) return;
            RecoverySource source = drives.SelectedItem as RecoverySource; if (source == null) return;
            loading = true; SetBusy(true);
            try { List<DiskVolume> items = await Task.Run(delegate { return WindowsDiskCheck.Volumes(source); }); volumes.DataSource = items; }
            catch (Exception x) { summary.Text = "Volume list unavailable: " + x.Message; }
            finally { loading = false; SetBusy(false); }
        }
        private RecoverySource Selected()
        {
            RecoverySource source = drives.SelectedItem as RecoverySource;
            // When this is thrown inside a Run action, Run catches it and shows "Operation could
            // not complete: Select a physical drive first."
            if (source == null) throw new IOException("Select a physical drive first."); return source;
        }
        private async Task Run(Func<Task> action)
        {
            if (job != null || loading) return;
            // Setting job before SetBusy is what enables Stop. The progress bar restarts from zero
            // for each operation.
            job = new CancellationTokenSource(); SetBusy(true); progress.Value = 0;
            try { await action(); }
            catch (OperationCanceledException) { summary.Text = "Operation stopped."; }
            catch (Exception x) { summary.Text = "Operation could not complete: " + x.Message; }
            finally { job.Dispose(); job = null; SetBusy(false); }
        }
        internal void DisplayHealth(SmartReport result)
        {
            summary.Text = result.Summary + " · " + result.SeverityLabel + " · " + result.Temperature; report.Text = result.ReportText();
            // Critical is shown in salmon, Caution in gold, and any other severity in the normal
            // ink colour.
            summary.ForeColor = result.Severity == HealthSeverity.Critical ? Color.Salmon : result.Severity == HealthSeverity.Caution ? Color.Gold : RescueStyle.Ink;
        }
        private async Task Health()
        {
            await Run(async delegate
            {
                // SmartHealth.Read is not given the token, so Stop is disabled for this operation.
                RecoverySource source = Selected(); stop.Enabled = false; summary.Text = "Reading drive health...";
                SmartReport result = await Task.Run(delegate { return SmartHealth.Read(source); });
                DisplayHealth(result);
                // The dialog opens modally inside Run, so the controls stay disabled until it is
                // closed.
                using (NativeSmartView view = new NativeSmartView(result)) view.ShowDialog(this);
            });
        }
        private async Task Surface()
        {
            await Run(async delegate
            {
                RecoverySource source = Selected(); summary.ForeColor = RescueStyle.Ink; report.Clear();
                // This Progress is created on the UI thread, so Report calls made from the worker
                // thread update the label and bar there.
                Progress<SurfaceResult> updates = new Progress<SurfaceResult>(delegate (SurfaceResult r)
                {
                    summary.Text = r.Status + " · " + Format.Bytes(r.Tested) + " / " + Format.Bytes(r.Length) + " · unreadable " + Format.Bytes(r.Unreadable);
                    // For example, 250 GB tested of 1000 GB gives 25. A zero Length gives 0, and
                    // Math.Min caps the value at 100.
                    progress.Value = r.Length > 0 ? (int)Math.Min(100, 100.0 * r.Tested / r.Length) : 0;
                });
                SurfaceResult result = await Task.Run(delegate
                {
                    // job.Token is still valid here because Run awaits this action before clearing
                    // job.
                    return SurfaceScanner.Run(source, Path.Combine(app, "logs"), app, job.Token, delegate (SurfaceResult r) { ((IProgress<SurfaceResult>)updates).Report(r); });
                });
                // The report box shows the surface-report.txt file that the scanner wrote into the
                // result folder.
                report.Text = File.ReadAllText(Path.Combine(result.Folder, "surface-report.txt"));
                summary.Text = result.Status + " · " + result.Detail + " Reports: " + result.Folder + " (Rescue RAM-disk logs are temporary; save the report to keep it).";
            });
        }
        private async Task Check()
        {
            RecoverySource source = drives.SelectedItem as RecoverySource;
            DiskVolume volume = volumes.SelectedItem as DiskVolume;
            // The selections are validated before Run, so a missing volume leaves the controls
            // enabled and only updates the summary.
            if (source == null || volume == null) { summary.Text = "Choose a drive and volume first."; return; }
            DiskCheckMode mode = (DiskCheckMode)checkMode.SelectedIndex;
            // Only repair modes ask for confirmation. Any answer other than Yes returns before
            // anything starts.
            if (mode != DiskCheckMode.CheckOnly && MessageBox.Show(this, "This changes the selected filesystem. Recover or back up important files first. Continue on " + volume + "?", "Confirm filesystem repair", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            await Run(async delegate
            {
                // Stop is enabled only for check-only runs, so a repair cannot be stopped from
                // this window.
                report.Clear(); stop.Enabled = mode == DiskCheckMode.CheckOnly; summary.Text = WindowsDiskCheck.ModeName(mode) + " · " + volume;
                Progress<string> output = new Progress<string>(delegate (string text) { report.AppendText(text); });
                DiskCheckResult result = await Task.Run(delegate
                {
                    // The fourth argument is true exactly when the mode repairs.
                    return WindowsDiskCheck.Run(source, volume, mode, mode != DiskCheckMode.CheckOnly, Path.Combine(app, "logs"), app, job.Token, delegate (string text) { ((IProgress<string>)output).Report(text); });
                });
                summary.Text = result.Summary + " · " + result.Folder + ". Save report to keep it after restarting Rescue.";
            });
        }
        private void SaveReport()
        {
            // Nothing is saved when the report box is empty or whitespace.
            if (String.IsNullOrWhiteSpace(report.Text)) return;
            using (SaveFileDialog save = new SaveFileDialog { Filter = "Text report|*.txt", FileName = "MB-Disk-Health.txt" })
                if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllText(save.FileName, report.Text);
        }
    }
}
