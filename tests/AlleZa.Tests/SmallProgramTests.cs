extern alias launcher;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Xunit;
using LauncherChoice = launcher::AlleZa.BootChoice;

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

        // The launch.env block as the media builder's GRUB menu saves it.
        static string SavedBlock(string folder, string tool)
        {
            string file = Path.Combine(folder, "launch.env");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(("# GRUB Environment Block\nzaldavo_tool=" + tool + "\n").PadRight(1024, '#')));
            return file;
        }

        [Fact]
        public void ReadsTheBuildersV4DiskToolsChoiceOnce()
        {
            Assert.Equal("UEFI USB menu: signed-menu-v4-disk-tools", LauncherChoice.Record);
            string file = SavedBlock(Programs.TempFolder(), "disks");
            Assert.Equal("disks", LauncherChoice.Consume(file));
            Assert.Equal("picker", LauncherChoice.Consume(file));
        }

        [Fact]
        public void StillReadsAV3SticksFileManagerChoice()
        {
            Assert.Equal("UEFI USB menu: signed-menu-v3-file-manager", LauncherChoice.PreviousRecord);
            Assert.Equal("files", LauncherChoice.Consume(SavedBlock(Programs.TempFolder(), "files")));
        }
    }

    public class SensorProbeTests
    {
        static TemperatureSnapshot Probe(params string[] lines)
        {
            string file = Path.Combine(Programs.TempFolder(), "sensors.txt");
            File.WriteAllLines(file, lines);
            var run = Programs.Run("AlleZa.SensorProbe.exe", "", new Dictionary<string, string> { ["ALLEZA_SENSORS"] = file });
            Assert.Equal(0, run.Code);
            return (TemperatureSnapshot)new XmlSerializer(typeof(TemperatureSnapshot)).Deserialize(new StringReader(run.Output));
        }

        static readonly string[] Machine = {
            "hardware|Cpu|Test CPU", "sensor|Temperature|CPU Package|55.5", "sensor|Temperature|CPU TjMax distance|40",
            "hardware|GpuNvidia|Test GPU", "sensor|Temperature|GPU Core|61", "sensor|Temperature|GPU Hot Spot|180", "sensor|Load|GPU Core|20" };

        [Fact]
        public void CpuReadingsNeedTheDriverAndOutOfRangeValuesAreDropped()
        {
            var without = Probe(Machine);
            Assert.False(without.CpuDriverInstalled);
            Assert.Equal(new[] { "GPU Core" }, without.Readings.Select(r => r.Sensor));
            Assert.Equal("CPU sensor driver needed · Sensor setup", without.Detail("CPU", without.ReadUtc));

            var with = Probe(new[] { "driver" }.Concat(Machine).ToArray());
            Assert.True(with.CpuDriverInstalled);
            Assert.Equal(new[] { "CPU Package", "GPU Core" }, with.Readings.Select(r => r.Sensor));
            Assert.Equal(55.5, with.Selected("CPU").Celsius, 3);
        }
    }
}
