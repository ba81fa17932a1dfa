/*
 * Gives WinForms screens a dark look. ReaderTheme.Apply walks a control tree and sets colours by
 * control kind. DarkFileList owner-draws a details list with striped rows, small line icons and a
 * header whose empty right-hand strip is painted over. ReaderEmptyPanel paints a folder outline
 * with a title and a detail line. The list and the panel read their colours from ReaderTheme, so
 * changing a field there changes them too.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ReaderTheme
{
    internal static readonly Color Canvas = Color.FromArgb(7, 23, 39);
    internal static readonly Color Surface = Color.FromArgb(13, 34, 53);
    internal static readonly Color Ink = Color.FromArgb(232, 241, 250);
    internal static readonly Color Muted = Color.FromArgb(155, 179, 200);
    internal static readonly Color Accent = Color.FromArgb(33, 200, 255);
    internal static readonly Color Border = Color.FromArgb(35, 65, 88);

    /// <summary>
    /// Recurses depth-first through every descendant, colouring each child before its own children.
    /// A form passed in gets the canvas colour last.
    /// </summary>
    internal static void Apply(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            child.ForeColor = Ink;
            if (child is TextBox)
            {
                child.BackColor = Surface;
                ((TextBox)child).BorderStyle = BorderStyle.FixedSingle;
            }
            else if (child is ComboBox)
            {
                child.BackColor = Surface;
                ((ComboBox)child).FlatStyle = FlatStyle.Flat;
                ComboBox combo = (ComboBox)child;
                // With owner drawing on, the handler below paints the items instead of the system,
                // so they show the surface colour and light text.
                combo.DrawMode = DrawMode.OwnerDrawFixed;
                combo.DrawItem += (s, e) =>
                {
                    using (SolidBrush brush = new SolidBrush(Surface))
                        e.Graphics.FillRectangle(brush, e.Bounds);
                    // Index is -1 when there is no item to draw, for example with no selection;
                    // then only the background is filled.
                    if (e.Index >= 0)
                        TextRenderer.DrawText(e.Graphics, combo.Items[e.Index].ToString(), combo.Font, e.Bounds, Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };
            }
            else if (child is ListView || child is ListBox)
                child.BackColor = Surface;
            else if (child is Button)
            {
                child.BackColor = Surface;
                ((Button)child).FlatStyle = FlatStyle.Flat;
                ((Button)child).FlatAppearance.BorderColor = Border;
            }
            else
            {
                // Any other control takes the surface colour if it or an ancestor is a
                // SelsaFen.CardPanel, and the canvas colour otherwise. The loop starts at the
                // child itself, so a CardPanel colours itself as well.
                bool card = false;
                for (Control ancestor = child; ancestor != null; ancestor = ancestor.Parent)
                    if (ancestor is SelsaFen.CardPanel) card = true;
                child.BackColor = card ? Surface : Canvas;
            }
            Apply(child);
        }
        if (parent is Form) parent.BackColor = Canvas;
    }
}

internal sealed class DarkButton : SelsaFen.ActionButton { public DarkButton() { } }

internal sealed class DarkFileList : ListView
{
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// Hooks the list's native header. After the header paints normally, the strip to the right of
    /// the last column is filled with the canvas colour.
    /// </summary>
    private sealed class HeaderFill : NativeWindow
    {
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }
        [DllImport("user32.dll")] private static extern bool 
            GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern IntPtr
            ItemRect(IntPtr h, int m, IntPtr i, ref RECT r);
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The base handler has already drawn the header, so the fill goes on top; no other
            // message needs it.
            if (m.Msg != 0xF /*WM_PAINT*/ && m.Msg != 0x318 /*WM_PRINTCLIENT*/) return;
            RECT client;
            if (!GetClientRect(Handle, out client)) return;
            int count = (int)SendMessage(Handle, 0x1200 /*HDM_GETITEMCOUNT*/, IntPtr.Zero, IntPtr.Zero);
            int right = 0;
            // The largest item right edge is where the columns end. With no columns, count is 0
            // and right stays 0, so the whole header is filled.
            for (int i = 0; i < count; i++)
            {
                RECT item = new RECT();
                ItemRect(Handle, 0x1207 /*HDM_GETITEMRECT*/, (IntPtr)i, ref item);
                right = Math.Max(right, item.right);
            }
            // Columns reach or pass the client width, so there is no gap. Example: with client
            // right at 600 and last item right at 450, the 150-pixel strip from x 450 is filled.
            if (right >= client.right) return;
            // WM_PAINT draws on the window itself; WM_PRINTCLIENT supplies a device context in
            // WParam, which is drawn on instead.
            using (Graphics g = m.Msg == 0xF
                ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(m.WParam))
            using (SolidBrush brush = new SolidBrush(ReaderTheme.Canvas))
                g.FillRectangle(brush, right, 0, client.right - right, client.bottom);
        }
    }
    private HeaderFill header;

    protected override void Dispose(bool disposing)
    {
        // The image list belongs to this control, so it is disposed together with it.
        if (disposing) rowSpacing.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The handlers below never draw its image; the 34-pixel image height makes each row at least
    /// that tall.
    /// </summary>
    private readonly ImageList rowSpacing = new ImageList { ImageSize = new Size(1, 34), ColorDepth = ColorDepth.Depth32Bit };
    public DarkFileList()
    {
        SmallImageList = rowSpacing;
        DoubleBuffered = true;
        OwnerDraw = true;
        BorderStyle = BorderStyle.None;
        DrawColumnHeader += (s, e) =>
        {
            using (SolidBrush brush = new SolidBrush(ReaderTheme.Canvas))
                e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font,
                Rectangle.Inflate(e.Bounds, -8, 0), ReaderTheme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        };
        // Only the details view is drawn per subitem; other views fall back to default drawing.
        DrawItem += (s, e) => { if (View != View.Details) e.DrawDefault = true; };
        DrawSubItem += (s, e) =>
        {
            // Selected rows get a fixed highlight. The others alternate by index: even rows use
            // the surface colour and odd rows the canvas colour.
            using (SolidBrush brush = new SolidBrush(e.Item.Selected ? Color.FromArgb(22, 73, 106) : ((e.ItemIndex % 2 == 0) ? ReaderTheme.Surface : ReaderTheme.Canvas)))
                e.Graphics.FillRectangle(brush, e.Bounds);
            Rectangle textRect = Rectangle.Inflate(e.Bounds, -8, 0);
            // The first column draws a folder outline when the second column reads exactly Folder,
            // and a plain rectangle otherwise. It then moves its text 28 pixels right, past the
            // icon.
            if (e.ColumnIndex == 0)
            {
                int x = e.Bounds.Left + 10, y = e.Bounds.Top + (e.Bounds.Height - 14) / 2;
                using (Pen icon = new Pen(ReaderTheme.Accent, 1.3f))
                {
                    if (e.Item.SubItems.Count > 1 && e.Item.SubItems[1].Text == "Folder")
                        e.Graphics.DrawLines(icon, new[] { new Point(x, y + 2), new Point(x + 6, y + 2), new Point(x + 8, y + 5), new Point(x + 17, y + 5), new Point(x + 17, y + 14), new Point(x, y + 14), new Point(x, y + 2) });
                    else e.Graphics.DrawRectangle(icon, x + 2, y + 1, 12, 14);
                }
                textRect.X += 28; textRect.Width -= 28;
            }
            // NoPrefix keeps an ampersand in a name from being treated as a mnemonic marker.
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, textRect, ReaderTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        };
    }
    /// <summary>
    /// Sends two native list messages carrying the surface colour, then repaints. Before the handle
    /// exists it does nothing; OnHandleCreated calls it again once the handle is there.
    /// </summary>
    private void RefreshColors()
    {
        if (!IsHandleCreated) return;
        // Elsewhere there is no user32: the colours set through BackColor stand.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        SendMessage(Handle, 0x1001, IntPtr.Zero, (IntPtr)ColorTranslator.ToWin32(ReaderTheme.Surface));
        SendMessage(Handle, 0x1026, IntPtr.Zero, (IntPtr)ColorTranslator.ToWin32(ReaderTheme.Surface));
        Invalidate();
    }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); RefreshColors(); }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e); RefreshColors();
        // Elsewhere there is no native header to hook.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        // The header is a separate native window, so its handle is fetched and wrapped in order to
        // catch its paint messages.
        IntPtr headerHandle = SendMessage(
            Handle, 0x101F /*LVM_GETHEADER*/, IntPtr.Zero, IntPtr.Zero);
        if (headerHandle != IntPtr.Zero)
        {
            header = new HeaderFill();
            header.AssignHandle(headerHandle);
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Detaches the header hook while the native handles still exist.
        if (header != null) header.ReleaseHandle();
        base.OnHandleDestroyed(e);
    }
}

internal sealed class ReaderEmptyPanel : Panel
{
    /// <summary>
    /// These are plain fields read at paint time, so changing them shows nothing new until the
    /// panel repaints.
    /// </summary>
    public string Title = "Choose a disk to begin";
    public string Detail = "Open a physical disk or a supported image.";
    public ReaderEmptyPanel() { DoubleBuffered = true; AccessibleName = "File browser status"; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The 56-pixel-wide folder is centred horizontally, and the drawing starts 65 pixels above
        // the middle, clamped at 0. Example: a 400 by 300 panel gives x 172 and y 85, the title
        // band at 142 and the detail at 175.
        int x = Width / 2 - 28, y = Math.Max(0, Height / 2 - 65);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen p = new Pen(ReaderTheme.Accent, 2))
            e.Graphics.DrawLines(p, new[] { new Point(x, y + 5), new Point(x + 20, y + 5), new Point(x + 27, y + 14), new Point(x + 56, y + 14), new Point(x + 56, y + 45), new Point(x, y + 45), new Point(x, y + 5) });
        using (Font f = new Font("Segoe UI Semibold", 13)) TextRenderer.DrawText(e.Graphics, Title, f, new Rectangle(8, y + 57, Math.Max(1, Width - 16), 28), ReaderTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        // The detail is drawn only when the panel is at least 145 pixels tall; shorter panels show
        // just the icon and the title.
        if (Height >= 145) TextRenderer.DrawText(e.Graphics, Detail, Font, new Rectangle(10, y + 90, Math.Max(1, Width - 20), 42), ReaderTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }
}
