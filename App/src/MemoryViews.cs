using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AlleZa
{
    /// <summary>
    /// The estimated-RAM bar of the Memory page: the percent in use and a caption.
    /// </summary>
    internal sealed class MemoryGauge : StackPanel
    {
        readonly ProgressBar bar = new ProgressBar { Height = 12, Maximum = 100, Background = ToolkitDesign.Surface, BorderBrush = ToolkitDesign.Line };
        readonly TextBlock caption = new TextBlock { FontSize = 11, Foreground = ToolkitDesign.Muted, Margin = new Thickness(0, 6, 0, 0) };

        public MemoryGauge() { Children.Add(bar); Children.Add(caption); }

        public void SetPressure(double percent, string text)
        {
            bar.Value = percent; bar.Foreground = MemoryMonitor.LevelBrush(percent);
            caption.Text = percent.ToString("0") + " % in use  ·  " + text;
        }

        internal static long Available(MemoryDetails details) { return details.Available; }
        internal static long InUse(MemoryDetails details) { return details.Total - details.Available; }
    }

    /// <summary>
    /// The memory trend: one cell per sample, as high as its percent in use, bright for a history
    /// record and muted for the live estimate. Hits are the samples shown, oldest first.
    /// </summary>
    internal sealed class MemoryTrendGraph : Border
    {
        readonly UniformGrid cells = new UniformGrid { Rows = 1 };
        public List<MemorySample> Hits { get; private set; }

        public MemoryTrendGraph()
        {
            Hits = new List<MemorySample>();
            Child = cells; Height = 120; Padding = new Thickness(10); CornerRadius = new CornerRadius(8);
            Background = ToolkitDesign.Surface; BorderBrush = ToolkitDesign.Line; BorderThickness = new Thickness(1);
            Cursor = Cursors.Hand; ToolTip = "Click to look back at an earlier time";
        }

        public void SetPressures(IEnumerable<MemorySample> samples)
        {
            Hits = samples.ToList(); cells.Children.Clear();
            // The inner height is 100, so a cell's height is its percent.
            foreach (MemorySample hit in Hits)
                cells.Children.Add(new Border { Height = Math.Max(1, Math.Min(100, hit.Percent)), VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(1, 0, 1, 0), CornerRadius = new CornerRadius(2), Background = MemoryMonitor.LevelBrush(hit.Percent),
                    Opacity = hit.Recorded ? 1 : 0.35, ToolTip = hit.Time.ToString("g") + " · " + hit.Percent.ToString("0") + " %" + (hit.Recorded ? "" : " (live estimate)") });
        }
    }

    /// <summary>
    /// The programs using the most memory, one row each.
    /// </summary>
    internal sealed class MemoryProcessList : StackPanel
    {
        internal sealed class User
        {
            public readonly string Name; public readonly long Bytes;
            public User(string name, long bytes) { Name = name; Bytes = bytes; }
        }

        public void SetProcesses(IEnumerable<User> users)
        {
            Children.Clear();
            foreach (User user in users)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var size = new TextBlock { Text = MemoryMonitor.SizeText(user.Bytes), Foreground = ToolkitDesign.Muted, FontSize = 12 };
                DockPanel.SetDock(size, Dock.Right); row.Children.Add(size);
                row.Children.Add(new TextBlock { Text = user.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
                Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Plays recorded history into a trend graph, one record every 40 ms. A newer replay or Clear
    /// stops a running one, which then reports false.
    /// </summary>
    internal static class MemoryReplay
    {
        static int generation;

        /// <summary>
        /// Shows up to count records from the given history index; without one, the records of
        /// the last hour. False when there is nothing to show or the replay was stopped.
        /// </summary>
        internal static async Task<bool> Show(MemoryTrendGraph graph, int start = -1, int count = 60)
        {
            int mine = ++generation;
            var records = MemoryMonitor.Records();
            if (start < 0) start = MemoryMonitor.HistoryIndex(DateTime.Now.AddHours(-1));
            if (start < 0 || start >= records.Count) return false;
            var frames = records.Skip(start).Take(count).ToList();
            for (int shown = 1; shown <= frames.Count; shown++)
            {
                if (mine != generation) return false;
                graph.SetPressures(frames.Take(shown));
                await Task.Delay(40);
            }
            return mine == generation;
        }

        internal static void Clear() { generation++; }
    }
}
