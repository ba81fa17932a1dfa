/*
 * Runs two small programs as separate processes. The boot launcher's self-test must exit with 0
 * and write a RESULT.txt that begins with "PASS:". The sensor probe reads a text file of hardware
 * and sensor lines, whose path is given in ALLEZA_SENSORS. It prints a TemperatureSnapshot as XML
 * on standard output, which the tests deserialize to check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace AlleZa.Tests
{
    public class BootLauncherTests
    {
        [Fact]
        public void SelfTestPassesAndWritesItsResult()
        {
            string folder = Programs.TempFolder();
            Assert.Equal(0, Programs.Run("ZALDAVO.BootLauncher.exe", "--self-test \"" + folder + "\"").Code);
            Assert.StartsWith("PASS:", File.ReadAllText(Path.Combine(folder, "RESULT.txt")));
        }
    }

    public class SensorProbeTests
    {
        /// <summary>
        /// Writes the given lines to a file, runs the probe on it, requires exit code 0 and
        /// deserializes its output.
        /// </summary>
        static TemperatureSnapshot Probe(params string[] lines)
        {
            string file = Path.Combine(Programs.TempFolder(), "sensors.txt");
            File.WriteAllLines(file, lines);
            var run = Programs.Run("AlleZa.SensorProbe.exe", "", new Dictionary<string, string> { ["ALLEZA_SENSORS"] = file });
            Assert.Equal(0, run.Code);
            return (TemperatureSnapshot)new XmlSerializer(typeof(TemperatureSnapshot)).Deserialize(new StringReader(run.Output));
        }

        /// <summary>
        /// Pipe-separated lines. A hardware line gives a kind and a name, and each sensor line
        /// after it gives a type, a name and a value.
        /// </summary>
        static readonly string[] Machine = {
            "hardware|Cpu|Test CPU", "sensor|Temperature|CPU Package|55.5", "sensor|Temperature|CPU TjMax distance|40",
            "hardware|GpuNvidia|Test GPU", "sensor|Temperature|GPU Core|61", "sensor|Temperature|GPU Hot Spot|180", "sensor|Load|GPU Core|20" };

        [Fact]
        public void CpuReadingsNeedTheDriverAndOutOfRangeValuesAreDropped()
        {
            var without = Probe(Machine);
            Assert.False(without.CpuDriverInstalled);
            // Without the driver line no CPU reading survives, "GPU Hot Spot" at 180 is dropped as
            // out of range, and the Load sensor is not a temperature reading.
            Assert.Equal(new[] { "GPU Core" }, without.Readings.Select(r => r.Sensor));
            Assert.Equal("CPU sensor driver needed · Sensor setup", without.Detail("CPU", without.ReadUtc));

            // A leading "driver" line sets the driver flag, and then "CPU Package" appears while
            // "CPU TjMax distance" still does not.
            var with = Probe(new[] { "driver" }.Concat(Machine).ToArray());
            Assert.True(with.CpuDriverInstalled);
            Assert.Equal(new[] { "CPU Package", "GPU Core" }, with.Readings.Select(r => r.Sensor));
            // Compared to three decimal places.
            Assert.Equal(55.5, with.Selected("CPU").Celsius, 3);
        }
    }
}
