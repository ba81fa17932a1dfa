/*
 * Installs the CPU sensor driver on demand before temperatures are read, and reports the outcome
 * through sensorSetupMessage and DisplayTemperatures. sensorInstalling keeps a second install from
 * starting while one runs, and sensorRestartNeeded blocks further attempts once the installer has
 * asked for a reboot. When the driver is already present, the method only refreshes the readings.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AlleZa
{
    public sealed partial class App
    {
        async Task LoadLatestTemperatureAsync(object sender, EventArgs e)
        {
            if (sensorInstalling || sensorRestartNeeded) return;
            if (temperatures.CpuDriverInstalled)
            {
                sensorSetupMessage = null;
                await RefreshTemperatures();
                return;
            }
            // Set before the first await so that a call arriving during the install returns at the
            // guard above; finally clears it on every exit, including the early return after a
            // failed installer run.
            sensorInstalling = true;
            sensorSetupMessage = "Installing the CPU sensor driver on this PC…";
            DisplayTemperatures(temperatures);
            try
            {
                while (temperatureBusy) await Task.Delay(100);   // wait for a live read to finish
                var installer = VerifiedSensorInstaller(appDirectory);
                int result = await Task.Run(delegate { return RunSensorInstaller(installer); });
                sensorSetupMessage = SensorInstallResult(result);
                // 3010 is the Windows code for success that needs a restart; it is also non-zero,
                // so the method returns before reading temperatures.
                sensorRestartNeeded = result == 3010;
                if (result != 0) return;
                await RefreshTemperatures();
                sensorSetupMessage = temperatures.CpuDriverInstalled
                    ? (temperatures.Selected("CPU") != null
                        ? "CPU sensors enabled. Temperatures refresh automatically."
                        : "Sensor driver installed; this hardware did not report a CPU temperature.")
                    : "Sensor setup finished. Close and reopen MELRORIA to load the new sensor driver.";
            }
            catch (Win32Exception inner)
            {
                // 1223 is the Windows code for an operation cancelled by the user; other start
                // failures show the exception text.
                sensorSetupMessage = inner.NativeErrorCode == 1223
                    ? "Sensor setup was cancelled. You can try again when ready."
                    : "Sensor setup could not start: " + inner.Message;
            }
            catch (Exception inner) { sensorSetupMessage = inner.Message; }
            finally { sensorInstalling = false; DisplayTemperatures(temperatures); }
        }
    }
}
