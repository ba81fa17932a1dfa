using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AlleZa.Tests
{
    /// The logic under the App's Data Recovery screen and temperature card (002) that runs without
    /// WPF: class App itself does not load where WPF is missing.
    public class AppTests
    {
        static RecoveredFile Row(string name, long length, string method = "File records", string health = null, string duplicateOf = null) =>
            new RecoveredFile { Name = name, Path = Path.Combine("Scan-1", "named.1", name), Length = length, Method = method, Health = health, DuplicateOf = duplicateOf, Location = "NTFS / Holiday / " + name };

        // The results list: the Filters dialog's type, health, size and copies, the method list and
        // the search box together.
        [Fact]
        public void ResultFilterCombinesTheFiltersMethodAndSearch()
        {
            RecoveredFile photo = Row("beach.jpg", 3 << 20), thumb = Row("thumb.jpg", 1000), copy = Row("beach (2).jpg", 3 << 20, duplicateOf: "beach.jpg"),
                zeros = Row("clip.mp4", 5 << 20, health: "All zeros"), carved = Row("f0001.jpg", 2 << 20, "Deep scan");
            Func<ResultFilter, string> shown = filter => string.Join(",", new[] { photo, thumb, copy, zeros, carved }.Where(filter.Shows).Select(f => f.Name));
            Assert.Equal("beach.jpg,thumb.jpg,beach (2).jpg,clip.mp4,f0001.jpg", shown(new ResultFilter()));
            Assert.Equal("beach.jpg,beach (2).jpg,f0001.jpg", shown(new ResultFilter { Category = "Photos", MinimumMiB = 1 }));
            Assert.Equal("beach.jpg,f0001.jpg", shown(new ResultFilter { Category = "Photos", MinimumMiB = 1, HideDuplicates = true }));
            Assert.Equal("clip.mp4", shown(new ResultFilter { Health = "Issues only" }));
            Assert.Equal("beach.jpg,thumb.jpg,beach (2).jpg,f0001.jpg", shown(new ResultFilter { Health = "Hide empty / damaged" }));
            Assert.Equal("f0001.jpg", shown(new ResultFilter { Method = "Deep scan" }));
            Assert.Equal("beach.jpg,beach (2).jpg", shown(new ResultFilter { Search = " BEACH " }));
            // The record-smoke switches count on the content search's finds not being record based.
            Assert.True(photo.IsRecordBased);
            Assert.False(carved.IsRecordBased);
        }

        // The temperature card reads the sensor helper beside the App; without it the card says why.
        [Fact]
        public void TemperaturesAreReadThroughTheSensorHelper()
        {
            string folder = Programs.TempFolder(), sensors = Path.Combine(folder, "sensors.txt");
            File.WriteAllLines(sensors, new[] { "driver", "hardware|Cpu|Test CPU", "sensor|Temperature|CPU Package|55.5", "hardware|GpuNvidia|Test GPU", "sensor|Temperature|GPU Core|61" });
            var running = new List<Process>();
            TemperatureSnapshot read;
            Environment.SetEnvironmentVariable("ALLEZA_SENSORS", sensors);
            try { read = TemperatureHelper.Read(AppDomain.CurrentDomain.BaseDirectory, running.Add); }
            finally { Environment.SetEnvironmentVariable("ALLEZA_SENSORS", null); }
            Assert.Equal("", read.Error);
            Assert.Equal(55.5, read.Selected("CPU").Celsius, 3);
            Assert.Equal(61, read.Selected("GPU").Celsius, 3);
            Assert.True(read.Fresh(DateTime.UtcNow));
            // The helper is known while it runs, so closing the window can end it, and is let go after.
            Assert.Equal(2, running.Count);
            Assert.NotNull(running[0]);
            Assert.Null(running[1]);

            TemperatureSnapshot missing = TemperatureHelper.Read(folder, running.Add);
            Assert.Empty(missing.Readings);
            Assert.StartsWith("Unavailable", missing.Error);
            Assert.Equal(missing.Error, missing.Detail("GPU", DateTime.UtcNow));
        }

        // Ticked files are kept with the scan by their place in it, so a moved scan keeps them;
        // names outside the scan folder are never kept or read back.
        [Fact]
        public void SelectionIsKeptWithTheScanFolder()
        {
            string folder = Path.Combine(Programs.TempFolder(), "Scan-1"), moved = folder + "-moved";
            Directory.CreateDirectory(Path.Combine(folder, "named.1"));
            Assert.Empty(SelectionStore.Load(folder));
            SelectionStore.Save(folder, new[] { Path.Combine(folder, "named.1", "PIC.PNG"), Path.Combine(Path.GetTempPath(), "elsewhere.jpg") });
            File.AppendAllText(Path.Combine(folder, "selection.txt"), Path.Combine("..", "outside.jpg") + "\n");
            Directory.Move(folder, moved);
            HashSet<string> loaded = SelectionStore.Load(moved);
            Assert.Equal(new[] { Path.Combine(moved, "named.1", "PIC.PNG") }, loaded);
            Assert.Contains(Path.Combine(moved, "named.1", "pic.png"), loaded);
        }
    }
}
