/*
 * A window for reading drives formatted by another operating system on Windows. The user picks a
 * disk image file or a physical disk, chooses one of the volumes found on it, unlocks it with a
 * password or recovery key if needed, browses its folders and copies chosen entries into a Windows
 * folder. All reading is done by a separate reader process. Request builds a dictionary from the
 * current source, volume and credentials. Run sends that dictionary as one JSON line to the
 * child's input and reads JSON lines back, then hands the reply to a callback from Discover,
 * Browse or Copy. The busy flag is set in Run and cleared in its finally block, and it gates every
 * operation. Ready rebuilds the enabled state of the controls from busy, hasListing,
 * operationError and the selection, so it must run after any of them change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SelsaFen;

public class AppleReader : SurfaceForm
{
    /// <summary>
    /// Optional gate that Run asks just before it starts. If it is set and returns false, the
    /// operation is dropped without touching busy or the status line.
    /// </summary>
    public Func<bool> OperationAllowed;

    /// <summary>
    /// Used only by the Shown handler, which passes a string to the handle of a text box.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string text);
    TextBox source = new TextBox();
    TextBox password = new TextBox();
    TextBox path = new TextBox();
    ComboBox volumes = new SelectBox();
    CheckBox recovery = new ChoiceBox();
    ListView files = new DarkFileList();
    Label status = new Label();
    Button image = new DarkButton(), disk = new DarkButton(), open = new DarkButton();
    Button up = new DarkButton(), copy = new DarkButton(), cancel = new DarkButton();
    readonly LinkLabel credentials;
    readonly Label browserTitle, selection;
    readonly ReaderEmptyPanel empty;
    readonly ActivityBar activity;
    /// <summary>
    /// hasListing becomes true once a "list" reply has filled the file list, and false again when
    /// the source or volume changes; it enables Up and chooses the empty-panel wording.
    /// operationError marks a failed last Run, and Ready uses it for the empty-panel title and the
    /// status colour.
    /// </summary>
    bool hasListing, operationError;
    /// <summary>
    /// The reader child of the running operation, or null. Cancel kills it, which ends its output,
    /// so Run gets no final reply and reports the stop.
    /// </summary>
    Process worker;
    bool busy;
    /// <summary>
    /// Folder that the file list shows, written in slash form from "/". Browse changes it only
    /// after a listing succeeds, so a failed listing leaves it on the previous folder.
    /// </summary>
    string current = "/";
    /// <summary>
    /// The same serializer writes each request and reads each reply line; the 16 MiB limit lets
    /// large listings deserialize.
    /// </summary>
    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

    public bool OperationRunning { get { return busy; } }

    public AppleReader()
    {
        Text = "MB Apple Drive Reader — 0.1.5";
        ClientSize = new Size(1140, 850);
        MinimumSize = new Size(820, 640);
        Font = new Font("Segoe UI", 10F);
        BackColor = ReaderTheme.Canvas; ForeColor = ReaderTheme.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) Icon = new Icon(stream);

        // Four rows: the header, the source card, the browser card taking the remaining height,
        // and the status card. These heights are the non-compact values that arrange swaps later.
        TableLayoutPanel layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4, Margin = Padding.Empty
        };
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 64 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 210 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 70 });
        Controls.Add(layout);
        layout.Controls.Add(Theme.Header("Apple Drive Reader"), 0, 0);

        var sourceCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 14), Margin = new Padding(0, 0, 0, 12) };
        layout.Controls.Add(sourceCard, 0, 1);
        var setup = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        setup.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 60 });
        setup.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 50 });
        setup.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 50 });
        sourceCard.Controls.Add(setup);

        var intro = new Panel { Dock = DockStyle.Fill };
        intro.Controls.Add(new Label { Text = "Read Mac drives on Windows", Font = new Font("Segoe UI Semibold", 14F), AutoSize = true, Location = new Point(0, 0) });
        intro.Controls.Add(new Label { Text = "APFS · HFS / HFS+ · Source access is read-only", AutoSize = true, Location = new Point(0, 27), ForeColor = ReaderTheme.Muted });
        setup.Controls.Add(intro, 0, 0);

        var b = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
        b.RowCount = 1;
        b.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        b.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
        b.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 126 });
        b.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 126 });
        // Read-only for the user; only Discover writes it, with the path chosen in the image or
        // disk dialog.
        source.ReadOnly = true; b.Controls.Add(Field("SOURCE", source), 0, 0);
        Button(image, "Open image…", PickImage); Button(disk, "Open disk…", PickDisk);
        b.Controls.Add(ActionCell(image), 1, 0); b.Controls.Add(ActionCell(disk), 2, 0);
        setup.Controls.Add(b, 0, 1);

        var c = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
        c.RowCount = 1; c.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        c.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
        c.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 190 });
        c.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 126 });
        volumes.DropDownStyle = ComboBoxStyle.DropDownList; c.Controls.Add(Field("VOLUME", volumes), 0, 0);
        credentials = new LinkLabel();
        credentials.DisabledLinkColor = ReaderTheme.Muted;
        credentials.Text = "Password / recovery key…"; credentials.LinkColor = credentials.ActiveLinkColor = ReaderTheme.Accent;
        credentials.VisitedLinkColor = ReaderTheme.Accent; credentials.LinkBehavior = LinkBehavior.HoverUnderline;
        credentials.TextAlign = ContentAlignment.MiddleCenter; credentials.Dock = DockStyle.Fill; credentials.Margin = new Padding(2, 18, 2, 0);
        // The link always prompts for credentials, even for a volume that is not reported as
        // locked. The Unlock / open button prompts only when the volume's "locked" entry is true.
        credentials.LinkClicked += (s, e) => OpenVolume(true); c.Controls.Add(credentials, 1, 0);
        // password and recovery are never added to the form. They carry the credentials from the
        // unlock dialog to Request.
        password.UseSystemPasswordChar = true; recovery.Text = "Use a recovery key";
        Button(open, "Unlock / open", () => OpenVolume(false)); c.Controls.Add(ActionCell(open), 2, 0);
        setup.Controls.Add(c, 0, 2);

        var browserCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 12) };
        layout.Controls.Add(browserCard, 0, 2);
        var d = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        d.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 28 });
        d.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 42 });
        d.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        d.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 46 });
        browserCard.Controls.Add(d);
        browserTitle = new Label { Text = "Files & folders", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 13F), UseMnemonic = false };
        d.Controls.Add(browserTitle, 0, 0);
        var f = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        f.RowCount = 1; f.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        f.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 76 });
        f.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
        // Up drops the last path segment and lists the parent through Browse. "/a/b" goes to "/a".
        // For "/a" the last slash is at 0, so Math.Max keeps one character and gives "/". At "/"
        // the path stays "/".
        Button(up, "Up", () => Browse(current == "/" ? "/" : current.Substring(0, Math.Max(1, current.LastIndexOf('/')))));
        path.ReadOnly = true; path.Dock = DockStyle.Fill; path.Margin = new Padding(6, 7, 0, 3);
        f.Controls.Add(up, 0, 0); f.Controls.Add(path, 1, 0); d.Controls.Add(f, 0, 1);
        Panel fileArea = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
        files.Dock = DockStyle.Fill; files.View = View.Details; files.FullRowSelect = true; files.HideSelection = false;
        files.Columns.Add("Name", 420); files.Columns.Add("Type", 100);
        files.Columns.Add("Size", 130); files.Columns.Add("Modified", 210);
        files.ShowItemToolTips = true;
        // The three fixed columns total 88 + 92 + 155 = 335, and Name takes the rest of the width
        // less 22, with at least 95. For a client width of 800, width is 778 and Name gets 443.
        files.SizeChanged += delegate {
            int width = Math.Max(430, files.ClientSize.Width - 22);
            files.Columns[1].Width = 88; files.Columns[2].Width = 92; files.Columns[3].Width = 155;
            files.Columns[0].Width = Math.Max(95, width - 335);
        };
        // Only a single selected row whose Type column reads exactly "Folder" is opened. That text
        // comes from the reader's "kind" field, so the reader must use this word for directories.
        files.DoubleClick += delegate {
            if (!busy && files.SelectedItems.Count == 1 && files.SelectedItems[0].SubItems[1].Text == "Folder")
                Browse(Join(current, files.SelectedItems[0].Text));
        };
        // The empty panel sits over the list in the same area, and Ready decides which of the two
        // is visible.
        fileArea.Controls.Add(files); empty = new ReaderEmptyPanel { Dock = DockStyle.Fill };
        fileArea.Controls.Add(empty); empty.BringToFront(); d.Controls.Add(fileArea, 0, 2);
        TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
        actions.RowCount = 1; actions.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        actions.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
        actions.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 95 });
        actions.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Absolute, Width = 208 });
        selection = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ReaderTheme.Muted };
        // Killing the child ends its standard output, which is what lets Run finish. An exception
        // from Kill, such as when the process has already exited, is swallowed.
        Button(cancel, "Cancel", () => { if (worker != null) { try { worker.Kill(); } catch { } } });
        Button(copy, "Copy to Windows…", Copy);
        actions.Controls.Add(selection, 0, 0); actions.Controls.Add(cancel, 1, 0); actions.Controls.Add(copy, 2, 0);
        d.Controls.Add(actions, 0, 3);

        var statusCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 9, 14, 9), Margin = Padding.Empty };
        layout.Controls.Add(statusCard, 0, 3);
        status.Dock = DockStyle.Fill; status.Text = "Open a disk or supported image. T2 / Apple silicon hardware encryption and compressed DMG files are not supported.";
        statusCard.Controls.Add(status);
        activity = new ActivityBar { Dock = DockStyle.Bottom, Height = 4, Visible = false };
        statusCard.Controls.Add(activity);
        Shown += delegate {
            // This runs on Shown so the placeholder text is applied once the form is displayed.
            // Elsewhere there is no user32 to ask, and the boxes stay without placeholders.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            SendMessage(source.Handle, 0x1501, IntPtr.Zero, "No disk selected");
            SendMessage(path.Handle, 0x1501, IntPtr.Zero, "Choose a volume to browse");
        };
        // Changing the volume drops the listing and the entered password, so credentials typed for
        // one volume are not sent with another.
        volumes.SelectedIndexChanged += delegate {
            files.Items.Clear(); current = "/"; path.Text = "/"; password.Clear(); hasListing = false; operationError = false; Ready();
        };
        files.SelectedIndexChanged += delegate { Ready(); };
        // Closing is refused while an operation runs, so the child process and its callback do not
        // outlive the window. On a normal close the stored password is cleared.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (busy) { e.Cancel = true; status.Text = "Cancel the current operation before closing."; return; }
            password.Clear();
        };
        // compact remembers the mode last applied, so arrange rebuilds the layout only when the
        // height crosses 700. A resize from 720 to 710 returns early. One from 720 to 690 switches
        // to the smaller paddings and rows and hides the intro.
        bool compact = false;
        Action arrange = () => {
            bool shortWindow = ClientSize.Height < 700;
            if (compact == shortWindow) return;
            compact = shortWindow;
            layout.SuspendLayout();
            layout.Padding = new Padding(compact ? 12 : 24);
            layout.RowStyles[0].Height = compact ? 58 : 64;
            layout.RowStyles[1].Height = compact ? 148 : 210;
            layout.RowStyles[3].Height = compact ? 58 : 70;
            sourceCard.Padding = compact ? new Padding(12) : new Padding(18, 14, 18, 14);
            browserCard.Padding = new Padding(compact ? 12 : 18);
            setup.RowStyles[0].Height = compact ? 0 : 60;
            intro.Visible = !compact;
            layout.ResumeLayout(true);
        };
        ClientSizeChanged += delegate { arrange(); };
        arrange();
        // password and recovery belong to no parent control, so disposing the form does not reach
        // them; they are disposed here.
        Disposed += delegate { password.Dispose(); recovery.Dispose(); };
        // The theme is applied now and again once the form is shown, and the accent colours are
        // reset after each pass.
        ReaderTheme.Apply(this); Shown += delegate { ReaderTheme.Apply(this); SetAccents(); }; SetAccents(); Ready();
    }

    /// <summary>
    /// Stacks a small caption over the input inside a panel. The input sits at y 19, and its width
    /// follows the panel's client width, with at least 20.
    /// </summary>
    static Control Field(string caption, Control input)
    {
        Panel panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0) };
        panel.Controls.Add(new Label { Text = caption, Font = new Font("Segoe UI", 8F), ForeColor = ReaderTheme.Muted, AutoSize = true, Location = Point.Empty });
        input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        input.Location = new Point(0, 19); panel.Controls.Add(input);
        panel.SizeChanged += delegate { input.Width = Math.Max(20, panel.ClientSize.Width); };
        return panel;
    }

    /// <summary>
    /// Docks the button to fill a panel whose 16-pixel top margin pushes it down from the top of
    /// its table cell.
    /// </summary>
    static Control ActionCell(Control button)
    {
        Panel panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(3, 16, 0, 0) };
        button.Dock = DockStyle.Fill; panel.Controls.Add(button); return panel;
    }

    /// <summary>
    /// Sets the accent colours again on the disk and copy buttons, the selection label and the
    /// credentials link.
    /// </summary>
    void SetAccents()
    {
        Theme.Accent(disk); Theme.Accent(copy); selection.ForeColor = ReaderTheme.Muted; credentials.LinkColor = ReaderTheme.Accent;
    }

    /// <summary>
    /// forceCredentials is true only from the link. When it is true, or the volume's discover data
    /// says it is locked, the unlock dialog must be accepted first. Cancelling the dialog leaves
    /// the stored credentials as they were and lists nothing. Otherwise the volume root is listed.
    /// </summary>
    void OpenVolume(bool forceCredentials)
    {
        if (busy || volumes.SelectedItem == null) return;
        Volume selected = (Volume)volumes.SelectedItem;
        if (forceCredentials || Convert.ToBoolean(selected.Data["locked"])) {
            if (!PromptCredentials()) return;
        }
        Browse("/");
    }

    /// <summary>
    /// On OK, copies the secret and the recovery-key choice into the hidden password and recovery
    /// controls and clears the dialog's box before it is disposed. Any other result returns false
    /// without changing them.
    /// </summary>
    bool PromptCredentials()
    {
        using (Form unlock = CreateUnlockDialog())
        {
            if (unlock.ShowDialog(this) != DialogResult.OK) return false;
            TextBox secret = FindNamed<TextBox>(unlock, "volumeSecret");
            CheckBox key = FindNamed<CheckBox>(unlock, "recoveryKey");
            password.Text = secret.Text; recovery.Checked = key.Checked; secret.Clear();
            return true;
        }
    }

    /// <summary>
    /// Single throws unless exactly one control with that name exists anywhere below parent. The
    /// names set in the dialog builders must therefore stay unique and match the lookups.
    /// </summary>
    static T FindNamed<T>(Control parent, string name) where T : Control
    {
        return (T)parent.Controls.Find(name, true).Single();
    }

    /// <summary>
    /// The dialog is prefilled with the stored password and recovery choice, so reopening it shows
    /// the last entry. PromptCredentials finds its inputs by the names "volumeSecret" and
    /// "recoveryKey".
    /// </summary>
    Form CreateUnlockDialog()
    {
        SurfaceForm dialog = new SurfaceForm {
            Text = "Unlock / open volume", ClientSize = new Size(540, 345), MinimumSize = new Size(540, 345), MaximumSize = new Size(720, 460),
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            Font = Font, Icon = Icon
        };
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 62 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 42 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 58 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 44 });
        dialog.Controls.Add(layout);
        Label title = new Label { Text = "Unlock an encrypted volume\nThe source stays read-only.", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 13F) };
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(new Label { Text = volumes.SelectedItem == null ? "No volume selected" : volumes.SelectedItem.ToString(), Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 1);
        TextBox secret = new TextBox { Name = "volumeSecret", UseSystemPasswordChar = true, Text = password.Text };
        layout.Controls.Add(Field("VOLUME PASSWORD OR RECOVERY KEY", secret), 0, 2);
        TableLayoutPanel secondary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        secondary.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 28 });
        secondary.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        CheckBox storedRecoveryKey = new ChoiceBox { Name = "recoveryKey", Text = "Use a recovery key", Checked = recovery.Checked, Dock = DockStyle.Fill };
        secondary.Controls.Add(storedRecoveryKey, 0, 0);
        secondary.Controls.Add(new Label { Text = "Credentials stay in memory and are never written to logs.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) }, 0, 1);
        layout.Controls.Add(secondary, 0, 3);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        DarkButton accept = new DarkButton { Text = "Unlock / open", DialogResult = DialogResult.OK, Size = new Size(140, 36) };
        DarkButton cancel = new DarkButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(90, 36) };
        buttons.Controls.Add(accept); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 4);
        dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        ReaderTheme.Apply(dialog); dialog.Shown += delegate { Theme.Accent(accept); secret.Focus(); };
        return dialog;
    }

    /// <summary>
    /// Wires a shared style and click handler. An exception thrown synchronously by action becomes
    /// the status text instead of escaping the click event.
    /// </summary>
    void Button(Button b, string text, Action action)
    {
        b.Text = text; b.Dock = DockStyle.Fill; b.FlatStyle = FlatStyle.Flat; b.BackColor = ReaderTheme.Surface;
        b.Margin = new Padding(3);
        b.Click += delegate {
            try { action(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
    }

    /// <summary>
    /// The title of the empty panel is chosen in this order: busy, then a failed operation, then an
    /// empty listed folder, then no volume, and last a volume not yet opened.
    /// </summary>
    void Ready()
    {
        image.Enabled = disk.Enabled = volumes.Enabled = password.Enabled = recovery.Enabled = !busy;
        open.Enabled = credentials.Enabled = !busy && volumes.SelectedItem != null; up.Enabled = !busy && hasListing; copy.Enabled = !busy && files.SelectedItems.Count > 0; files.Enabled = !busy; cancel.Enabled = busy;
        // For example, two selected rows give "2 selected". With no selection, a listed folder of
        // 14 entries gives "14 items · double-click folders to browse".
        selection.Text = files.SelectedItems.Count > 0 ? files.SelectedItems.Count + " selected" : hasListing ? files.Items.Count + " items · double-click folders to browse" : "Select files or folders to copy";
        // When idle, the bar goes back to blocks at zero, so a leftover percentage is not shown
        // when the next run starts in marquee style.
        activity.Visible = busy; if (!busy) { activity.Style = ProgressBarStyle.Blocks; activity.Value = 0; }
        files.Visible = files.Items.Count > 0; empty.Visible = files.Items.Count == 0;
        if (empty.Visible) {
            empty.Title = busy ? "Reading your source…" : operationError ? "This volume could not be opened" : hasListing ? "This folder is empty" : volumes.SelectedItem == null ? "Choose a disk to begin" : "Choose a volume, then open it";
            empty.Detail = operationError ? "See the message below. Check the source or try another password."
                         : "Browse Mac files and copy them to a Windows drive.";
            empty.Invalidate();
            empty.BringToFront();
        }
        status.ForeColor = operationError ? Color.FromArgb(255, 186, 152) : ReaderTheme.Muted;
    }

    /// <summary>
    /// Builds a child path without doubling the root slash: ("/", "Docs") gives "/Docs", and
    /// ("/Docs", "a.txt") gives "/Docs/a.txt".
    /// </summary>
    static string Join(string p, string n) { return p == "/" ? "/" + n : p + "/" + n; }

    /// <summary>
    /// Every request carries the action, the source path, the password and the recovery flag.
    /// Offset and index are copied from the selected volume's discover data only when a volume is
    /// selected. A discover request is built after the volume list is cleared, so it has neither.
    /// </summary>
    Dictionary<string, object> Request(string action)
    {
        var request = new Dictionary<string, object> { {"action", action}, {"source", source.Text} };
        var selected = volumes.SelectedItem as Volume;
        if (selected != null) { request["offset"] = selected.Data["offset"]; request["index"] = selected.Data["index"]; }
        request["password"] = password.Text; request["recovery"] = recovery.Checked;
        return request;
    }

    /// <summary>
    /// Runs one reader process per call. The UI thread stays free while the child runs, and done is
    /// called on the UI thread only when the reply's "ok" is true.
    /// </summary>
    async void Run(Dictionary<string, object> request, Action<Dictionary<string, object>> done)
    {
        // A call made while another is running is ignored, not queued.
        if (busy || (OperationAllowed != null && !OperationAllowed())) return;
        operationError = false; busy = true; activity.Style = ProgressBarStyle.Marquee; Ready(); status.Text = Convert.ToString(request["action"]) == "export" ? "Copying to a new Windows export folder…" : "Reading…";
        // The payload is serialized before the password is removed, so only this string still
        // holds it. The string is nulled after it is written to the child, and again in finally.
        string payload = json.Serialize(request);
        request.Remove("password");
        try {
            // The child is read on a worker thread, so progress reaches the controls through
            // BeginInvoke. The code after await runs back on the UI thread.
            Dictionary<string, object> response = await Task.Run(delegate
            {
                // The reader must sit in engine/AppleReader beside the executable, with
                // runtime/python.exe and reader.py. -u keeps the child's output unbuffered, so
                // progress lines arrive as they are written.
                string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string engine = Path.Combine(root, "engine", "AppleReader");
                ProcessStartInfo reader = new ProcessStartInfo(Path.Combine(engine, "runtime", "python.exe"), "-I -X utf8 -u \"" + Path.Combine(engine, "reader.py") + "\"");
                reader.UseShellExecute = false; reader.CreateNoWindow = true;
                reader.RedirectStandardInput = true; reader.RedirectStandardOutput = true; reader.RedirectStandardError = true;
                reader.WorkingDirectory = engine;
                using (Process child = new Process()) {
                    child.StartInfo = reader;
                    worker = child; child.Start();
                    // Standard error is drained at the same time, so a full error pipe cannot
                    // stall the child while standard output is read line by line.
                    Task<string> errors = child.StandardError.ReadToEndAsync();
                    // Closing input after the single line tells the reader that the request is
                    // complete.
                    child.StandardInput.WriteLine(payload); child.StandardInput.Close();
                    payload = null; Dictionary<string, object> final = null; string message;
                    // Each output line is one JSON object. Lines with a "progress" key carry
                    // "message", "bytes" and "total". Every other line replaces final, so the last
                    // non-progress line is the reply.
                    while ((message = child.StandardOutput.ReadLine()) != null) {
                        Dictionary<string, object> item = json.Deserialize<Dictionary<string, object>>(message);
                        if (item.ContainsKey("progress")) {
                            string text = Convert.ToString(item["message"]) + "  " + item["bytes"] + " / " + item["total"] + " bytes";
                            long completed = Convert.ToInt64(item["bytes"]), total = Convert.ToInt64(item["total"]);
                            BeginInvoke(new Action(delegate {
                                status.Text = text;
                                // The bar turns to blocks only once total is known. 250 of 1000
                                // bytes gives 25. The result is clamped to 0–100, and a zero total
                                // leaves the marquee running.
                                if (total > 0) { activity.Style = ProgressBarStyle.Blocks; activity.Value = (int)Math.Max(0, Math.Min(100, 100.0 * completed / total)); }
                            }));
                        } else final = item;
                    }
                    child.WaitForExit(); errors.Wait();
                    // No reply line at all, as when Cancel kills the child or it crashes, becomes
                    // an IOException whose message is shown as the status.
                    if (final == null) throw new IOException("Operation cancelled or reader stopped. Any partial export remains in the destination folder.");
                    return final;
                }
            });
            // A reply with "ok" false puts its "error" text in the status and marks the error.
            // Otherwise its "result" goes to done.
            if (!Convert.ToBoolean(response["ok"])) { operationError = true; status.Text = Convert.ToString(response["error"]); }
            else done((Dictionary<string, object>)response["result"]);
        } catch (Exception ex) { operationError = true; status.Text = ex.Message; }
        finally { payload = null; worker = null; busy = false; Ready(); }
    }

    /// <summary>
    /// Resets the source, volumes, listing and password before the request, so a discover request
    /// goes out with an empty password.
    /// </summary>
    void Discover(string selected)
    {
        hasListing = false; operationError = false; source.Text = selected; volumes.Items.Clear(); files.Items.Clear(); password.Clear();
        Run(Request("discover"), delegate(Dictionary<string, object> r) {
            // Each entry of "volumes" becomes a Volume. Selecting index 0 fires
            // SelectedIndexChanged, which resets the listing and password again.
            foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)r["volumes"]) volumes.Items.Add(new Volume { Data = item });
            if (volumes.Items.Count > 0) volumes.SelectedIndex = 0;
            status.Text = "Select a volume. If locked, enter its password or recovery key, then choose Unlock / open.";
        });
    }

    void PickImage()
    {
        // Lists raw, img, dd and dmg images first, with a fallback to all files.
        using (OpenFileDialog dialog = new OpenFileDialog { Title = "Open Apple disk image", Filter = "Disk images|*.raw;*.img;*.dd;*.dmg|All files|*.*" })
            if (dialog.ShowDialog(this) == DialogResult.OK) Discover(dialog.FileName);
    }

    void PickDisk()
    {
        List<Disk> disks = new List<Disk>();
        // Win32_DiskDrive reports Size in bytes, which is shown in decimal gigabytes with one
        // decimal place. 500107862016 bytes shows as "500.1 GB", with the current culture's
        // separators.
        using (ManagementObjectSearcher disksearch = new ManagementObjectSearcher("SELECT DeviceID,Model,Size FROM Win32_DiskDrive")) {
            foreach (ManagementObject drive in disksearch.Get()) disks.Add(new Disk {
                Path = Convert.ToString(drive["DeviceID"]),
                Model = Convert.ToString(drive["Model"]),
                Capacity = (Convert.ToDouble(drive["Size"]) / 1000000000.0).ToString("N1") + " GB",
                Label = drive["DeviceID"] + " — " + drive["Model"] + " — " + (Convert.ToDouble(drive["Size"])/1000000000.0).ToString("N1") + " GB"
            });
        }
        using (Form dialog = CreateDiskDialog(disks)) {
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                // OK is enabled only while a row is selected, so SelectedItem is a Disk here and
                // its DeviceID becomes the source.
                Discover(((Disk)FindNamed<ListBox>(dialog, "physicalDisks").SelectedItem).Path);
            }
        }
    }

    Form CreateDiskDialog(IEnumerable<Disk> disks)
    {
        SurfaceForm dialog = new SurfaceForm { Text = "Open a physical disk", ClientSize = new Size(740, 450), MinimumSize = new Size(620, 380), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Font = Font, Icon = Icon };
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 62 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 38 });
        layout.RowStyles.Add(new RowStyle { SizeType = SizeType.Absolute, Height = 44 });
        dialog.Controls.Add(layout);
        layout.Controls.Add(Theme.Header("Choose a physical disk"), 0, 0);
        CardPanel listCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(12), Margin = new Padding(0, 6, 0, 10) };
        // Rows are owner-drawn at 60 pixels. The model goes on the first line, or the full Label
        // if the model is empty, and the path and capacity go in smaller text below.
        ListBox list = new ListBox { Name = "physicalDisks", Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 60, BorderStyle = BorderStyle.None };
        foreach (Disk d in disks) list.Items.Add(d);
        listCard.Controls.Add(list); layout.Controls.Add(listCard, 0, 1);
        list.DrawItem += delegate(object s, DrawItemEventArgs e) {
            // The background is painted before the index check, so the area drawn for index -1
            // still gets a surface colour.
            using (SolidBrush back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(22, 73, 106) : ReaderTheme.Surface)) e.Graphics.FillRectangle(back, e.Bounds);
            if (e.Index < 0) return;
            Disk disk = (Disk)list.Items[e.Index];
            TextRenderer.DrawText(e.Graphics, string.IsNullOrEmpty(disk.Model) ? disk.Label : disk.Model, Font,
                new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 8, e.Bounds.Width - 24, 24), ReaderTheme.Ink,
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            using (Font small = new Font("Segoe UI", 9F))
                TextRenderer.DrawText(e.Graphics, disk.Path + "   ·   " + disk.Capacity, small,
                    new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 34, e.Bounds.Width - 24, 22), ReaderTheme.Muted,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        };
        layout.Controls.Add(new Label { Text = list.Items.Count == 0 ? "No physical disks found. Check the connection and try again." : "Read-only access. Opening a physical disk may require administrator rights.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) }, 0, 2);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // Disabled until a disk is selected, which keeps OK from returning without a selection.
        DarkButton accept = new DarkButton { Text = "Open selected disk", DialogResult = DialogResult.OK, Enabled = false, Size = new Size(175, 36) },
               cancel = new DarkButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(90, 36) };
        buttons.Controls.Add(accept); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 3);
        list.SelectedIndexChanged += delegate { accept.Enabled = list.SelectedItem != null; };
        dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        ReaderTheme.Apply(dialog); dialog.Shown += delegate { Theme.Accent(accept); };
        return dialog;
    }

    /// <summary>
    /// Lists one folder. Until the reply succeeds, current and the path box keep the previous
    /// folder.
    /// </summary>
    void Browse(string location)
    {
        var request = Request("list"); request["path"] = location;
        Run(request, delegate(Dictionary<string, object> data) {
            hasListing = true; files.Items.Clear();
            foreach (Dictionary<string, object> e in (System.Collections.IEnumerable)data["entries"]) {
                ListViewItem item = new ListViewItem(Convert.ToString(e["name"]));
                item.ToolTipText = Convert.ToString(e["name"]);
                // Sizes get digit grouping from the current culture: 1234567 shows as "1,234,567"
                // under a US culture.
                item.SubItems.Add(Convert.ToString(e["kind"])); item.SubItems.Add(Convert.ToInt64(e["size"]).ToString("N0"));
                item.SubItems.Add(Convert.ToString(e["modified"])); files.Items.Add(item);
            }
            current = location; path.Text = location; status.Text = files.Items.Count + " entries. Double-click a folder to browse; select files or folders to copy.";
        });
    }

    void Copy()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose a destination. A new export folder will be created; existing files are never overwritten." }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var request = Request("export"); request["destination"] = dialog.SelectedPath;
            // Each selected name is joined to the folder shown: with current "/Docs" and "a.txt"
            // selected, the path sent is "/Docs/a.txt".
            request["paths"] = files.SelectedItems.Cast<ListViewItem>().Select(x => Join(current, x.Text)).ToArray();
            Run(request, delegate(Dictionary<string, object> data) {
                // The export reply gives counts of copied files and skipped entries, plus the
                // folder it created.
                status.Text = "Copied " + data["files"] + " files; skipped " + data["skipped"] + " links/special files. Saved to " + data["folder"];
            });
        }
    }

    /// <summary>A physical disk as the disk dialog lists it.</summary>
    sealed class Disk { public string Path, Model, Capacity, Label; }

    /// <summary>
    /// A volume as the reader's discover reply gives it. The volume list and the unlock dialog show
    /// its name and format, and whether it is locked.
    /// </summary>
    sealed class Volume
    {
        /// <summary>
        /// Raw discover entry. Its "offset" and "index" are sent back in every later request, and
        /// its "locked" value decides whether OpenVolume prompts. For example, name "Data", format
        /// "APFS" and locked true show as "Data · APFS · locked".
        /// </summary>
        public Dictionary<string, object> Data;
        public override string ToString() { return Data["name"] + " · " + Data["format"] + (Convert.ToBoolean(Data["locked"]) ? " · locked" : ""); }
    }

    /// <summary>
    /// With exactly the arguments "--render" and a file name, the window is shown, given one pass
    /// of the message queue, drawn into a bitmap saved to that file, and then closed without the
    /// normal message loop.
    /// </summary>
    [STAThread] static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (AppleReader form = new AppleReader()) {
            if (args.Length == 2 && args[0] == "--render") {
                form.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(args[1]);
                }
                return;
            }
            Application.Run(form);
        }
    }
}
