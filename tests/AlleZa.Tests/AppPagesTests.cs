/*
 * Checks two pieces of App page logic without WPF. The Memory page's CSV history is written
 * through MemoryMonitor.Record, read back after ResetHistory, and cleared the way the page clears
 * it. The About page's backend name is given only when the engine's hash list pins the engine
 * file's hash.
 */
using System;
using System.IO;
using Xunit;

namespace AlleZa.Tests
{
    /// The logic under the App's overview pages (002) that runs without WPF.
    public class AppPagesTests
    {
        // The Memory page's history: a row a minute at most, read back from the file, and
        // "Clear history" as the page does it (header only, then ResetHistory).
        [Fact]
        public void MemoryHistoryFileIsWrittenReadBackAndCleared()
        {
            string file = Path.Combine(Paths.Logs, "MEMORY-HISTORY.csv");
            // Deleting the file and resetting with DateTime.MinValue leaves no rows and no last
            // update, so the first record is written.
            File.Delete(file);
            MemoryMonitor.ResetHistory(DateTime.MinValue);
            var start = new DateTime(2024, 3, 1, 10, 5, 0);
            // Percent rises by one per whole minute: 0 and 30 seconds give 40, and 120 seconds
            // gives 42.
            Action<int> record = seconds => MemoryMonitor.Record(new MemorySample { Time = start.AddSeconds(seconds), Percent = 40 + seconds / 60, Available = 1L << 30, Standby = 1L << 29, InUse = 3L << 30 });
            record(0); record(30); record(120);
            // The three lines are the header plus two rows. The 30-second sample falls within a
            // minute of the first and is not written, as the two records read back below show.
            Assert.Equal(3, File.ReadAllLines(file).Length);
            // A line that is not a record must be skipped when the file is read back.
            File.AppendAllText(file, "not a record\r\n");

            MemoryMonitor.ResetHistory(start.AddMinutes(2));
            Assert.Equal(2, MemoryMonitor.Records().Count);
            Assert.Equal(42, MemoryMonitor.Records()[1].Percent);
            Assert.Equal(1, MemoryMonitor.HistoryIndex(start.AddMinutes(1)));
            Assert.Equal(0, MemoryMonitor.CachedHistoryIndex(start.AddMinutes(40)));
            Assert.Equal(-1, MemoryMonitor.CachedHistoryIndex(start.AddHours(1)));

            DateTime last = MemoryMonitor.LastHistoryUpdate;
            SaveLog.SaveSilently(Paths.Logs, "MEMORY-HISTORY.csv", "Time,Used percent,Available bytes,Standby bytes,In use bytes\r\n");
            // Resetting with the last update kept, not with MinValue, leaves no rows, so
            // HistoryIndex for the first row's time is -1.
            MemoryMonitor.ResetHistory(last);
            Assert.Equal(-1, MemoryMonitor.HistoryIndex(start));
            // 150 seconds is within a minute of the kept last update at 120 seconds, so the file
            // stays header only; 240 seconds is two minutes later and adds a row.
            record(150);
            Assert.Single(File.ReadAllLines(file));
            record(240);
            Assert.Equal(2, File.ReadAllLines(file).Length);
        }

        // About names the backend only once engine\photorec_win.exe matches the hash pinned for it.
        [Fact]
        public void BackendIsNamedOnlyWhenItMatchesThePinnedHash()
        {
            string list = Path.Combine(Paths.Engine, "ALLEZA-HASHES.sha256"), engine = Path.Combine(Paths.Engine, "photorec_win.exe");
            try
            {
                File.Delete(list);
                Assert.Equal("Not listed", ReleaseIdentity.Marker);
                Assert.Equal("", ReleaseIdentity.Backend);
                File.WriteAllText(list, new string('0', 64) + " *photorec_win.exe\n");
                Assert.Equal("", ReleaseIdentity.Backend);
                File.WriteAllText(list, "ab *other.exe\n" + UpdateTrust.HashFile(engine).ToUpperInvariant() + " *photorec_win.exe\n");
                Assert.Equal("photorec_win.exe", ReleaseIdentity.Backend);
            }
            finally { File.Delete(list); }
        }
    }
}
