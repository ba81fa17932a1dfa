// Stand-in for the sensor library LibreHardwareMonitorLib and the sensor hardware it reads: only the
// members SensorProbe calls. The devices, readings and driver state come from the text file named by
// the environment variable ALLEZA_SENSORS; with it unset there is no hardware and no driver.
// One line each, fields separated by '|':
//   driver                                  the PawnIO driver is installed
//   hardware|Cpu|Intel Core i7              a device (HardwareType name, device name)
//   sub|GpuNvidia|Second die                a device below the last hardware line
//   sensor|Temperature|CPU Package|55.5     a sensor of the last device (value empty: no value)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }
    public enum SensorType { Voltage, Clock, Temperature, Load, Fan }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    sealed class FileSensor : ISensor
    {
        public SensorType SensorType { get; set; }
        public string Name { get; set; }
        public float? Value { get; set; }
    }

    sealed class FileHardware : IHardware
    {
        internal readonly List<ISensor> sensors = new List<ISensor>();
        internal readonly List<IHardware> sub = new List<IHardware>();
        public HardwareType HardwareType { get; set; }
        public string Name { get; set; }
        public ISensor[] Sensors { get; private set; } = new ISensor[0];
        public IHardware[] SubHardware => sub.ToArray();
        // Readings become visible on Update, as the library's devices refresh their sensors there.
        public void Update() { Sensors = sensors.ToArray(); }
    }

    public class Computer
    {
        readonly List<IHardware> hardware = new List<IHardware>();
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware => hardware.AsReadOnly();

        public void Open()
        {
            hardware.Clear();
            FileHardware top = null, last = null;
            foreach (string[] f in SensorFile.Lines())
            {
                if (f[0] == "hardware" || f[0] == "sub")
                {
                    last = new FileHardware { HardwareType = (HardwareType)Enum.Parse(typeof(HardwareType), f[1]), Name = f[2] };
                    if (f[0] == "sub") top?.sub.Add(last);
                    else { top = Enabled(last.HardwareType) ? last : null; if (top != null) hardware.Add(top); }
                }
                else if (f[0] == "sensor" && last != null)
                    last.sensors.Add(new FileSensor { SensorType = (SensorType)Enum.Parse(typeof(SensorType), f[1]), Name = f[2], Value = f.Length > 3 && f[3].Length > 0 ? float.Parse(f[3], CultureInfo.InvariantCulture) : (float?)null });
            }
        }

        bool Enabled(HardwareType type) => type == HardwareType.Cpu ? IsCpuEnabled : type.ToString().StartsWith("Gpu") ? IsGpuEnabled : false;

        public void Close() { hardware.Clear(); }
    }

    static class SensorFile
    {
        internal static IEnumerable<string[]> Lines()
        {
            string path = Environment.GetEnvironmentVariable("ALLEZA_SENSORS");
            if (string.IsNullOrEmpty(path)) yield break;
            foreach (string line in File.ReadAllLines(path))
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) yield return line.Trim().Split('|');
        }
    }
}

namespace LibreHardwareMonitor.PawnIo
{
    public static class PawnIo
    {
        public static bool IsInstalled
        {
            get { foreach (string[] f in LibreHardwareMonitor.Hardware.SensorFile.Lines()) if (f[0] == "driver") return true; return false; }
        }
    }
}
