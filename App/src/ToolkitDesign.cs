/*
 * Builds the toolkit's WPF look: brushes from hex strings, line icons, cards, badges, headings,
 * metric tiles and label-value grids. Page code either calls these builders for new elements or
 * passes existing trees to Enclose, Padded and Sections. Those three move elements into bordered
 * cards, detaching each element first because a WPF element can have only one parent. The colours
 * equal those of the WinForms ReaderTheme, so both kinds of window share one palette.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AlleZa
{
    internal static class ToolkitDesign
    {
        internal static readonly Brush Canvas = Brush("#071727");
        internal static readonly Brush Surface = Brush("#0D2235");
        internal static readonly Brush Line = Brush("#234158");
        internal static readonly Brush Ink = Brush("#E8F1FA");
        internal static readonly Brush Muted = Brush("#9BB3C8");
        internal static readonly Brush Cyan = Brush("#21C8FF");
        /// <summary>
        /// Text is the same brush object as Ink, not a separate one.
        /// </summary>
        internal static readonly Brush Text = Ink;

        /// <summary>
        /// Every call parses the string and creates a new brush, so each helper that calls it gets
        /// its own brush. A string the converter cannot parse makes it throw.
        /// </summary>
        internal static SolidColorBrush Brush(string color)
        { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }

        internal static Brush Gradient(string first, string last)
        {
            return new LinearGradientBrush((Color)ColorConverter.ConvertFromString(first),
                (Color)ColorConverter.ConvertFromString(last), 125.0);
        }

        /// <summary>
        /// Prefixes the text with a bullet and sets it in a small rounded pill.
        /// </summary>
        internal static Border Badge(string text)
        {
            return new Border {
                Background = Brush("#102D43"), BorderBrush = Brush("#284962"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 5, 9, 5),
                Child = new TextBlock { Text = "• " + text, FontSize = 10,
                    Foreground = Brush("#A6D6EE") }
            };
        }

        /// <summary>
        /// Each name selects path markup drawn in a 24-unit square, and the Viewbox scales it
        /// uniformly to size; a size of 16 draws it at two thirds. An unknown name, or null, falls
        /// to the default grid of four squares.
        /// </summary>
        internal static FrameworkElement Icon(string name, double size)
        {
            string path;
            switch (name)
            {
                case "recover": path = "M4,7 A9,9 0 1 1 3,14 M4,2 L4,7 9,7 M12,6 L12,12 16,14"; break;
                case "disk": path = "M4,3 L20,3 20,21 4,21 Z M8,7 L16,7 M8,11 L12,11 M8,17 L8,17.1 M16,16 A3,3 0 1 0 16,22 A3,3 0 1 0 16,16 M18,21 L22,24"; break;
                case "pulse": path = "M2,12 L6,12 9,5 13,19 16,10 18,12 22,12"; break;
                case "chart": path = "M3,3 L3,21 22,21 M8,16 L8,10 M13,16 L13,5 M18,16 L18,8"; break;
                case "folder": path = "M3,6 L3,20 21,20 21,6 12,6 10,3 3,3 Z"; break;
                case "usb": path = "M9,2 L15,2 15,8 9,8 Z M8,8 L16,8 17,10 17,21 7,21 7,10 Z M10,4 L10,6 M14,4 L14,6 M10,17 L14,17"; break;
                case "refresh": path = "M4,7 A9,9 0 0 1 21,9 M21,3 L21,9 15,9 M20,17 A9,9 0 0 1 3,15 M3,21 L3,15 9,15"; break;
                case "heart": path = "M12,21 C9,18 2,13 2,7 C2,1 10,1 12,6 C14,1 22,1 22,7 C22,13 15,18 12,21 Z"; break;
                case "info": path = "M12,2 A10,10 0 1 1 11.99,2 M12,11 L12,17 M12,6 L12,7"; break;
                case "shortcut": path = "M3,3 L21,3 21,17 3,17 Z M9,21 L15,21 M12,17 L12,21 M7,13 L15,6 M9,6 L15,6 15,12"; break;
                case "memory": path = "M4,5 L20,5 20,19 4,19 Z M8,9 L16,9 16,15 8,15 Z M8,2 L8,5 M12,2 L12,5 M16,2 L16,5 M8,19 L8,22 M12,19 L12,22 M16,19 L16,22 M1,9 L4,9 M1,15 L4,15 M20,9 L23,9 M20,15 L23,15"; break;
                case "temp": path = "M9,14 L9,5 A3,3 0 0 1 15,5 L15,14 A5,5 0 1 1 9,14 M12,8 L12,17 M12,17 A1,1 0 1 1 11.99,17"; break;
                default: path = "M3,3 L10,3 10,10 3,10 Z M14,3 L21,3 21,10 14,10 Z M3,14 L10,14 10,21 3,21 Z M14,14 L21,14 21,21 14,21 Z"; break;
            }
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform,
                Child = new System.Windows.Shapes.Path {
                    Data = System.Windows.Media.Geometry.Parse(path), Stroke = Brush("#70DCFA"),
                    StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                    Width = 24, Height = 24, Stretch = Stretch.None }
            };
        }

        /// <summary>
        /// Enclose, Sections and Metric all wrap their content with this, so a change to this look
        /// changes all three.
        /// </summary>
        internal static Border Card(UIElement child, Thickness padding)
        {
            return new Border { Child = child, Padding = padding,
                Background = Gradient("#102B41", "#0B2032"), BorderBrush = Line,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
        }

        /// <summary>
        /// The child in a border with the given padding. A child still held by a border, panel or
        /// content control (a page built earlier) is taken out of it first, because a WPF element
        /// can have only one parent.
        /// </summary>
        internal static Border Padded(UIElement child, Thickness padding)
        {
            // The logical parent is tried first and the visual parent only when there is none, so
            // an element that has just a visual parent is still detached.
            DependencyObject parent = LogicalTreeHelper.GetParent(child) ?? VisualTreeHelper.GetParent(child);
            if (parent is Decorator) ((Decorator)parent).Child = null;
            else if (parent is Panel) ((Panel)parent).Children.Remove(child);
            else if (parent is ContentControl) ((ContentControl)parent).Content = null;
            return new Border { Child = child, Padding = padding };
        }

        internal static TextBlock Title(string title)
        {
            return new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// The quieter look beside Accent, for actions that are not the main step.
        /// </summary>
        internal static void Secondary(Button button)
        {
            button.Background = Brush("#102D43");
            button.Foreground = Ink;
            button.BorderBrush = Brush("#284962");
        }

        /// <summary>
        /// Lays the cells out in rows of the given number of columns: the first column as muted
        /// labels, the others as values. {"Build", "1.0", "Backend", "x"} with 2 columns gives two
        /// label and value rows.
        /// </summary>
        internal static System.Windows.Controls.Grid Grid(string[] cells, int columns)
        {
            // Cell i goes to row i / columns and column i % columns. With 2 columns, index 3 lands
            // in row 1, column 1. A row is added whenever i starts one, so a length not divisible
            // by columns leaves the last row short.
            var grid = new System.Windows.Controls.Grid();
            for (int column = 0; column < columns; column++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < cells.Length; i++)
            {
                if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cell = new TextBlock { Text = cells[i], FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 24, 9),
                    Foreground = i % columns == 0 ? Muted : Ink };
                System.Windows.Controls.Grid.SetRow(cell, i / columns); System.Windows.Controls.Grid.SetColumn(cell, i % columns);
                grid.Children.Add(cell);
            }
            return grid;
        }

        /// <summary>
        /// A row of buttons and other controls below a section.
        /// </summary>
        internal static WrapPanel ActionBar(params UIElement[] items)
        {
            // Items flow left to right and wrap onto a new line when the width runs out.
            var bar = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            foreach (UIElement item in items) bar.Children.Add(item);
            return bar;
        }

        /// <summary>
        /// Replaces child with a card that holds it, in the same place. The card takes the child's
        /// row, column and spans and its index in Children, so layout and drawing order stay the
        /// same. A child that is not in parent is left alone.
        /// </summary>
        internal static void Enclose(Grid parent, FrameworkElement child, int padding)
        {
            int index = parent.Children.IndexOf(child);
            if (index < 0) return;
            int row = System.Windows.Controls.Grid.GetRow(child), column = System.Windows.Controls.Grid.GetColumn(child);
            int rows = System.Windows.Controls.Grid.GetRowSpan(child), columns = System.Windows.Controls.Grid.GetColumnSpan(child);
            // The child has to leave parent before Card can make it the border's child.
            parent.Children.RemoveAt(index);
            Border card = Card(child, new Thickness(padding));
            System.Windows.Controls.Grid.SetRow(card, row); System.Windows.Controls.Grid.SetColumn(card, column);
            System.Windows.Controls.Grid.SetRowSpan(card, rows); System.Windows.Controls.Grid.SetColumnSpan(card, columns);
            parent.Children.Insert(index, card);
        }

        /// <summary>
        /// Regroups a panel's children into cards. The first child opens a card, and each TextBlock
        /// of font size 16 or more opens a new one. Example: a 24-point Title with two rows, then a
        /// 16-point heading with one row, gives two cards of three and two children.
        /// </summary>
        internal static void Sections(Panel panel)
        {
            // Copying the children out and clearing the panel frees each one from its old parent
            // before it is added to a card.
            UIElement[] children = new UIElement[panel.Children.Count];
            panel.Children.CopyTo(children, 0);
            panel.Children.Clear();
            StackPanel current = null;
            foreach (UIElement child in children)
            {
                TextBlock heading = child as TextBlock;
                if (current == null || (heading != null && heading.FontSize >= 16))
                {
                    current = new StackPanel();
                    Border card = Card(current, new Thickness(14));
                    card.Margin = new Thickness(0, 0, 0, 12);
                    panel.Children.Add(card);
                }
                current.Children.Add(child);
            }
        }

        /// <summary>
        /// Sets the main-step look; with danger it uses a dark gradient with pink text and border.
        /// </summary>
        internal static void Accent(Button button, bool danger = false)
        {
            button.Background = danger ? Gradient("#332632", "#29212E")
                : Gradient("#2BCDF9", "#17B7E9");
            button.Foreground = Brush(danger ? "#FFB5C4" : "#041724");
            button.BorderBrush = Brush(danger ? "#A15769" : "#53DCFF");
        }

        /// <summary>
        /// Adds a tile with title, icon and value to parent. It returns the value TextBlock so the
        /// caller can later update the reading through its Text.
        /// </summary>
        internal static TextBlock Metric(Panel parent, string title, string initial, string icon)
        {
            StackPanel value = new StackPanel();
            DockPanel label = new DockPanel();
            FrameworkElement symbol = Icon(icon, 16);
            // The icon is docked right and added before the title, so the title, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(symbol, Dock.Right);
            label.Children.Add(symbol);
            label.Children.Add(new TextBlock { Text = title, FontSize = 10, Foreground = Muted });
            value.Children.Add(label);
            TextBlock reading = new TextBlock { Text = initial, FontSize = 21, FontWeight = FontWeights.SemiBold,
                Foreground = Ink, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
            value.Children.Add(reading);
            Border card = Card(value, new Thickness(14)); card.Margin = new Thickness(0, 0, 10, 0);
            parent.Children.Add(card); return reading;
        }

        internal static FrameworkElement Heading(string title, string subtitle)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
            // The badge is docked right and added first, so the heading stack takes the rest; the
            // stack puts a small breadcrumb line above the large title.
            Border badge = Badge("Windows toolkit");
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Margin = new Thickness(18, 0, 0, 0);
            DockPanel.SetDock(badge, Dock.Right); row.Children.Add(badge);
            StackPanel heading = new StackPanel(); row.Children.Add(heading);
            heading.Children.Add(new TextBlock {
                Text = "MBUT   ›   " + title, FontSize = 10,
                Foreground = Muted, Margin = new Thickness(0, 0, 0, 6) });
            heading.Children.Add(new TextBlock {
                Text = title, FontSize = 24,
                Foreground = Ink, FontWeight = FontWeights.SemiBold });
            return row;
        }
    }
}
