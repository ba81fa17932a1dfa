/*
 * Runs the recovery window, where the user picks a source drive or raw image, a workspace folder,
 * a scan mode and a file profile, then starts a RecoveryRunner. A 500 ms timer polls the runner
 * and, once it finishes, loads the recovered-file catalog into a grid that can be filtered and
 * ticked. Copy, content check, imaging and SMART each follow the same pattern: set the shared job
 * token, run the work through Task.Run, report through the status labels, and clear the token in
 * finally. Busy is derived from job, refreshing and the runner, and UpdateControls uses it to
 * enable or disable the panels. Main dispatches on command-line arguments, including a smoke test
 * that drives this form without a visible window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelsaFen;

namespace AlleZa
{
    /// <summary>
    /// A single window that holds all scan state, so only one scan, copy, check or imaging job can
    /// be active at a time.
    /// </summary>
    public sealed class RescueForm : SurfaceForm
    {
        /// <summary>
        /// app is the program's base directory, passed to RecoveryRunner, Safety.Validate and
        /// DiskImaging. The combo boxes and text boxes are created in the constructor and read back
        /// when an operation starts.
        /// </summary>
        private readonly string app; private readonly ComboBox sources, mode, profile; private readonly TextBox workspace, search; private readonly Label status, detail;
        private readonly ProgressBar scanBar; private readonly DataGridView grid; private readonly FlowLayoutPanel controls, actions; private readonly Button stop, openRecovered;
        /// <summary>
        /// The timer drives Poll while a scan runs. runner is replaced on each scan, session comes
        /// from either the runner or a saved scan, and catalog starts empty so the grid can bind
        /// before any scan.
        /// </summary>
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 500 }; private RecoveryRunner runner; private RecoverySession session; private Catalog catalog = new Catalog();
        /// <summary>
        /// job is non-null only while a cancellable background operation runs. refreshing is true
        /// while the drive list loads. lastFolder holds the most recent output folder and is the
        /// starting folder of the copy picker.
        /// </summary>
        private CancellationTokenSource job; private bool refreshing; private string lastFolder;
        /// <summary>
        /// The test flag skips the automatic drive refresh when the form is shown, so the smoke
        /// test can set its own image source.
        /// </summary>
        public RescueForm(bool test = false)
        {
            app = AppDomain.CurrentDomain.BaseDirectory; sources = new RescueComboBox(); mode = new RescueComboBox(); profile = new RescueComboBox(); workspace = new TextBox(); search = new TextBox();
            // Maximum 1000 gives the bar a resolution of one tenth of a percent, because Poll
            // multiplies the percentage by 10.
            status = new Label(); detail = new Label(); scanBar = new ActivityBar { Dock = DockStyle.Fill, Maximum = 1000 }; grid = new DataGridView(); controls = new FlowLayoutPanel(); actions = new FlowLayoutPanel(); stop = new ActionButton();
            Text = "MB Data Recovery · Rescue";
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(1150, 800); MinimumSize = new Size(680, 440); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(243, 246, 251); var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; Controls.Add(scroll);
            // The layout is docked to the top and auto-sized inside an AutoScroll panel. It can
            // grow taller than the window, and the outer panel then supplies the vertical
            // scrollbar.
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16), ColumnCount = 1, RowCount = 6 }; scroll.Controls.Add(layout);
            for (int i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(RescueStyle.Header("MB Data Recovery", "Recover files to a workspace on another drive"), 0, 0);
            controls.Dock = DockStyle.Top; controls.AutoSize = true; controls.WrapContents = true; layout.Controls.Add(controls, 0, 1);
            sources.Width = 490; sources.DropDownStyle = ComboBoxStyle.DropDownList; controls.Controls.Add(sources);
            Button("Refresh drives", controls, async () => await RefreshSources());
            Button("Open image", controls, () => ChooseImage());
            // The control just added is the last one in the panel. Giving it a flow break pushes
            // the workspace box onto a new line.
            Button("Open saved scan", controls, () => OpenScan()); controls.SetFlowBreak(controls.Controls[controls.Controls.Count - 1], true);
            workspace.Width = 610; workspace.ReadOnly = true; RescueText.PlaceholderCompat(workspace, "Choose a workspace on a separate NTFS/exFAT drive"); controls.Controls.Add(workspace);
            Button("Choose workspace", controls, () => ChooseFolder(workspace)); controls.SetFlowBreak(controls.Controls[controls.Controls.Count - 1], true);
            // The order of these items matters. StartScan treats index 1 as Thorough and index 2
            // as Content.
            mode.Items.AddRange(new object[] { "Standard scan", "Thorough scan", "Content scan" }); mode.SelectedIndex = 0;
            mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Width = 200;
            controls.Controls.Add(mode);
            // Scan info must be findable: it explains every mode and the progress figures.
            Button("Scan info", controls, () => ScanInfo());
            profile.Items.AddRange(new object[] { "All files", "Photos", "Videos", "Documents" }); profile.SelectedIndex = 0; profile.DropDownStyle = ComboBoxStyle.DropDownList; profile.Width = 145;
            controls.Controls.Add(profile);
            Button("Start scan", controls, () => StartScan());
            // Passing null starts a new image. Resume passes the chosen image.xml session file
            // instead.
            Button("Create image", controls, async () => await ImageDisk(null));
            Button("Resume image", controls, async () =>
            {
                using (var dialog = new OpenFileDialog { Filter = "Imaging session|image.xml" })
                    if (dialog.ShowDialog() == DialogResult.OK) await ImageDisk(dialog.FileName);
            });
            Button("SMART", controls, async () => await Smart());
            Button("Disk Tools", controls, () => { using (var tools = new RescueDiskTools(false)) tools.ShowDialog(this); });
            // Three rows: the bold status line, the detail line, and a 12-pixel row for the
            // progress bar.
            var statusPanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, RowCount = 3, ColumnCount = 1 }; layout.Controls.Add(statusPanel, 0, 2);
            status.Dock = detail.Dock = DockStyle.Fill; status.AutoSize = detail.AutoSize = true; status.Font = new Font(Font, FontStyle.Bold);
            status.Text = "Choose a drive or image"; detail.Text = "Recovered files go into your workspace on another physical device. X: is temporary RAM.";
            statusPanel.Controls.Add(status, 0, 0); statusPanel.Controls.Add(detail, 0, 1);
            statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); statusPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
            statusPanel.Controls.Add(scanBar, 0, 2);
            grid.Dock = DockStyle.Fill; grid.Height = 240; grid.MinimumSize = new Size(0, 220); grid.AutoGenerateColumns = false; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false; grid.BackgroundColor = Color.White; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Each DataPropertyName must match a RecoveredFile property. Col makes every text
            // column read-only, so the Copy checkbox is the only editable cell.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Copy", DataPropertyName = "Selected", Width = 48 }); Col("Name", "Name", 230); Col("Size", "Size", 85); Col("Type", "Type", 65); Col("Method", "Method", 150); Col("Contents", "ContentStatus", 180); Col("Original folder", "Location", 260);
            layout.Controls.Add(grid, 0, 3);
            // Committing as soon as the checkbox goes dirty writes Selected to the bound file on
            // the click itself, instead of waiting for the cell to lose focus.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Binding errors are shown in the detail line, so the grid's default error dialog does
            // not interrupt the user.
            grid.DataError += (s, e) => { e.ThrowException = false; detail.Text = "A result could not be displayed: " + e.Exception.Message; };
            actions.Dock = DockStyle.Top; actions.AutoSize = true; actions.WrapContents = true; layout.Controls.Add(actions, 0, 4);
            // A reference is kept so UpdateControls can enable this button only when a session
            // exists.
            openRecovered = Button("Open recovered files", actions, () => OpenRecoveredFiles());
            // Every keystroke rebinds the grid through Filter.
            search.Width = 185; actions.Controls.Add(search); search.TextChanged += (s, e) => Filter();
            Button("Select shown", actions, () => SelectShown(true));
            Button("Clear shown", actions, () => SelectShown(false));
            Button("Check selected", actions, async () => await CheckSelected());
            // The destination validator is only supplied when a session exists, and then it checks
            // each picked folder against that session.
            Button("Copy selected to another folder", actions, async () =>
            {
                // There is already a scan folder. This is the optional second copy.
                using (var dialog = new RescueFolderPicker("Copy recovered files", lastFolder, session == null ? (Action<string>)null : path => SelectionExporter.ValidateDestination(session, path)))
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        await SaveSelected(dialog.SelectedPath);
            });
            // Stop is added as a plain control, so the Button helper's exception wrapper does not
            // apply to it.
            stop.Text = "Stop"; stop.AutoSize = true; actions.Controls.Add(stop);
            // Stop both signals the runner and cancels the job token, because either kind of
            // operation may be active. Controls become enabled again only when that operation
            // itself ends and calls UpdateControls.
            stop.Click += (s, e) => { if (runner != null && runner.Running) runner.Stop("Stopped by you"); if (job != null) job.Cancel(); status.Text = "Stopping after the current operation…"; };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true }; layout.Controls.Add(tools, 0, 5);
            // The prompt starts in the system directory and is launched directly rather than
            // through the shell.
            Button("Command prompt", tools, () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe")) { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory }));
            Button("Memory test guide", tools, () => MemoryGuide());
            tools.Controls.Add(new Label { Text = "BitLocker needs your key. Load storage drivers with drvload.", AutoSize = true, Margin = new Padding(8) });
            poll.Tick += (s, e) => Poll();
            // Row indexes 3 and 4 are passed as one group, which keeps the grid and its action bar
            // together.
            SelsaFen.Theme.GroupRows(layout, new int[] { 0 }, new int[] { 1 }, new int[] { 2 }, new int[] { 3, 4 }, new int[] { 5 });
            // Closing is refused while Busy, so a background task cannot outlive the form.
            // Otherwise the timer stops and the runner is disposed.
            FormClosing += (s, e) =>
            {
                if (Busy) { e.Cancel = true; MessageBox.Show(this, "Stop the current operation and wait for it to finish before closing.", "ZALDAVO Rescue"); return; }
                poll.Stop(); if (runner != null) runner.Dispose();
            };
            RescueStyle.Apply(this); RescueStyle.Fit(this);
            // The layout width follows the client width minus a scrollbar width, so only vertical
            // scrolling appears. The source and workspace boxes are clamped between 260 and 610.
            // For example, with a 400-pixel client and a 17-pixel scrollbar, the layout gets 383
            // and both boxes get 339.
            scroll.ClientSizeChanged += (s, e) => { layout.Width = Math.Max(1, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth); sources.Width = Math.Min(490, Math.Max(260, layout.Width - 44)); workspace.Width = Math.Min(610, Math.Max(260, layout.Width - 44)); };
            // The if covers only the Shown subscription. Filter and UpdateControls always run,
            // binding the empty catalog and leaving Open recovered files disabled because session
            // is still null.
            if (!test) Shown += async (s, e) => await RefreshSources(); Filter(); UpdateControls();
        }
        /// <summary>
        /// Busy is true whenever any background work is active, whichever kind it is.
        /// </summary>
        private bool Busy { get { return job != null || refreshing || (runner != null && runner.Running); } }
        /// <summary>
        /// Does nothing until a scan has run or a saved scan is loaded. The IOException is caught
        /// by the Button wrapper and shown in a message box.
        /// </summary>
        private void OpenRecoveredFiles()
        {
            if (session == null) return;
            var workspaceRoot = Path.GetFullPath(session.Folder);
            if (!Directory.Exists(workspaceRoot))
                throw new IOException("The workspace is unavailable. Reconnect its drive and open the saved scan again.");
            // Open the real shell first. Only when no shell is usable do we show a
            // separate read-only browser.
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // When the system shell executable is present, the folder path is opened through shell
            // execution. The built-in browser is used only when it is absent.
            if (File.Exists(explorer)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(workspaceRoot) { UseShellExecute = true }); return; }
            using (var browser = MakeWorkspaceBrowser(workspaceRoot)) browser.ShowDialog(this);
        }
        /// <summary>
        /// Builds the browser without showing it, and the caller owns and disposes it. The smoke
        /// test inspects its ListBox and its path TextBox directly.
        /// </summary>
        private Form MakeWorkspaceBrowser(string root)
        {
            // The window inherits the main form's font so its text matches the rest of the
            // program.
            var f = new SurfaceForm { Text = "Recovered files · workspace", Size = new Size(850, 620), MinimumSize = new Size(600, 400), StartPosition = FormStartPosition.CenterParent, Font = Font, Padding = new Padding(16) };
            var path = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
            var note = new Label { Text = "Files are already stored here. Double-click a folder to browse; select a file to see its full path.", Dock = DockStyle.Top, Height = 44 };
            var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42 };
            // The Fill list is added first so it is docked last and takes the
            // space left by the other docked controls.
            f.Controls.Add(list);
            // The path box, note and button bar are added after the list, so they claim their
            // edges before the list fills the remaining space.
            f.Controls.Add(path); f.Controls.Add(note); f.Controls.Add(buttons);
            // current and items are shared by the closures below. items lines up with the list
            // rows index for index, so a selected row maps back to its full path.
            var current = root; List<string> items = new List<string>();
            Action<string> load = null;
            load = folder =>
            {
                // Folder iteration must not follow a junction or symlink planted in the workspace.
                Safety.RejectReparsePoints(folder);
                // current and the path box change only after the reparse check passes. A rejected
                // folder therefore leaves the previous folder recorded.
                current = folder; path.Text = current;
                // Folders come first, because OrderBy sorts false (directory) before true (file),
                // and then entries sort by name. For example, a folder "zeta" is listed before a
                // file "alpha.txt".
                items = Directory.GetDirectories(folder).Concat(Directory.GetFiles(folder)).OrderBy(x => !Directory.Exists(x)).ThenBy(x => Path.GetFileName(x)).ToList();
                list.Items.Clear(); foreach (var entry in items) list.Items.Add((Directory.Exists(entry) ? "[Folder] " : "") + Path.GetFileName(entry));
            };
            // A case-insensitive comparison with the root stops this button at the workspace root.
            Button("Up one folder", buttons, () => { if (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) load(Path.GetDirectoryName(current)); });
            Button("Close", buttons, () => f.Close());
            list.SelectedIndexChanged += (s, e) => { if (list.SelectedIndex >= 0) path.Text = items[list.SelectedIndex]; };
            // Only folders open on double-click. Errors from load, including a rejected reparse
            // point, go to a message box owned by the browser.
            list.DoubleClick += (s, e) => { if (list.SelectedIndex >= 0) { var p = items[list.SelectedIndex]; if (Directory.Exists(p)) try { load(p); } catch (Exception ex) { MessageBox.Show(f, ex.Message, "Workspace folder"); } } };
            // The first load runs while the window is being built, so an error here reaches the
            // caller of MakeWorkspaceBrowser.
            load(root); SelsaFen.Theme.Apply(f); return f;
        }
        /// <summary>
        /// A modal, read-only help text, disposed when it closes.
        /// </summary>
        private void ScanInfo()
        {
            using (var f = new SurfaceForm { Text = "Scan information · ZALDAVO", Size = new Size(760, 740), MinimumSize = new Size(480, 400), StartPosition = FormStartPosition.CenterParent, Padding = new Padding(20) })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11), Text =
"STANDARD SCAN - default\r\n1. Detects recognised filesystems and searches their file records, including deleted records where supported. Uses surviving names, folders and allocation information when available.\r\n2. Runs a whole-source content/signature search for photos, videos, documents and other selected types.\r\n\r\nTHOROUGH SCAN - most recovery checks\r\nIncludes everything in Standard, plus a whole-source search for lost filesystems; additional content and orphaned-record checks; video-index/fragment reconstruction; old SD-card layout and allocation-table recovery; and archive/document salvage where supported. Usually takes longest. Useful after formatting or when Standard misses files.\r\n\r\nCONTENT SCAN - fewer checks\r\nRuns only the whole-source content/signature search. Skips MBUT's file-record, lost-filesystem and reconstruction searches. Original names and folders are usually unavailable. It often takes less time, but it is not a quick directory scan: it still reads the whole source.\r\n\r\nPROGRESS AND TIME LEFT\r\nThe percentage measures the current pass, using source positions or records examined. It resets when the next pass starts. It is not an overall completion percentage: the amount of later reconstruction work is not known in advance.\r\nTime left is an estimate for the current pass, based on recent measured progress. It appears once enough progress is available and is hidden if updates stop. Reconstruction steps without a measurable total show Working instead of a made-up percentage. Damaged sectors, large files and extra passes can extend the scan.\r\n\r\nAll options scan read-only and store recovered files in your workspace. When scanning ends, use Open recovered files to access them directly. Copy selected to another folder is optional and uses additional space; it leaves the workspace files in place. Finding a file does not guarantee its contents are intact." });
                f.ShowDialog(this);
            }
        }
        /// <summary>
        /// A modal, read-only guide, built the same way as ScanInfo.
        /// </summary>
        private void MemoryGuide()
        {
            using (var f = new SurfaceForm { Text = "Memory testing · Boot instructions", Size = new Size(780, 680), StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11), Text =
"On a USB with the new ZALDAVO startup menu, restart and choose Memory test - MemTest86 Free. This signed UEFI test is separate from the older, unsigned Memtest86+ described below. Read MEMORY-TEST.txt on the USB for its exact options.\r\n\r\nLegacy Memtest86+ instructions:\r\n\r\nMemtest86+ 8.10 tests RAM before Windows starts. It cannot run inside ZALDAVO Rescue.\r\n\r\nON AN ZALDAVO RESCUE USB\r\nFinish recovery work first. Restart into the PC's firmware boot menu. If it offers Boot from file, select this USB and \\EFI\\ZALDAVO\\memtest64.efi. The usual USB boot entry still starts ZALDAVO Rescue; there is no combined boot menu.\r\n\r\nOTHER PCs / LEGACY BIOS\r\nUse the included Memtest86plus-8.10-x64.iso with an ISO-capable boot manager, or write it in raw/DD mode to a DIFFERENT blank USB using a suitable image writer. Writing the ISO replaces that USB's contents, including any ZALDAVO installation. Copying the ISO file to an ordinary USB is not enough.\r\n\r\nSTANDALONE UEFI FILES\r\nSave Memtest boot files creates a folder containing EFI\\BOOT\\BOOTX64.EFI. Copy the contents of that new folder to a separate empty FAT32 USB, then select its UEFI USB entry at startup. Do not copy over an existing recovery USB's EFI folder.\r\n\r\nSECURE BOOT\r\nMemtest86+ is unsigned and requires Secure Boot to be off. ZALDAVO does not change firmware settings. If you choose to change Secure Boot, have your BitLocker/device-encryption recovery key available first; the change may trigger recovery. Restore the original firmware settings before normal Windows use. If settings cannot be changed, this memory tester will not boot. This does not affect the normal signed ZALDAVO recovery boot path.\r\n\r\nTESTING\r\nTests start automatically after boot. Let at least one full pass complete; repeated passes give more coverage but no finite test guarantees fault-free RAM. Errors can involve RAM, CPU/memory controller or unstable settings. F1 opens options; Esc exits and reboots. Photograph results before rebooting: this integration does not save a report automatically.\r\n\r\nx64 PCs only. Memtest86+ is the free GPLv2 project, distinct from PassMark MemTest86. Unmodified upstream binary and licence are included. Matching source is available at https://tools.example/licences/\r\nhttps://memtest.org/\r\nhttps://memtest.org/readme\r\n" });
                f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Adds a read-only text column bound to the named RecoveredFile property.
        /// </summary>
        private void Col(string title, string property, int width) { grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = title, DataPropertyName = property, Width = width, ReadOnly = true }); }
        /// <summary>
        /// Any exception thrown synchronously by an action is shown in a message box owned by the
        /// parent's form. The async operations also catch their own errors and report them through
        /// Error.
        /// </summary>
        private static Button Button(string text, Control parent, Action action)
        {
            var b = new ActionButton { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(3) };
            b.Click += (s, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(parent.FindForm(), ex.Message, "ZALDAVO Rescue"); } };
            parent.Controls.Add(b); return b;
        }
        /// <summary>
        /// The top panel is disabled as a whole. The actions panel stays enabled and its children
        /// are toggled one by one, because disabling the panel would also disable Stop, which must
        /// stay clickable while Busy.
        /// </summary>
        private void UpdateControls() { controls.Enabled = !Busy; actions.Enabled = true; foreach (Control control in actions.Controls) control.Enabled = !Busy; stop.Enabled = Busy; openRecovered.Enabled = session != null && !Busy; // after a finished scan, expose direct access to the recovery destination folder without a restore/save step.
            grid.Enabled = !Busy; }
        /// <summary>
        /// Keeps the exception message in the detail line so the user can read the reason.
        /// </summary>
        private void Error(Exception ex) { status.Text = "Operation did not complete"; detail.Text = ex.Message; }
        /// <summary>
        /// Setting refreshing makes Busy true, which locks the controls while the inventory is read
        /// on a worker thread.
        /// </summary>
        private async Task RefreshSources()
        {
            refreshing = true; UpdateControls();
            try
            {
                sources.DataSource = await Task.Run(() => DiskInventory.Read());
                // No drive is selected after a refresh, so nothing can start without an explicit
                // choice. The smoke test checks this state.
                sources.SelectedIndex = -1;
            }
            catch (Exception ex) { Error(ex); }
            finally { refreshing = false; UpdateControls(); }
        }
        private void ChooseImage()
        {
            // Choosing an image replaces the whole source list with that single image and selects
            // it.
            using (var dialog = new OpenFileDialog { Filter = "Raw disk image|*.img;*.dd;*.raw;*.bin|All files|*.*" })
                if (dialog.ShowDialog() == DialogResult.OK) { sources.DataSource = new[] { RecoverySource.Image(dialog.FileName) }; sources.SelectedIndex = 0; }
        }
        /// <summary>
        /// The validator reads the source selected at the moment of validation, which is null if
        /// none is selected.
        /// </summary>
        private void ChooseFolder(TextBox box)
        {
            // The picker validates every choice against the selected source before accepting it.
            using (var dialog = new RescueFolderPicker("Choose workspace", box.Text, path => Safety.Validate(sources.SelectedItem as RecoverySource, path, app)))
                if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
        }
        /// <summary>
        /// The Busy guard prevents a second scan. The missing-source exception is shown by the
        /// Button wrapper.
        /// </summary>
        private void StartScan()
        {
            if (Busy) return;
            var source = sources.SelectedItem as RecoverySource; if (source == null) throw new IOException("Select the source drive or image.");
            // The previous runner is disposed before a new one replaces it.
            if (runner != null) runner.Dispose(); runner = new RecoveryRunner(app);
            // The mode index becomes two flags: 0 gives (true, false), 1 gives (true, true), 2
            // gives (false, false).
            runner.Start(source, workspace.Text, profile.SelectedItem.ToString(), mode.SelectedIndex != 2 /* Content scan skips filesystem work */, mode.SelectedIndex == 1 /* Thorough scan */);
            // Replacing the catalog empties the grid until results load. The bar stays in marquee
            // until the first measured percentage arrives.
            session = runner.Session; catalog = new Catalog(); Filter(); poll.Start(); status.Text = "Scanning…"; scanBar.Style = ProgressBarStyle.Marquee; UpdateControls();
        }
        /// <summary>
        /// runner.Poll returns false while the scan continues. That branch only updates progress
        /// and returns.
        /// </summary>
        private void Poll()
        {
            if (runner == null) return;
            try
            {
                if (!runner.Poll())
                {
                    var visible = runner.Progress; status.Text = visible.Label + " · " + visible.PercentLabel; detail.Text = visible.Detail;
                    scanBar.Style = visible.Percent.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    // The percentage is scaled to the bar's 0–1000 range. For example, 37.4%
                    // becomes 374, and no percentage gives 0 with a marquee bar.
                    scanBar.Value = (int)((visible.Percent ?? 0) * 10); return;
                }
                // The bar is shown full only when the status is exactly "Completed". Any other
                // ending resets it to 0.
                poll.Stop(); scanBar.Style = ProgressBarStyle.Continuous; scanBar.Value = runner.Session.Status == "Completed" ? 1000 : 0;
                // The catalog is read from the finished session's folder, and the file count goes
                // into the detail line.
                session = runner.Session; LoadCatalog(); status.Text = session.Status; detail.Text = session.Message + " · " + catalog.Count + " files";
            }
            catch (Exception ex) { poll.Stop(); scanBar.Style = ProgressBarStyle.Continuous; Error(ex); }
            finally { UpdateControls(); }
        }
        /// <summary>
        /// Also records the session folder as lastFolder. After a copy, lastFolder moves to the
        /// export folder, which the smoke test relies on.
        /// </summary>
        private void LoadCatalog() { catalog = Catalog.Read(session.Folder, false); Filter(); lastFolder = session.Folder; }
        /// <summary>
        /// A row is shown when the search box is blank or when "name location" contains the text,
        /// ignoring case. The list holds the same RecoveredFile objects as the catalog, so ticks
        /// survive refiltering.
        /// </summary>
        private void Filter() { grid.DataSource = new BindingList<RecoveredFile>(catalog.Files.Where(x => string.IsNullOrWhiteSpace(search.Text) || (x.Name + " " + x.Location).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList()); }
        /// <summary>
        /// Only rows passing the current filter change. Refresh redraws the checkboxes, because the
        /// BindingList does not report changed item properties here.
        /// </summary>
        private void SelectShown(bool selected) { foreach (RecoveredFile file in ((BindingList<RecoveredFile>)grid.DataSource)) file.Selected = selected; grid.Refresh(); }
        /// <summary>
        /// Loading a saved scan sets session and catalog but leaves any runner as it is.
        /// </summary>
        private void OpenScan()
        {
            using (var dialog = new OpenFileDialog { Filter = "Saved ZALDAVO scan|session.xml" })
                if (dialog.ShowDialog() == DialogResult.OK) { session = RecoverySession.Load(dialog.FileName); LoadCatalog(); status.Text = "Saved scan loaded"; detail.Text = catalog.Count + " files already in your workspace · copying elsewhere is optional"; UpdateControls(); }
        }
        /// <summary>
        /// EndEdit commits a pending checkbox edit before the selection is read.
        /// </summary>
        private async Task SaveSelected(string destination)
        {
            if (Busy || session == null) return; grid.EndEdit();
            // The selection is taken from the whole catalog, so ticked rows hidden by the filter
            // are copied too.
            var selected = catalog.Files.Where(x => x.Selected).ToArray();
            if (selected.Length == 0) { detail.Text = "Tick the files you want to copy. The recovered files are already in your workspace."; return; }
            job = new CancellationTokenSource(); UpdateControls();
            // Only the first ten errors are listed in the message box. The detail line carries the
            // full count.
            try { var result = await Task.Run(() => SelectionExporter.Save(session, selected, destination, new Progress<ExportProgress>(p => { }), job.Token)); lastFolder = result.Folder; status.Text = result.Cancelled ? "Copy stopped" : "Selected files copied"; detail.Text = result.Copied + " copied · " + result.Errors.Count + " errors · " + result.Folder; if (result.Errors.Count > 0) MessageBox.Show(this, string.Join("\n", result.Errors.Take(10)), "Copy report"); }
            catch (Exception ex) { Error(ex); }
            finally { job.Dispose(); job = null; UpdateControls(); }
        }
        /// <summary>
        /// Checks run one after another on a worker thread. results lines up with selected by
        /// index, which is how HealthStore.Set pairs each file with its result before saving to the
        /// session folder.
        /// </summary>
        private async Task CheckSelected()
        {
            if (Busy || session == null) return; var selected = catalog.Files.Where(x => x.Selected).ToArray(); if (selected.Length == 0) { detail.Text = "Select files to check."; return; }
            job = new CancellationTokenSource(); UpdateControls();
            try { var results = await Task.Run(() => selected.Select(x => FileHealth.Check(x.Path, job.Token, null)).ToArray()); for (int i = 0; i < results.Length; i++) HealthStore.Set(selected[i], results[i]); HealthStore.Save(session.Folder, catalog.Files); grid.Refresh(); status.Text = "Content checks finished"; detail.Text = "Structure checks are not a guarantee of complete media playback."; }
            catch (Exception ex) { Error(ex); }
            finally { job.Dispose(); job = null; UpdateControls(); }
        }
        /// <summary>
        /// resume is null for a new image, or the image.xml path of a session to continue.
        /// </summary>
        private async Task ImageDisk(string resume)
        {
            if (Busy) return;
            var source = sources.SelectedItem as RecoverySource;
            if (source == null) { detail.Text = "Select the device to image."; return; }
            job = new CancellationTokenSource(); UpdateControls();
            try
            {
                // The Progress object is created on the UI thread, so its callback runs there and
                // can update the labels safely.
                IProgress<ImageProgress> progress = new Progress<ImageProgress>(p => { status.Text = p.Stage; detail.Text = Format.Bytes(p.Done) + " / " + Format.Bytes(p.Total) + " · " + Format.Bytes(p.Unreadable) + " unreadable"; });
                // The worker's callback forwards each update through the captured Progress object
                // to the UI thread.
                var result = await Task.Run(() => DiskImaging.Run(source, workspace.Text, resume, app, job.Token, p => progress.Report(p)));
                lastFolder = result.Folder;
                status.Text = result.Status;
                detail.Text = result.Detail + " · " + result.ImagePath;
            }
            catch (Exception ex) { Error(ex); }
            finally { job.Dispose(); job = null; UpdateControls(); }
        }
        /// <summary>
        /// SMART/health report for the selected physical drive.
        /// </summary>
        private async Task Smart()
        {
            // Images are rejected because SMART needs a physical drive.
            var source = sources.SelectedItem as RecoverySource; if (Busy || source == null || source.IsImage) { detail.Text = "Select a physical drive for SMART."; return; }
            job = new CancellationTokenSource(); UpdateControls();
            // The viewer opens while job is still set, so the controls stay locked until it
            // closes.
            try { var report = await Task.Run(() => SmartHealth.Read(source)); using (var viewer = new NativeSmartView(report)) viewer.ShowDialog(this); }
            catch (Exception ex) { Error(ex); }
            finally { job.Dispose(); job = null; UpdateControls(); }
        }
        /// <summary>
        /// Returns 0 only if every named check passes, and 1 otherwise. It writes one line per
        /// check to the report file and a screenshot next to it.
        /// </summary>
        internal static int Smoke(string image, string destination, string report)
        {
            var checks = new Dictionary<string, bool>(); string before;
            using (var rescue = new RescueForm(true))
            {
                // Reading Handle forces the window handle to exist before controls are queried,
                // without showing the form.
                rescue.CreateControl(); var create = rescue.Handle;
                checks["No scan starts automatically"] = rescue.runner == null && rescue.sources.SelectedIndex == -1;
                checks["Standard scan is default"] = rescue.mode.SelectedIndex == 0;
                checks["Open workspace disabled before a scan"] = !rescue.openRecovered.Enabled;
                // The image is hashed before scanning so the later comparison can prove the scan
                // only read it.
                before = Hash(image); rescue.sources.DataSource = new[] { RecoverySource.Image(image) }; rescue.sources.SelectedIndex = 0; rescue.workspace.Text = destination; rescue.StartScan();
                checks["Scan controls disabled while active"] = !rescue.controls.Enabled && rescue.stop.Enabled;
                // The source image must stay byte-identical through the disk work.
                var until = DateTime.UtcNow.AddSeconds(75);
                // Messages are pumped and Poll is called directly, instead of relying on the
                // timer, to move the scan forward.
                while (rescue.runner.Running && DateTime.UtcNow < until) { Application.DoEvents(); rescue.Poll(); Thread.Sleep(20); }
                if (rescue.runner.Running) { rescue.runner.Stop("Test timeout"); throw new IOException("Rescue smoke scan timed out"); }
                // The final Poll handles completion and loads the catalog that the checks below
                // read.
                rescue.Poll(); checks["Scan completes through rescue UI logic"] = rescue.session.Status == "Completed" && rescue.catalog.Count > 0;
                checks["Source unchanged"] = Hash(image) == before;
                checks["No result selected by default"] = rescue.catalog.Files.All(x => !x.Selected);
                // Both the shell-first and read-only fallback paths use this workspace root.
                using (var browser = rescue.MakeWorkspaceBrowser(rescue.session.Folder))
                    checks["Rescue workspace browser lists existing contents"] = browser.Controls.OfType<ListBox>().Single().Items.Count == Directory.GetFileSystemEntries(rescue.session.Folder).Length && browser.Controls.OfType<TextBox>().Single().Text == rescue.session.Folder;
                // The first recovered file is ticked, and its workspace copy is hashed to compare
                // with the exported copy.
                var selected = rescue.catalog.Files.First(); selected.Selected = true; var expected = Hash(selected.Path);
                var task = rescue.SaveSelected(destination);
                // SaveSelected resumes on the UI thread, so the loop pumps messages until it
                // finishes. GetResult then rethrows any failure.
                while (!task.IsCompleted && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
                task.GetAwaiter().GetResult();
                // Export files other than save-report.txt are counted, and exactly one is
                // required.
                checks["Only selected file is exported"] = rescue.lastFolder != rescue.session.Folder && Directory.GetFiles(rescue.lastFolder, "*", SearchOption.AllDirectories).Count(f => Path.GetFileName(f) != "save-report.txt") == 1;
                checks["Saved file matches scan copy byte for byte"] = Directory.GetFiles(rescue.lastFolder, "*", SearchOption.AllDirectories).Any(f => Hash(f) == expected);
                checks["Recovery controls return to idle"] = rescue.controls.Enabled && !rescue.stop.Enabled;
                rescue.Size = new Size(1150, 800);
                // The form is shown far off-screen so DrawToBitmap can capture its laid-out
                // appearance.
                rescue.ShowInTaskbar = false; rescue.StartPosition = FormStartPosition.Manual; rescue.Location = new Point(-15000, -15000); rescue.Show(); Application.DoEvents(); rescue.PerformLayout();
                using (var shot = new Bitmap(rescue.Width, rescue.Height)) { rescue.DrawToBitmap(shot, new Rectangle(0, 0, rescue.Width, rescue.Height)); shot.Save(report + ".png"); }
                rescue.Hide();
            }
            // Each line reads as the check name, a colon, then True or False.
            File.WriteAllLines(report, checks.Select(x => x.Key + ": " + x.Value));
            return checks.All(x => x.Value) ? 0 : 1;
        }
        /// <summary>
        /// Returns the file's SHA-256 as dash-separated hex pairs from BitConverter.
        /// </summary>
        private static string Hash(string path) { using (var f = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)); }
        /// <summary>
        /// STAThread is required for Windows Forms dialogs.
        /// </summary>
        [STAThread] public static int Main(string[] args)
        {
            // If anything fails in smoke mode, the error text is written next to the report.
            // Otherwise it is shown in a message box. Both return 1.
            try
            {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // Each test mode matches only its exact argument count. Anything else falls
                // through to the normal window.
                if (args.Length == 4 && args[0] == "--smoke") return Smoke(args[1], args[2], args[3]);
                if (args.Length == 2 && args[0] == "--folder-picker-test") return RescueFolderPickerTests.Run(args[1]);
                if (args.Length == 2 && args[0] == "--layout-test") return RescueLayoutTests.Run(args[1]);
                // A single --disk-tools argument opens only the disk tools window.
                Form form = args.Length == 1 && args[0] == "--disk-tools" ? (Form)new RescueDiskTools(false) : new RescueForm();
                Application.Run(form);
                return 0;
            }
            catch (Exception ex) { if (args.Length == 4 && args[0] == "--smoke") File.WriteAllText(args[3] + ".error.txt", ex.ToString()); else MessageBox.Show(ex.ToString(), "ZALDAVO Rescue"); return 1; }
        }
    }
}
