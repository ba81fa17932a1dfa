/*
 * Helpers for the tests. They find files next to the test assembly, create a new empty temporary
 * folder for each call, and run a built program under mono. The run returns the program's exit
 * code and everything it wrote to standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AlleZa.Tests
{
    /// Runs a program of the build the way a user starts it: mono with MONO_IOMAP=all.
    static class Programs
    {
        internal static string Bin(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        internal static string TempFolder()
        {
            // The GUID in "N" form is 32 hex digits without hyphens, which gives each call a
            // folder name of its own.
            string folder = Path.Combine(Path.GetTempPath(), "alleza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static (int Code, string Output) Run(string exe, string arguments, IDictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Bin(exe) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // These are applied after MONO_IOMAP, so a caller's entry with that key replaces it.
            if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                // Standard error is read only to drain it, and its text is thrown away.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
