using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SelsaFen
{
    /// <summary>
    /// The dark surface look shared by the Windows Forms tools. The colours equal ReaderTheme's and
    /// ToolkitDesign's brushes, so classic forms and the App's screens look alike.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Canvas = Color.FromArgb(7, 23, 39);
        public static readonly Color Surface = Color.FromArgb(13, 34, 53);
        public static readonly Color Ink = Color.FromArgb(232, 241, 250);
        public static readonly Color Muted = Color.FromArgb(155, 179, 200);
        public static readonly Color Cyan = Color.FromArgb(33, 200, 255);
        internal static readonly Color Border = Color.FromArgb(35, 65, 88);

        /// <summary>A window's title line.</summary>
        public static Control Header(string title)
        {
            return new Label { Text = title, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Ink, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Groups the rows of a table into cards: each group of rows gets a Surface background painted
        /// behind it, so the rows of one group read as one block.
        /// </summary>
        public static void GroupRows(TableLayoutPanel table, params int[][] groups)
        {
            table.Paint += (sender, e) =>
            {
                int[] heights = table.GetRowHeights();
                using (var brush = new SolidBrush(Surface))
                using (var pen = new Pen(Border))
                    foreach (int[] group in groups.Where(g => g.Length > 0 && g.Max() < heights.Length))
                    {
                        int top = table.DisplayRectangle.Top + table.Padding.Top + heights.Take(group.Min()).Sum();
                        int height = heights.Skip(group.Min()).Take(group.Max() - group.Min() + 1).Sum();
                        var card = new Rectangle(table.Padding.Left - 6, top, table.ClientSize.Width - table.Padding.Horizontal + 11, height - 1);
                        e.Graphics.FillRectangle(brush, card);
                        e.Graphics.DrawRectangle(pen, card);
                    }
            };
        }

        /// <summary>Gives a window and everything in it the dark surface look.</summary>
        public static void Apply(Control root)
        {
            root.BackColor = root is TextBox || root is ListBox || root is ListView || root is ComboBox || root is ButtonBase || root is CardPanel ? Surface : Canvas;
            root.ForeColor = Ink;
            if (root is Button button) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Border; }
            foreach (Control child in root.Controls) Apply(child);
        }

        /// <summary>Marks a button as the main action of its window.</summary>
        public static void Accent(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Cyan;
            button.ForeColor = Canvas;
            button.FlatAppearance.BorderColor = Cyan;
        }
    }

    public class SurfaceForm : Form
    {
        public SurfaceForm() { BackColor = Theme.Canvas; ForeColor = Theme.Ink; Font = new Font("Segoe UI", 10); }
    }

    public class CardPanel : Panel
    {
        public CardPanel() { BackColor = Theme.Surface; ForeColor = Theme.Ink; }
    }

    public class ActivityBar : ProgressBar
    {
        public ActivityBar() { Height = 6; }
    }

    public class SelectBox : ComboBox
    {
        public SelectBox() { DropDownStyle = ComboBoxStyle.DropDownList; FlatStyle = FlatStyle.Flat; BackColor = Theme.Surface; ForeColor = Theme.Ink; }
    }

    public class ChoiceBox : CheckBox
    {
        public ChoiceBox() { ForeColor = Theme.Ink; }
    }

    public class ActionButton : Button
    {
        public ActionButton() { FlatStyle = FlatStyle.Flat; BackColor = Theme.Surface; ForeColor = Theme.Ink; FlatAppearance.BorderColor = Theme.Border; }
    }

    public class FileList : ListView
    {
        public FileList() { BackColor = Theme.Surface; ForeColor = Theme.Ink; }
    }
}
