/*
 * One pane of a two-pane style file browser: a drive list, Up and Refresh buttons, an address box
 * and a details list of entries. Every navigation path (drive pick, Up, Refresh, Enter in the
 * address box, double-click or Enter on a folder) ends in Open, which lists the folder on a
 * background task and then fills the list on the UI thread. Each interaction first calls the
 * activate callback so the owner knows which pane is current. Copy and paste are handed to owner
 * callbacks, which read the full paths through Selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using SelsaFen;

namespace DalleZa {
    public sealed class BrowserPane : CardPanel {
        public readonly ListView Files;
        private readonly TextBox address;
        private readonly ComboBox drives;
        private readonly Label caption;
        /// <summary>
        /// Incremented by each Open; a call whose captured token no longer matches was overtaken by
        /// a newer navigation and must not touch the pane.
        /// </summary>
        private int generation;
        /// <summary>
        /// True only while Open syncs the drive box, so the SelectedIndexChanged handler does not
        /// start a second Open.
        /// </summary>
        private bool selectingDrive;
        private readonly Action<BrowserPane> activate;
        private readonly Action<string> status;
        public string Folder { get; private set; }

        public BrowserPane(string title, Action<BrowserPane> select, Action<string> message,
            Action copy, Action paste) {
            activate = select; status = message; Dock = DockStyle.Fill; Padding = new Padding(14);
            BackColor = Theme.Surface;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 37f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 37f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(root);
            caption = new Label { Text = title, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
            root.Controls.Add(caption, 0, 0);
            var nav = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
            root.Controls.Add(nav, 0, 1);
            drives = new SelectBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; nav.Controls.Add(drives, 0, 0);
            var up = new ActionButton { Text = "Up", Dock = DockStyle.Fill }; nav.Controls.Add(up, 1, 0);
            // GetParent returns null at a drive root, so Up at "C:\" does nothing.
            up.Click += async (s, e) => { activate(this); var parent = Folder == null ? null : Directory.GetParent(Folder); if (parent != null) await Open(parent.FullName); };
            var refresh = new ActionButton { Text = "Refresh", Dock = DockStyle.Fill };
            nav.Controls.Add(refresh, 2, 0);
            // RefreshDrives clears the drive selection, which the handler ignores because
            // SelectedItem is null; the following Open selects the matching drive again.
            refresh.Click += async (s, e) => { activate(this); RefreshDrives(); if (Folder != null) await Open(Folder); };
            address = new TextBox { Dock = DockStyle.Fill };
            root.Controls.Add(address, 0, 2);
            address.KeyDown += async (s, e) => {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true; activate(this); await Open(address.Text);
            };
            Files = new FileList { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, BorderStyle = BorderStyle.None };
            Files.Columns.Add("Name", 260);
            Files.Columns.Add("Size", 95);
            Files.Columns.Add("Modified", 145);
            root.Controls.Add(Files, 0, 3);
            Files.ShowItemToolTips = true;
            // Size and Modified keep fixed widths totalling 221, and Name takes the rest, but
            // never less than 79. For example, a client width of 622 gives w = 600, so Name gets
            // 379.
            Files.SizeChanged += (s, e) => {
                int w = Math.Max(300, Files.ClientSize.Width - 22);
                Files.Columns[1].Width = 82;
                Files.Columns[2].Width = 139;
                Files.Columns[0].Width = Math.Max(79, w - 221);
            };
            Files.Enter += (s, e) => activate(this);
            Files.MouseDown += (s, e) => activate(this);
            address.Enter += (s, e) => activate(this);
            drives.Enter += (s, e) => activate(this);
            Files.DoubleClick += async (s, e) => {
                if (Files.SelectedItems.Count != 1) return;
                // Tag holds the full path set by Open.
                var target = (string)Files.SelectedItems[0].Tag;
                if (Directory.Exists(target)) await Open(target);
                else status("Select Copy, then Paste into the destination folder.");
            };
            Files.KeyDown += async (s, e) => {
                if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; copy(); return; }
                if (e.Control && e.KeyCode == Keys.V) { e.SuppressKeyPress = true; paste(); return; }
                // Ctrl+A selects every item in the list.
                if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; foreach (ListViewItem i in Files.Items) i.Selected = true; return; }
                if (e.KeyCode != Keys.Return || Files.SelectedItems.Count != 1) return;
                e.SuppressKeyPress = true; var target = (string)Files.SelectedItems[0].Tag;
                if (Directory.Exists(target)) await Open(target);
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Copy", null, (s, e) => { activate(this); copy(); });
            menu.Items.Add("Paste here", null, (s, e) => { activate(this); paste(); });
            Files.ContextMenuStrip = menu;
            drives.SelectedIndexChanged += async (s, e) => {
                if (selectingDrive || drives.SelectedItem == null) return;
                activate(this);
                await Open(((DriveItem)drives.SelectedItem).Root);
            };
            RefreshDrives();
        }

        /// <summary>
        /// ToString makes the combo box display the root path, such as "D:\".
        /// </summary>
        private sealed class DriveItem { public string Root; public override string ToString() { return Root; } }
        public void RefreshDrives() {
            drives.Items.Clear();
            foreach (var d in DriveInfo.GetDrives()) drives.Items.Add(new DriveItem { Root = d.Name });
        }
        /// <summary>
        /// Returns full paths in selection order, or an empty array when nothing is selected.
        /// </summary>
        public string[] Selection() {
            return Files.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
        }
        public void Highlight(bool selected) { caption.ForeColor = selected ? Theme.Cyan : Theme.Muted; }
        public async Task Open(string path) {
            // The list stays disabled until this call finishes. The finally block re-enables it
            // only if no newer call has started, so the newest call keeps control.
            int token = ++generation; Files.Enabled = false;
            status("Opening " + path + "…");
            try {
                // Relative text from the address box is resolved against the process working
                // directory. Invalid paths throw here and are reported by the catch below.
                string normal = Path.GetFullPath(path);
                var result = await Task.Run(() => {
                    // Any exception from this check or from enumerating the folder aborts the
                    // whole listing and ends in the catch below.
                    FileCopy.NoLinks(normal);
                    var list = new List<ListViewItem>(); int inaccessible = 0;
                    foreach (var entry in Directory.EnumerateFileSystemEntries(normal)) {
                        // A failure on one entry only counts it as inaccessible, so the rest of
                        // the folder still lists.
                        try {
                            var attributes = File.GetAttributes(entry);
                            bool folder = (attributes & FileAttributes.Directory) != 0;
                            // Reparse points are still listed, but their size column reads "Link
                            // (skipped)".
                            bool link = (attributes & FileAttributes.ReparsePoint) != 0;
                            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(entry) : new FileInfo(entry);
                            string size = folder ? "Folder" : FormatSize(((FileInfo)info).Length);
                            var item = new ListViewItem(Path.GetFileName(entry)) { Tag = entry, ToolTipText = entry };
                            item.SubItems.Add(link ? "Link (skipped)" : size); item.SubItems.Add(info.LastWriteTime.ToString("g"));
                            if (folder) item.ForeColor = Theme.Cyan;
                            list.Add(item);
                        } catch (IOException) { inaccessible++; } catch (UnauthorizedAccessException) { inaccessible++; }
                    }
                    // Items are sorted by the size column text: "Folder" rows come first, then all
                    // others, each group ordered by name ignoring case. A linked folder shows
                    // "Link (skipped)" in that column, so it sorts among the files.
                    return Tuple.Create(list.OrderBy(i => i.SubItems[1].Text == "Folder" ? 0 : 1).ThenBy(i => i.Text, StringComparer.CurrentCultureIgnoreCase).ToArray(), inaccessible);
                });
                // Drops the result if the pane was closed or a newer Open has started meanwhile.
                if (IsDisposed || token != generation) return;
                Folder = normal; address.Text = normal;
                selectingDrive = true;
                // Drive roots are matched case-insensitively against the path root, so "c:\x"
                // selects "C:\".
                try { foreach (DriveItem drive in drives.Items) if (string.Equals(drive.Root, Path.GetPathRoot(normal), StringComparison.OrdinalIgnoreCase)) { drives.SelectedItem = drive; break; } }
                finally { selectingDrive = false; }
                // BeginUpdate/EndUpdate stop the list from redrawing after each added item.
                Files.BeginUpdate();
                try { Files.Items.Clear(); Files.Items.AddRange(result.Item1); }
                finally { Files.EndUpdate(); }
                // The status reads, for example, "12 items · 2 inaccessible items · C:\Data"; the
                // middle part is left out when the inaccessible count is 0.
                status(result.Item1.Length + " items" + (result.Item2 > 0 ? " · " + result.Item2 + " inaccessible items" : "") + " · " + normal);
            }
            catch (Exception ex) { if (!IsDisposed && token == generation) { address.Text = Folder ?? ""; status("Cannot open folder: " + ex.Message); } }
            finally { if (!IsDisposed && token == generation) Files.Enabled = true; }
        }
        /// <summary>
        /// Uses 1024-based steps with one decimal place. For example, 1536 bytes becomes "1.5 KB"
        /// and 500 becomes "500 B".
        /// </summary>
        public static string FormatSize(long bytes) {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1073741824) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1073741824.0).ToString("0.0") + " GB";
        }
    }
}
