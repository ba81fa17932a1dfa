/*
 * Opens a LibreHardwareMonitor computer with CPU and GPU monitoring, recursively collects filtered
 * temperature readings into a snapshot, and writes it as XML to standard output. The snapshot's
 * helpers pick one reading per kind: for each device, the best-ranked sensor (ties go to the
 * higher temperature), then the hottest of those devices. Display text also requires the read time
 * to be recent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using AlleZa;

namespace AlleZa
{
    public sealed class TemperatureReading
    {
        public string Kind;
        public string Device;
        public string Sensor;
        public double Celsius;
    }

    public sealed class TemperatureSnapshot
    {
        public DateTime ReadUtc;
        public bool CpuDriverInstalled;
        public string Error = "";
        public List<TemperatureReading> Readings = new List<TemperatureReading>();

        /// <summary>
        /// Rejects NaN, infinities and anything outside -20 to 150 °C.
        /// </summary>
        public static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= -20 && value <= 150; }
        /// <summary>
        /// A default ReadUtc is never fresh. A read at 12:00:00 is fresh until just before
        /// 12:00:45, and a stamp more than 5 seconds ahead of now is rejected.
        /// </summary>
        public bool Fresh(DateTime now) { return ReadUtc != default(DateTime) && ReadUtc <= now.AddSeconds(5) && now - ReadUtc < TimeSpan.FromSeconds(45); }
        /// <summary>
        /// A lower rank is preferred. "CPU Package" gets 0, "Core Max" 2 because it is tested
        /// before plain "core", and "Core #1" 3. GPU names must match "gpu core" or "gpu
        /// temperature" exactly to get 0.
        /// </summary>
        public static int Rank(TemperatureReading r) {
            var s = (r.Sensor ?? "").ToLowerInvariant();
            if (r.Kind == "CPU") return s.Contains("tctl/tdie") || s.Contains("package") ? 0 : s.Contains("tdie") ? 1 : s.Contains("core max") ? 2 : s.Contains("core") ? 3 : 4;
            return s == "gpu core" || s == "gpu temperature" ? 0 : s.Contains("hot spot") || s.Contains("hotspot") ? 2 : 3;
        }
        /// <summary>
        /// Example: a GPU with Core 60 and Hot Spot 70 yields 60 by rank, and a second GPU at 65
        /// wins overall.
        /// </summary>
        public TemperatureReading Selected(string kind) { return Readings.Where(x => x.Kind == kind && Valid(x.Celsius)).GroupBy(x => x.Device).Select(g => g.OrderBy(Rank).ThenByDescending(x => x.Celsius).First()).OrderByDescending(x => x.Celsius).FirstOrDefault(); }
        public string Display(string kind, DateTime now) { if (!Fresh(now)) return "Unavailable"; var r = Selected(kind); return r == null ? "Unavailable" : r.Celsius.ToString("F1", CultureInfo.CurrentCulture) + " °C"; }
        /// <summary>
        /// A stored Error takes precedence over the missing-driver hint.
        /// </summary>
        public string Detail(string kind, DateTime now) { if (!Fresh(now)) return "No recent sensor reading"; var r = Selected(kind); return r == null ? (!string.IsNullOrEmpty(Error) ? Error : kind == "CPU" && !CpuDriverInstalled ? "CPU sensor driver needed · Sensor setup" : "No supported temperature sensor reported") : r.Device + " · " + r.Sensor + (Readings.Where(x=>x.Kind==kind).Select(x=>x.Device).Distinct().Count()>1 ? " · hottest device" : ""); }
    }
}

public static class SensorProbe
{
    private static void Collect(IHardware hardware, TemperatureSnapshot result)
    {
        hardware.Update();
        var kind = hardware.HardwareType == HardwareType.Cpu ? "CPU" : hardware.HardwareType.ToString().StartsWith("Gpu") ? "GPU" : null;
        if (kind != null) foreach (var sensor in hardware.Sensors.Where(x => x.SensorType == SensorType.Temperature && x.Value.HasValue)) {
            var n = sensor.Name.ToLowerInvariant();
            // Drops margin and limit sensors, plus CPU or GPU sensors whose names lack any
            // accepted keyword.
            if (n.Contains("distance") || n.Contains("tjmax") || n.Contains("critical") || (kind == "CPU" && !n.Contains("core") && !n.Contains("package") && !n.Contains("tdie") && !n.Contains("tctl")) || (kind == "GPU" && !n.Contains("core") && !n.Contains("temperature") && !n.Contains("hot spot") && !n.Contains("hotspot"))) continue;
            // All CPU readings are skipped unless the driver flag was set, so Main must set it
            // before calling Collect.
            var c = sensor.Value.Value; if (kind == "CPU" && (!result.CpuDriverInstalled || c <= 0)) continue; if (!TemperatureSnapshot.Valid(c)) continue;
            result.Readings.Add(new TemperatureReading { Kind = kind, Device = hardware.Name, Sensor = sensor.Name, Celsius = c });
        }
        foreach (var sub in hardware.SubHardware) Collect(sub, result);
    }

    public static int Main()
    {
        var result = new TemperatureSnapshot(); Computer computer = null;
        try
        {
            result.CpuDriverInstalled = PawnIo.IsInstalled;
            computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            computer.Open(); System.Threading.Thread.Sleep(250);
            // A failing device does not stop the loop, and each later failure overwrites Error.
            foreach (var h in computer.Hardware) try { Collect(h, result); } catch (Exception ex) { result.Error = "Sensor query failed: " + ex.GetType().Name; }
        }
        catch (Exception ex) { result.Error = "Sensor provider unavailable: " + ex.GetType().Name; }
        finally { if (computer != null) try { computer.Close(); } catch { } }
        // The timestamp is set even after a failure, so the Error text stays fresh for display.
        result.ReadUtc = DateTime.UtcNow;
        // Output is always XML and the exit code is always 0; failures appear only in Error.
        new XmlSerializer(typeof(TemperatureSnapshot)).Serialize(Console.Out, result);
        return 0;
    }
}
