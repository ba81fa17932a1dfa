/*
 * Shows a modal folder browser where the user picks a drive or mount point, walks into subfolders,
 * can create a new folder, and gets a validated path in SelectedPath when the dialog closes with
 * OK. Disk work runs on worker tasks in RefreshDrives, Navigate and CreateFolder, which share the
 * busy flag: SetBusy disables the inputs, and each of the three returns at once while another is
 * running. Navigate stamps each run with generation and drops late results, while refreshing stops
 * a drive selection made by code from starting a new navigation. The static ExistingFolder and
 * NewFolder hold the path rules and report failures as IOException messages that are shown to the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelsaFen;
using Management = System.Management;

namespace AlleZa {
  internal sealed class RescueFolderPicker : SelsaFen.SurfaceForm {
    internal string SelectedPath { get; private set; }
    private readonly ComboBox drives;
    private readonly TextBox address, folderName;
    private readonly ListBox folders;
    private readonly Label message;
    private readonly Button choose, create;
    private readonly Action<string> beforeCreate;
    /// <summary>
    /// The last folder Navigate opened successfully; null before the first success and after a
    /// failed navigation, and Up, list navigation and Create folder all require it.
    /// </summary>
    private string current;
    /// <summary>
    /// refreshing is set while code changes the drive list or its selection, so the
    /// SelectedIndexChanged handler does not navigate.
    /// </summary>
    private bool refreshing, busy;
    /// <summary>
    /// Raised by every Navigate call and by FormClosed; a navigation applies its result only if the
    /// number is unchanged when its worker finishes.
    /// </summary>
    private int generation;
    internal RescueFolderPicker(string title, string initial, Action<string> validateCreation) {
      drives = new RescueComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
      address = new TextBox { Dock = DockStyle.Fill }; folderName = new TextBox { Dock = DockStyle.Fill };
      folders = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
      message = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
      choose = new ActionButton { Text = "Use this folder", AutoSize = true };
      create = new ActionButton { Text = "Create folder", AutoSize = true };
      beforeCreate = validateCreation;
      Text = title; Size = new Size(760, 560); MinimumSize = new Size(560, 440);
      Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7 };
      Controls.Add(layout);
      foreach (int height in new[] { 74, 42, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
      // Seven rows: header, drive row, path row, the folder list taking all spare height,
      // new-folder row, message line and action buttons.
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); foreach (int height in new[] { 44, 48, 44 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
      layout.Controls.Add(SelsaFen.Theme.Header(title), 0, 0);
      var driveRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
      driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55)); driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
      layout.Controls.Add(driveRow, 0, 1);
      driveRow.Controls.Add(new Label { Text = "Drive", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
      driveRow.Controls.Add(drives, 1, 0); var refreshDrives = AddButton(driveRow, "Refresh", 2);
      refreshDrives.Click += async delegate { await RefreshDrives(); };
      var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
      pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75)); pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75));
      layout.Controls.Add(pathRow, 0, 2); pathRow.Controls.Add(address, 0, 0);
      AddButton(pathRow, "Go", 1).Click += async delegate { if (!busy) await Navigate(address.Text); };
      // Directory.GetParent returns null at a root such as C:\ or /, so Up does nothing there.
      AddButton(pathRow, "Up", 2).Click += async delegate { if (!busy && current != null) { var dir = Directory.GetParent(current); if (dir != null) await Navigate(dir.FullName); } };
      layout.Controls.Add(folders, 0, 3);
      folders.DoubleClick += async delegate { if (!busy && current != null && folders.SelectedItem != null) await Navigate(Path.Combine(current, folders.SelectedItem.ToString())); };
      folders.KeyDown += async delegate(object s, KeyEventArgs e) {
        // SuppressKeyPress keeps the handled Enter keystroke from going on to the control.
        if (e.KeyCode != Keys.Return) return; e.SuppressKeyPress = true;
        if (!busy && current != null && folders.SelectedItem != null) await Navigate(Path.Combine(current, folders.SelectedItem.ToString()));
      };
      address.KeyDown += async delegate(object s, KeyEventArgs e) {
        if (e.KeyCode != Keys.Return) return; e.SuppressKeyPress = true;
        // No busy check is needed here, because Navigate itself returns false while busy.
        await Navigate(address.Text);
      };
      var createRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
      createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125)); createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
      layout.Controls.Add(createRow, 0, 4);
      createRow.Controls.Add(new Label { Text = "New folder name", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
      createRow.Controls.Add(folderName, 1, 0); create.Dock = DockStyle.Fill; createRow.Controls.Add(create, 2, 0);
      create.Click += async delegate { await CreateFolder(); };
      layout.Controls.Add(message, 0, 5);
      // RightToLeft flow puts the first-added button, Use this folder, at the right edge, with
      // Cancel to its left.
      var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
      layout.Controls.Add(actions, 0, 6);
      var cancel = new ActionButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
      actions.Controls.Add(choose); actions.Controls.Add(cancel); CancelButton = cancel;
      // The typed path is opened again before accepting, so any edit to the address box since the
      // last navigation is validated; SelectedPath is set only when that navigation succeeds.
      choose.Click += async delegate { if (!busy && await Navigate(address.Text)) { SelectedPath = current; DialogResult = DialogResult.OK; Close(); } };
      drives.SelectedIndexChanged += async delegate { if (!refreshing && !busy && drives.SelectedItem != null) await Navigate(drives.SelectedItem.ToString()); };
      // Drives are listed before the initial folder is opened; a blank or relative initial path
      // leaves the dialog at the drive prompt, and the IsDisposed check covers a close during the
      // refresh.
      Shown += async delegate {
        await RefreshDrives();
        if (IsDisposed) return;
        if (!string.IsNullOrWhiteSpace(initial) && Path.IsPathRooted(initial)) await Navigate(initial);
      };
      // Closing bumps generation, so a navigation still running finds a different token and
      // neither fills the list nor re-enables controls.
      FormClosed += delegate { ++generation; };
      message.Text = "Choose a drive above, or type a folder path and press Go.";
      RescueStyle.Apply(this);
      foreach (TableLayoutPanel row in new[] { driveRow, pathRow, createRow }) {
        row.Margin = Padding.Empty;
        // Buttons inside the rows lose AutoSize after styling, so Dock fill sizes them to the
        // fixed column widths.
        foreach (Control child in row.Controls) if (child is Button b) b.AutoSize = false;
      }
      actions.Margin = Padding.Empty; choose.AutoSize = cancel.AutoSize = false;
      choose.Size = new Size(150, 36); cancel.Size = new Size(95, 36); RescueStyle.Fit(this); SetBusy(false);
    }
    private static Button AddButton(TableLayoutPanel row, string text, int column) { var b = new ActionButton { Text = text, Dock = DockStyle.Fill }; row.Controls.Add(b, column, 0); return b; }
    /// <summary>
    /// Create folder also needs an open folder and a creation check from the constructor; without
    /// beforeCreate it stays disabled.
    /// </summary>
    private void SetBusy(bool value) { busy = value; choose.Enabled = !value; create.Enabled = !value && current != null && beforeCreate != null; drives.Enabled = !value; folders.Enabled = !value; folderName.Enabled = !value; address.Enabled = !value; }
    private async Task RefreshDrives() {
      if (busy) return;
      SetBusy(true);
      try {
        // Off Windows there are no drive letters: the mounted storage volumes (a device or RAM
        // behind them) stand for the drives.
        string[] found = await Task.Run<string[]>(() => Environment.OSVersion.Platform != PlatformID.Unix ? Directory.GetLogicalDrives()
          : File.ReadAllLines("/proc/self/mountinfo").Select(line => line.Split(' ')).Where(f => f[Array.IndexOf(f, "-") + 2].StartsWith("/") || f[Array.IndexOf(f, "-") + 1] == "tmpfs").Select(f => f[4]).Distinct().OrderBy(p => p).ToArray());
        if (IsDisposed) return;
        // The selection is cleared under refreshing so the rebuilt list does not trigger a
        // navigation; the finally resets the flag.
        refreshing = true; drives.Items.Clear(); drives.Items.AddRange(found); drives.SelectedIndex = -1;
      } catch (Exception ex) { if (!IsDisposed) message.Text = "Could not list drives: " + ex.Message; }
      finally { refreshing = false; if (!IsDisposed) SetBusy(false); }
    }
    /// <summary>
    /// Checks in order: blank or relative input is refused, Safety.RequireLocalPath and
    /// Safety.RejectReparsePoints run around GetFullPath, and the folder must exist. Each failure
    /// is an IOException whose message the caller shows. Example: D:\Recovery\..\Data comes back as
    /// D:\Data if it passes.
    /// </summary>
    internal static string ExistingFolder(string value) {
      if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new IOException("Enter a full folder path, for example D:\\Recovery.");
      Safety.RequireLocalPath(value); value = Path.GetFullPath(value); Safety.RejectReparsePoints(value);
      if (!Directory.Exists(value)) throw new IOException("That folder is unavailable. Check the drive connection and folder path.");
      return value;
    }
    internal async Task<bool> Navigate(string value) {
      if (busy) return false;
      SetBusy(true);
      int token = ++generation; message.Text = "Opening folder…";
      try {
        var result = await Task.Run<Tuple<string, string[]>>(delegate {
          string full = ExistingFolder(value);
          // Enumeration stops at 10,001 names, one more than the list shows, so more than 10,000
          // can be detected; the case-insensitive sort covers only those enumerated names.
          string[] names = Directory.EnumerateDirectories(full).Take(10001).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
          return Tuple.Create(full, names);
        });
        // The result is dropped if the form was disposed or generation moved on, as happens when
        // the dialog closes during the worker.
        if (IsDisposed || token != generation) return false;
        current = result.Item1; address.Text = current;
        refreshing = true;
        // The drive box is pointed at the folder's root (on Unix the value from Safety.VolumeRoot)
        // under refreshing, so the change starts no second navigation.
        try { drives.SelectedItem = Environment.OSVersion.Platform == PlatformID.Unix ? Safety.VolumeRoot(current) : Path.GetPathRoot(current); } finally { refreshing = false; }
        folders.BeginUpdate();
        // BeginUpdate and EndUpdate wrap the refill so up to 10,000 items are added without a
        // repaint per item.
        try { folders.Items.Clear(); folders.Items.AddRange(result.Item2.Take(10000).ToArray()); }
        finally { folders.EndUpdate(); }
        message.Text = result.Item2.Length > 10000 ? "Showing the first 10,000 folders. Enter a full path to open another folder." : "Double-click a folder to open it, or choose Use this folder.";
        return true;
      } catch (Exception ex) {
        // Clearing current makes the next SetBusy disable Create folder; the exception text
        // becomes the status line.
        if (!IsDisposed) { current = null; folders.Items.Clear(); message.Text = "Cannot open folder: " + ex.Message; }
        return false;
      } finally { if (!IsDisposed && token == generation) SetBusy(false); }
    }
    internal static string NewFolder(string parent, string name, Action<string> validate) {
      // Called on a worker from CreateFolder, so validate runs off the UI thread, and only after
      // the parent passes ExistingFolder and the name passes the checks below.
      parent = ExistingFolder(parent); name = (name ?? "").Trim();
      // The name is trimmed first. Invalid file-name characters include path separators, and a
      // backslash is refused on every system, so only a single folder name passes. A trailing dot
      // is rejected because Windows drops it from names.
      if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("\\") || name.EndsWith("."))
        throw new IOException("Enter a single valid folder name.");
      // A null validator is refused here as well as disabled in SetBusy, since this internal
      // static method can be called directly.
      if (validate == null) throw new IOException("Choose a source before creating a workspace folder.");
      validate(parent); string full = Path.Combine(parent, name);
      // An existing file also blocks creation, and the check stops CreateDirectory from silently
      // reusing a folder that already exists.
      if (File.Exists(full) || Directory.Exists(full)) throw new IOException("A file or folder with that name already exists.");
      Directory.CreateDirectory(full); return full;
    }
    private async Task CreateFolder() {
      if (busy || current == null) return;
      SetBusy(true);
      // Folder and name are read on the UI thread before Task.Run, so the worker never touches the
      // controls.
      string parent = current, name = folderName.Text, createdFolder = null;
      try { createdFolder = await Task.Run<string>(() => NewFolder(parent, name, beforeCreate)); }
      catch (Exception ex) { if (!IsDisposed) message.Text = "Could not create folder: " + ex.Message; }
      finally { if (!IsDisposed) SetBusy(false); }
      // Navigation into the new folder comes after the finally has cleared busy, because Navigate
      // returns at once while busy is set.
      if (createdFolder != null && !IsDisposed) { folderName.Clear(); await Navigate(createdFolder); }
    }
  }
}
