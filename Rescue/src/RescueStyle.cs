/*
 * Gives the Rescue windows their look: a recursive recolouring of a whole control tree, a two-row
 * title block and a clamp that keeps a form within its screen. Apply sets the navy background and
 * ink text on each control, then adds extra styling by type for buttons, text boxes, combo boxes
 * and grids. All colours except two border/selection tints come from the shared Theme.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelsaFen;

namespace AlleZa
{
    /// <summary>
    /// The Rescue windows' drop-down list: the UI library's SelectBox, which RescueStyle.Apply
    /// then draws in the Rescue colours.
    /// </summary>
    internal sealed class RescueComboBox : SelectBox { }

    internal static class RescueStyle
    {
        internal static readonly Color Navy = Theme.Canvas;
        internal static readonly Color Panel = Theme.Surface;
        internal static readonly Color Ink = Theme.Ink;
        internal static readonly Color Accent = Theme.Cyan;

        internal static void Apply(Control root)
        {
            // Picture boxes keep their own background so their images are not put on navy.
            if (!(root is PictureBox)) root.BackColor = Navy;
            root.ForeColor = Ink;
            // Children are styled before the type-specific settings below, which only ever touch
            // this control itself.
            foreach (Control child in root.Controls) Apply(child);
            if (root is Button b)
            {
                b.BackColor = Panel;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = Color.FromArgb(47, 83, 105);
                b.MinimumSize = new Size(0, 36);
                b.AutoSize = true;
                b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            }
            if (root is TextBox t) { t.BackColor = Panel; t.ForeColor = Ink; }
            if (root is ComboBox c)
            {
                c.AutoSize = true; c.BackColor = Panel; c.ForeColor = Ink;
                c.DrawMode = DrawMode.OwnerDrawFixed;
                // Rows are at least 24 px tall, or the font height plus 6 if that is more; a 15 px
                // font gives max(24, 21) = 24 and a minimum box height of 32.
                c.ItemHeight = Math.Max(24, c.Font.Height + 6);
                c.MinimumSize = new Size(0, c.ItemHeight + 8);
                c.DrawItem += (sender, e) => {
                    using (var brush = new SolidBrush(Panel)) e.Graphics.FillRectangle(brush, e.Bounds);
                    // Index is -1 when the closed box has nothing selected, so the box's own text
                    // is drawn instead, inset 4 px on each side.
                    string text = e.Index >= 0 ? c.GetItemText(c.Items[e.Index]) : c.Text;
                    TextRenderer.DrawText(e.Graphics, text, c.Font, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    e.DrawFocusRectangle();
                };
            }
            if (root is DataGridView g) { g.BackgroundColor = Navy; g.EnableHeadersVisualStyles = false; g.ColumnHeadersDefaultCellStyle.BackColor = Panel; g.ColumnHeadersDefaultCellStyle.ForeColor = Ink; g.DefaultCellStyle.BackColor = Navy; g.DefaultCellStyle.ForeColor = Ink; g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(25, 76, 105); g.DefaultCellStyle.SelectionForeColor = Color.White; g.RowTemplate.Height = 30; }
        }

        internal static Control Header(string title, string subtitle)
        {
            var panel = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 2, Padding = new Padding(0,0,0,12) };
            // The title row is fixed at 64 px, while the subtitle row grows to fit its label.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(Theme.Header(title), 0, 0);
            panel.Controls.Add(new Label { Text = subtitle, AutoSize = true, Dock = DockStyle.Top, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 10), Padding = new Padding(0,0,0,4) }, 0, 1);
            return panel;
        }

        internal static void Fit(Form f)
        {
            var work = Screen.FromControl(f).WorkingArea;
            // Only shrinks and never moves the form: 1400×900 on a 1366×728 work area becomes
            // 1366×728.
            f.Size = new Size(Math.Min(f.Width, work.Width), Math.Min(f.Height, work.Height));
        }
    }
}
