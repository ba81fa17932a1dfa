/*
 * A WinForms panel that shows one folder's contents in a details list, with a drive picker, Up and
 * Refresh buttons and an editable address box, all of which lead to Open. Open lists the folder on
 * a worker thread, then back on the UI thread replaces the list, syncs the address box and drive
 * picker, and reports counts through the status callback. Interactions call the activate callback
 * so the owner learns which pane is current; copy and paste are delegated to owner-supplied
 * actions, and Selection returns the full paths kept in item tags.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalleZa
{
    public sealed class BrowserPane : Panel
    {
        public readonly ListView Files;
        private readonly TextBox address;
        private readonly ComboBox drives;
        private readonly Label caption;
        /// <summary>
        /// Bumped by each Open call; a listing is applied only if this still equals the value
        /// captured at its start. Opening A (1) then B (2) means A's late result sees 1 != 2 and is
        /// dropped.
        /// </summary>
        private int generation;
        /// <summary>
        /// True while Open sets the drive picker itself, so SelectedIndexChanged does not start a
        /// second Open.
        /// </summary>
        private bool selectingDrive;
        private readonly Action<BrowserPane> activate;
        private readonly Action<string> status;
        /// <summary>
        /// ToString returns Root so the combo box shows the drive's root path.
        /// </summary>
        private sealed class DriveItem { public string Root; public override string ToString() { return Root; } }

        public BrowserPane(string title, Action<BrowserPane> select, Action<string> message, Action copy, Action paste)
        {
            activate = select; status = message; Dock=DockStyle.Fill; Padding=new Padding(8); BackColor=Color.White;
            // Rows: 28px caption, 37px drive bar, 37px address box, and the list takes the
            // remaining height.
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1}; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,37)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,37)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); Controls.Add(layout);
            caption=new Label{Text=title,Dock=DockStyle.Fill,Font=new Font("Segoe UI",11,FontStyle.Bold)}; layout.Controls.Add(caption,0,0);
            var bar=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3}; bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,52)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,76)); layout.Controls.Add(bar,0,1);
            drives=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList}; bar.Controls.Add(drives,0,0);
            // Does nothing before the first successful Open, or at a drive root, where GetParent
            // returns null.
            var up=new Button{Text="Up",Dock=DockStyle.Fill}; bar.Controls.Add(up,1,0); up.Click += async (s,e)=>{ activate(this); if (Folder != null) { DirectoryInfo parent=Directory.GetParent(Folder); if (parent != null) await Open(parent.FullName); } };
            var refreshButton=new Button{Text="Refresh",Dock=DockStyle.Fill}; bar.Controls.Add(refreshButton,2,0); refreshButton.Click += async (s,e)=>{ activate(this); RefreshDrives(); if (Folder != null) await Open(Folder); };
            address=new TextBox{Dock=DockStyle.Fill}; layout.Controls.Add(address,0,2);
            address.KeyDown += async (s,e)=>{ if (e.KeyCode != Keys.Return) return; e.SuppressKeyPress=true; activate(this); await Open(address.Text); };
            Files=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=true,HideSelection=false,BorderStyle=BorderStyle.None}; Files.Columns.Add("Name",260); Files.Columns.Add("Size",95); Files.Columns.Add("Modified",145); layout.Controls.Add(Files,0,3);
            Files.Enter += (s,e)=>activate(this); Files.MouseDown += (s,e)=>activate(this); address.Enter += (s,e)=>activate(this); drives.Enter += (s,e)=>activate(this);
            // Tag holds the item's full path; folders open, files only show a hint.
            Files.DoubleClick += async (s,e)=>{ if (Files.SelectedItems.Count != 1) return; string path=(string)Files.SelectedItems[0].Tag; if (Directory.Exists(path)) await Open(path); else status("Select Copy, then Paste into the destination folder."); };
            Files.KeyDown += async (s,e)=>{
                if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; copy(); return; }
                if (e.Control && e.KeyCode == Keys.V) { e.SuppressKeyPress = true; paste(); return; }
                if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; foreach (ListViewItem i in Files.Items) i.Selected=true; return; }
                // Enter opens a single selected folder and does nothing for a file.
                if (e.KeyCode != Keys.Return || Files.SelectedItems.Count != 1) return; e.SuppressKeyPress=true; string path=(string)Files.SelectedItems[0].Tag; if (Directory.Exists(path)) await Open(path); };
            var menu=new ContextMenuStrip(); menu.Items.Add("Copy", null, (s,e)=>{activate(this);copy();}); menu.Items.Add("Paste here", null, (s,e)=>{activate(this);paste();}); Files.ContextMenuStrip=menu;
            drives.SelectedIndexChanged += async (s,e)=>{ if (!selectingDrive && drives.SelectedItem != null) { activate(this); await Open(((DriveItem)drives.SelectedItem).Root); } };
            RefreshDrives();
        }
        /// <summary>
        /// Clearing the items also clears the current drive selection; Refresh then reopens Folder,
        /// which selects the matching drive again.
        /// </summary>
        public void RefreshDrives() { drives.Items.Clear(); foreach (DriveInfo d in DriveInfo.GetDrives()) drives.Items.Add(new DriveItem{Root=d.Name}); }
        public string Folder { get; private set; }
        public string[] Selection() { return Files.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray(); }
        public void Highlight(bool selected) { caption.ForeColor = selected ? Color.FromArgb(0,105,150) : Color.DimGray; }
        public async Task Open(string path)
        {
            // The local copy shadows the field and identifies this call. The list is disabled
            // until the current call ends, whether it succeeds or fails.
            int generation=++this.generation; Files.Enabled=false; status("Opening " + path + "…");
            // If this call is still current when anything throws, the address box reverts to the
            // last opened folder, or empty if none, and the error text goes to status.
            try
            {
                string normal=Path.GetFullPath(path);
                // A failure on a single entry is counted as skipped and the entry left out; a
                // failure of the whole enumeration reaches the outer catch.
                var work=await Task.Run(delegate{ FileCopy.NoLinks(normal); var found=new System.Collections.Generic.List<ListViewItem>(); int skipped=0; foreach (string item in Directory.EnumerateFileSystemEntries(normal))
                    { try { FileAttributes a=File.GetAttributes(item); bool isDir=(a&FileAttributes.Directory)!=0; bool isLink=(a&FileAttributes.ReparsePoint)!=0; FileSystemInfo info=isDir?(FileSystemInfo)new DirectoryInfo(item):new FileInfo(item); string kind=isDir?"Folder":FormatSize(((FileInfo)info).Length); var row=new ListViewItem(Path.GetFileName(item)) { Tag=item }; row.SubItems.Add(isLink?"Link (skipped)":kind); row.SubItems.Add(info.LastWriteTime.ToString("g")); if (isDir) row.ForeColor=Color.FromArgb(0,105,150); found.Add(row);} catch(IOException){skipped++;} catch(UnauthorizedAccessException){skipped++;} }
                    // Folders come first, chosen by the Size column text being "Folder", then
                    // names in case-insensitive current-culture order. A linked folder shows "Link
                    // (skipped)", so it sorts among the files.
                    return Tuple.Create(found.OrderBy(i=>i.SubItems[1].Text=="Folder"?0:1).ThenBy(i=>i.Text,StringComparer.CurrentCultureIgnoreCase).ToArray(),skipped); });
                // Discards results when the pane was disposed or a newer Open has started.
                if (IsDisposed || generation != this.generation) return;
                // Matches the path root case-insensitively, so "C:\Users" selects the "C:\" item.
                Folder=normal; address.Text=normal; selectingDrive=true; try { foreach (DriveItem d in drives.Items) if (string.Equals(d.Root, Path.GetPathRoot(normal), StringComparison.OrdinalIgnoreCase)) { drives.SelectedItem=d; break; } } finally { selectingDrive=false; }
                Files.BeginUpdate(); try { Files.Items.Clear(); Files.Items.AddRange(work.Item1); } finally { Files.EndUpdate(); }
                // For example, "12 items · 2 inaccessible items · C:\Data"; the middle part
                // appears only when entries were skipped.
                status(work.Item1.Length + " items" + (work.Item2 > 0 ? " · " + work.Item2 + " inaccessible items" : "") + " · " + normal);
            }
            catch (Exception ex) { if (!IsDisposed && generation == this.generation) { address.Text=Folder ?? ""; status("Cannot open folder: " + ex.Message); } }
            finally { if (!IsDisposed && generation == this.generation) Files.Enabled=true; }
        }
        /// <summary>
        /// Uses 1024-based steps with one decimal, so 1536 gives "1.5 KB", 1048576 gives "1.0 MB",
        /// and 1023 gives "1023 B".
        /// </summary>
        public static string FormatSize(long bytes) { if (bytes < 1024L) return bytes + " B"; if (bytes < 1048576L) return (bytes/1024.0).ToString("0.0") + " KB"; if (bytes < 1073741824L) return (bytes/1048576.0).ToString("0.0") + " MB"; return (bytes/1073741824.0).ToString("0.0") + " GB"; }
    }
}
