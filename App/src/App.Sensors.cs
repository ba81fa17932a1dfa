using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace AlleZa
{
    // The overview's temperature card, read through the sensor helper AlleZa.SensorProbe.exe.
    public sealed partial class App
    {
        Button sensorSetupButton;
        // The latest bound card; ViewTick also reads while it shows.
        StackPanel temperatureCopy;
        bool sensorInstalling, sensorRestartNeeded;
        string sensorSetupMessage;

        /// <summary>
        /// The card shows the latest snapshot. The first card built, the overview's, takes each
        /// reading; a later one, such as the Windows page's Temperatures panel, is bound to it.
        /// </summary>
        Border BuildTemperatures()
        {
            var stack = new StackPanel();
            var header = new DockPanel();
            var button = new Button { Content = "Enable sensors", Padding = new Thickness(12, 5, 12, 5) };
            ToolkitDesign.Secondary(button);
            button.Click += SensorButtonClick;
            DockPanel.SetDock(button, Dock.Right);
            header.Children.Add(button);
            header.Children.Add(new TextBlock { Text = "TEMPERATURES", FontSize = 10, Foreground = ToolkitDesign.Muted, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(header);
            var readings = new UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
            stack.Children.Add(readings);
            // Columns are added in call order. With two columns, CPU sits on the left and GPU on
            // the right in one row.
            TextBlock Reading(string kind, out TextBlock sensor)
            {
                var column = new StackPanel();
                column.Children.Add(new TextBlock { Text = kind, FontSize = 11, Foreground = ToolkitDesign.Muted });
                var value = new TextBlock { FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
                column.Children.Add(value);
                sensor = new TextBlock { FontSize = 11, Foreground = ToolkitDesign.Muted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 12, 0) };
                column.Children.Add(sensor);
                readings.Children.Add(column);
                return value;
            }
            TextBlock cpu = Reading("CPU", out TextBlock cpuDetail), gpu = Reading("GPU", out TextBlock gpuDetail);
            var time = new TextBlock { FontSize = 10, Foreground = ToolkitDesign.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            stack.Children.Add(time);
            // Only the first card built keeps its blocks in the fields, and every later card reads
            // them through bindings.
            if (cpuTemperature == null)
            {
                cpuTemperature = cpu; gpuTemperature = gpu; cpuSensor = cpuDetail; gpuSensor = gpuDetail; sensorTime = time; sensorSetupButton = button;
                // Fills the new card at once from the last snapshot instead of waiting for the
                // next reading.
                DisplayTemperatures(temperatures);
            }
            else
            {
                // Each binding's path is the property's own name, so TextProperty gives "Text".
                // OneWay means a copy never writes back to the first card.
                foreach (var (copy, first) in new[] { (cpu, cpuTemperature), (gpu, gpuTemperature), (cpuDetail, cpuSensor), (gpuDetail, gpuSensor), (time, sensorTime) })
                    foreach (DependencyProperty property in new[] { TextBlock.TextProperty, TextBlock.ForegroundProperty, FrameworkElement.ToolTipProperty })
                        copy.SetBinding(property, new Binding(property.Name) { Source = first, Mode = BindingMode.OneWay });
                foreach (DependencyProperty property in new[] { ContentControl.ContentProperty, UIElement.IsEnabledProperty, FrameworkElement.ToolTipProperty })
                    button.SetBinding(property, new Binding(property.Name) { Source = sensorSetupButton, Mode = BindingMode.OneWay });
                // Each later card replaces this field, so only the newest copy is kept.
                temperatureCopy = stack;
            }
            Border card = ToolkitDesign.Card(stack, new Thickness(16, 15, 16, 15));
            card.Margin = new Thickness(0, 14, 0, 0);
            return card;
        }

        /// <summary>
        /// The card's tick runs each second, so a reading dims once it is stale; ViewTick reads
        /// the sensors again every 15 seconds while a card shows.
        /// </summary>
        void StartTemperatures()
        {
            // This guard keeps one timer and one Closed handler however often the method is
            // called.
            if (temperatureTimer != null) return;
            temperatureTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            temperatureTimer.Tick += ViewTick;
            window.Closed += (s, e) =>
            {
                temperatureClosed = true;
                temperatureTimer.Stop();
                // A helper still reading is ended with the window.
                Process running = temperatureProcess;
                // Kill throws InvalidOperationException when the process has already exited and
                // Win32Exception when it cannot be ended. The window is closing either way, so
                // both are ignored.
                if (running != null) try { running.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
            };
            temperatureTimer.Start();
        }

        TemperatureSnapshot ReadTemperatures()
        {
            // The callback records the started helper so the Closed handler can end it.
            return TemperatureHelper.Read(appDirectory, process => temperatureProcess = process);
        }
    }
}
