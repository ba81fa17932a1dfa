using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace AlleZa
{
    /// <summary>
    /// Runs the sensor helper beside the toolkit and reads the TemperatureSnapshot it prints as XML.
    /// The helper needs no window and reads the sensors only while it runs.
    /// </summary>
    internal static class TemperatureHelper
    {
        /// <summary>
        /// running receives the helper's process while it runs, then null. Any failure gives a
        /// snapshot without readings whose Error starts with "Unavailable".
        /// </summary>
        internal static TemperatureSnapshot Read(string directory, Action<Process> running)
        {
            string helper = Path.Combine(directory, "AlleZa.SensorProbe.exe");
            if (!File.Exists(helper)) return Unavailable("the sensor helper AlleZa.SensorProbe.exe is missing.");
            var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WorkingDirectory = directory };
            try
            {
                using (Process process = Process.Start(start))
                {
                    running(process);
                    try
                    {
                        Task<string> output = process.StandardOutput.ReadToEndAsync();
                        // Opening the sensors takes about a second; a helper that hangs is ended.
                        if (!process.WaitForExit(20000))
                        {
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            return Unavailable("the sensor helper did not answer.");
                        }
                        using (var reader = new StringReader(output.Result))
                            return (TemperatureSnapshot)new XmlSerializer(typeof(TemperatureSnapshot)).Deserialize(reader);
                    }
                    finally { running(null); }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is Win32Exception || ex is InvalidOperationException)
            {
                return Unavailable("the sensor helper could not report (" + (ex.InnerException ?? ex).Message + ").");
            }
        }

        /// <summary>
        /// Stamped now, so the card says why instead of waiting, and the next read follows the
        /// usual 15 seconds later.
        /// </summary>
        static TemperatureSnapshot Unavailable(string reason)
        {
            return new TemperatureSnapshot { ReadUtc = DateTime.UtcNow, Error = "Unavailable: " + reason };
        }
    }
}
