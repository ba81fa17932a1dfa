using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace AlleZa
{
    /// <summary>
    /// One memory reading: when, the percent of RAM in use and the byte counts the history file
    /// keeps. Recorded is false for a graph cell that shows the live estimate instead of a record.
    /// </summary>
    internal sealed class MemorySample
    {
        public DateTime Time; public double Percent; public long Available, Standby, InUse;
        public bool Recorded = true;
    }

    /// <summary>
    /// One reading of the physical memory figures the Memory page shows.
    /// </summary>
    internal sealed class MemoryDetails
    {
        public long Total, Available, Standby, CommitLimit, CommitAvailable, Committed, PagedPool, NonPagedPool, PagedAllocations, NonPagedAllocations, Faults;
    }

    /// <summary>
    /// Physical memory for the Memory page: GlobalMemoryStatusEx, the Windows memory performance
    /// counters and the installed modules, and the history kept in Paths.Logs\MEMORY-HISTORY.csv
    /// (at most one row a minute while the page is open).
    /// </summary>
    internal static class MemoryMonitor
    {
        internal const string Header = "Time,Used percent,Available bytes,Standby bytes,In use bytes\r\n";
        static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        static List<MemorySample> history;
        static MemoryDetails last; static DateTime lastRead;
        static BigInteger clock;
        static readonly Lazy<long[]> hardware = new Lazy<long[]>(ReadHardware);

        internal static DateTime LastHistoryUpdate { get; private set; }
        static string HistoryFile { get { return Path.Combine(Paths.Logs, "MEMORY-HISTORY.csv"); } }

        /// <summary>
        /// Readings are kept for two seconds, as one page build asks for many figures at once.
        /// </summary>
        internal static MemoryDetails Details()
        {
            if (last != null && DateTime.UtcNow - lastRead < TimeSpan.FromSeconds(2)) return last;
            var status = new SafeNativeMethods.MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.MemoryStatus)) };
            if (!SafeNativeMethods.GlobalMemoryStatusEx(ref status)) throw new Win32Exception();
            var d = new MemoryDetails { Total = (long)status.TotalPhys, Available = (long)status.AvailPhys, CommitLimit = (long)status.TotalPageFile, CommitAvailable = (long)status.AvailPageFile };
            d.Committed = d.CommitLimit - d.CommitAvailable;
            try
            {
                using (var query = new ManagementObjectSearcher("SELECT StandbyCacheCoreBytes,StandbyCacheNormalPriorityBytes,StandbyCacheReserveBytes,PoolPagedBytes,PoolNonpagedBytes,PoolPagedAllocs,PoolNonpagedAllocs,PageFaultsPersec FROM Win32_PerfFormattedData_PerfOS_Memory"))
                using (var found = query.Get())
                    foreach (ManagementObject row in found)
                        using (row)
                        {
                            Func<string, long> value = name => Convert.ToInt64(row[name] ?? 0L);
                            d.Standby = value("StandbyCacheCoreBytes") + value("StandbyCacheNormalPriorityBytes") + value("StandbyCacheReserveBytes");
                            d.PagedPool = value("PoolPagedBytes"); d.NonPagedPool = value("PoolNonpagedBytes");
                            d.PagedAllocations = value("PoolPagedAllocs"); d.NonPagedAllocations = value("PoolNonpagedAllocs");
                            d.Faults = value("PageFaultsPersec");
                        }
            }
            catch (Exception) { }
            last = d; lastRead = DateTime.UtcNow;
            return d;
        }

        /// <summary>
        /// Installed bytes, the module speed in MT/s and the processor's L2 plus L3 cache in bytes,
        /// read once; 0 where Windows reports none.
        /// </summary>
        static long[] ReadHardware()
        {
            var result = new long[3];
            try
            {
                using (var query = new ManagementObjectSearcher("SELECT Capacity,Speed FROM Win32_PhysicalMemory"))
                using (var found = query.Get())
                    foreach (ManagementObject row in found)
                        using (row) { result[0] += Convert.ToInt64(row["Capacity"] ?? 0L); result[1] = Math.Max(result[1], Convert.ToInt64(row["Speed"] ?? 0L)); }
                using (var query = new ManagementObjectSearcher("SELECT L2CacheSize,L3CacheSize FROM Win32_Processor"))
                using (var found = query.Get())
                    foreach (ManagementObject row in found)
                        using (row) result[2] += (Convert.ToInt64(row["L2CacheSize"] ?? 0L) + Convert.ToInt64(row["L3CacheSize"] ?? 0L)) * 1024;
            }
            catch (Exception) { }
            return result;
        }

        internal static double Pressure() { return Percent(Details()); }
        static double Percent(MemoryDetails d) { return d.Total <= 0 ? 0 : 100.0 * (d.Total - d.Available) / d.Total; }
        internal static long StandbyBytes() { return Details().Standby; }
        internal static string SizeText(long bytes) { return Format.Bytes(bytes); }
        static string Count(long value) { return value.ToString("#,0", CultureInfo.CurrentCulture); }

        /// <summary>
        /// Below 60 % in use is low, below 85 % moderate, and above that high.
        /// </summary>
        static string Level(double percent) { return percent < 60 ? "Low" : percent < 85 ? "Moderate" : "High"; }
        internal static Brush LevelBrush(double percent) { return ToolkitDesign.Brush(percent < 60 ? "#54D6B1" : percent < 85 ? "#F9D18A" : "#FFABAB"); }
        internal static Brush PressureBrush() { return LevelBrush(Pressure()); }
        internal static string HealthText() { double p = Pressure(); return Level(p) + " · " + p.ToString("0") + " % in use"; }
        internal static string StatusText()
        {
            double p = Pressure();
            return p < 60 ? "Memory pressure is low. Windows has room for more programs."
                : p < 85 ? "Memory pressure is moderate. Windows may trim standby memory to make room."
                : "Memory pressure is high. Close programs you do not need; Windows is using the pagefile.";
        }
        internal static string UsageText() { var d = Details(); return SizeText(d.Total - d.Available) + " of " + SizeText(d.Total) + " in use"; }
        internal static string CommitText() { var d = Details(); return SizeText(d.Committed) + " of " + SizeText(d.CommitLimit); }
        internal static string VirtualText() { var d = Details(); return SizeText(d.CommitAvailable) + " available of " + SizeText(d.CommitLimit); }
        /// <summary>
        /// The commit limit is RAM plus pagefiles, so the difference is the pagefile size.
        /// </summary>
        internal static string PageFileText() { var d = Details(); return SizeText(Math.Max(0, d.CommitLimit - d.Total)); }
        internal static string SpeedText() { return hardware.Value[1] > 0 ? hardware.Value[1] + " MT/s" : "Not reported"; }
        internal static string ReservedText() { return hardware.Value[0] > 0 ? SizeText(Math.Max(0, hardware.Value[0] - Details().Total)) : "Not reported"; }
        internal static string CacheText() { return hardware.Value[2] > 0 ? SizeText(hardware.Value[2]) : "Not reported"; }
        internal static string PagedText() { return SizeText(Details().PagedPool); }
        internal static string NonPagedText() { return SizeText(Details().NonPagedPool); }
        internal static string PagedObjectText() { return Count(Details().PagedAllocations); }
        internal static string NonPagedObjectText() { return Count(Details().NonPagedAllocations); }
        internal static string FaultText() { return Count(Details().Faults) + " per second"; }

        /// <summary>
        /// The programs using the most memory now, by working set, one row per program name.
        /// </summary>
        internal static List<MemoryProcessList.User> MemoryUsers()
        {
            // Plain loops: a lambda naming the WPF row type would tie this class's lambdas to WPF.
            var totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (Process process in Process.GetProcesses())
                using (process) { long bytes; totals.TryGetValue(process.ProcessName, out bytes); totals[process.ProcessName] = bytes + process.WorkingSet64; }
            var users = new List<MemoryProcessList.User>();
            foreach (var total in totals.OrderByDescending(x => x.Value).Take(10)) users.Add(new MemoryProcessList.User(total.Key, total.Value));
            return users;
        }

        internal static BigInteger ClockFrequency() { return clock; }
        internal static void RememberClockFrequency(BigInteger frequency) { clock = frequency; }

        /// <summary>
        /// Processor cycles per second on this thread, measured over about 50 ms of the
        /// performance counter whose frequency is given; null without a frequency or a counter.
        /// </summary>
        internal static double? CurrentCyclesPerSecond(BigInteger frequency)
        {
            if (frequency <= 0) return null;
            try
            {
                IntPtr thread = SafeNativeMethods.GetCurrentThread();
                ulong cycles0, cycles1; long start, now;
                if (!SafeNativeMethods.QueryThreadCycleTime(thread, out cycles0) || !SafeNativeMethods.QueryPerformanceCounter(out start)) return null;
                long ticks = (long)(frequency / 20);
                do SafeNativeMethods.QueryPerformanceCounter(out now); while (now - start < ticks);
                if (!SafeNativeMethods.QueryThreadCycleTime(thread, out cycles1)) return null;
                return (cycles1 - cycles0) * (double)frequency / (now - start);
            }
            catch (Exception) { return null; }
        }

        static List<MemorySample> History()
        {
            if (history != null) return history;
            history = new List<MemorySample>();
            if (!File.Exists(HistoryFile)) return history;
            foreach (string line in File.ReadAllLines(HistoryFile).Skip(1))
            {
                string[] cell = line.Split(',');
                DateTime time; double percent; long available, standby, inUse;
                // A line that does not parse is left out rather than stopping the page.
                if (cell.Length == 5 && DateTime.TryParseExact(cell[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                    && double.TryParse(cell[1], NumberStyles.Float, CultureInfo.InvariantCulture, out percent) && long.TryParse(cell[2], out available)
                    && long.TryParse(cell[3], out standby) && long.TryParse(cell[4], out inUse))
                    history.Add(new MemorySample { Time = time, Percent = percent, Available = available, Standby = standby, InUse = inUse });
            }
            history.Sort((a, b) => a.Time.CompareTo(b.Time));
            if (history.Count > 0) LastHistoryUpdate = history[history.Count - 1].Time;
            return history;
        }

        internal static IReadOnlyList<MemorySample> Records() { return History(); }

        /// <summary>
        /// Adds the reading to the history file unless the last row is less than a minute old.
        /// </summary>
        internal static void Record(MemorySample sample)
        {
            History();
            if (sample.Time - LastHistoryUpdate < Interval) return;
            string row = sample.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," + sample.Percent.ToString("0.0", CultureInfo.InvariantCulture)
                + "," + sample.Available + "," + sample.Standby + "," + sample.InUse + "\r\n";
            File.AppendAllText(HistoryFile, (File.Exists(HistoryFile) ? "" : Header) + row);
            history.Add(sample); LastHistoryUpdate = sample.Time;
        }

        /// <summary>
        /// Records the current reading, then gives the last 24 hours as one cell an hour: the mean
        /// of the hour's records, or the live estimate (Recorded false) for an hour without any.
        /// </summary>
        internal static List<MemorySample> PressureHistory()
        {
            var d = Details(); double now = Percent(d);
            Record(new MemorySample { Time = DateTime.Now, Percent = now, Available = d.Available, Standby = d.Standby, InUse = d.Total - d.Available });
            var hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
            var cells = new List<MemorySample>();
            for (int i = 23; i >= 0; i--)
            {
                DateTime start = hour.AddHours(-i);
                var records = History().Where(x => x.Time >= start && x.Time < start.AddHours(1)).ToList();
                cells.Add(records.Count > 0 ? new MemorySample { Time = start, Percent = records.Average(x => x.Percent) }
                    : new MemorySample { Time = start, Percent = now, Recorded = false });
            }
            return cells;
        }

        /// <summary>
        /// Index of the first record at or after the time; -1 when there is none.
        /// </summary>
        internal static int HistoryIndex(DateTime time) { return History().FindIndex(x => x.Time >= time); }

        /// <summary>
        /// Index of the first record in the hour that holds the time; -1 when that hour has none.
        /// </summary>
        internal static int CachedHistoryIndex(DateTime time)
        {
            var start = time.Date.AddHours(time.Hour);
            return History().FindIndex(x => x.Time >= start && x.Time < start.AddHours(1));
        }

        /// <summary>
        /// Forgets the history read so far, after its file was cleared; it is read again from the
        /// file when next needed. The given time of the last row is kept, so the next row waits its
        /// normal interval.
        /// </summary>
        internal static void ResetHistory(DateTime lastUpdate)
        {
            history = null;
            LastHistoryUpdate = lastUpdate;
        }
    }

    /// <summary>
    /// The Memory pages now open, by their process list: a page adds its list when it is shown and
    /// removes it when it unloads.
    /// </summary>
    internal static class MemoryProcesses
    {
        static readonly List<MemoryProcessList> open = new List<MemoryProcessList>();
        internal static void Add(MemoryProcessList list) { open.Add(list); }
        internal static void Remove(MemoryProcessList list) { open.Remove(list); }
    }

    internal static class SafeNativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct MemoryStatus
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        [DllImport("kernel32.dll")] internal static extern bool QueryPerformanceFrequency(out long frequency);
        [DllImport("kernel32.dll")] internal static extern bool QueryPerformanceCounter(out long count);
        [DllImport("kernel32.dll")] internal static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] internal static extern bool QueryThreadCycleTime(IntPtr thread, out ulong cycles);

        /// <summary>
        /// Ticks per second of the high-resolution performance counter.
        /// </summary>
        internal static long FrequencyCounter()
        {
            long frequency;
            if (!QueryPerformanceFrequency(out frequency)) throw new Win32Exception();
            return frequency;
        }
    }
}
