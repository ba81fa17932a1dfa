/*
 * Launches toolkit tools from the App class as pages. The drive picker reads physical drives on a
 * worker thread and opens a SMART report for the chosen drive. The Apple Drive Reader is a Windows
 * Forms form hosted inside a WPF page, with a small session object that ties the lifetimes of the
 * form, its host and the page together. Disk Tools can hand a selected image over to Data
 * Recovery, unless RecoveryWorkRunning shows that a scan, copy or content check is still in
 * progress. Each launcher returns early when ActivateToolkitTool returns true or CanSwitchTools
 * returns false. The sensor button handler either installs the driver or refreshes the temperature
 * readings.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Management;
using System.Media;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Net.Http;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Threading;
using InputKeyboard = System.Windows.Input.Keyboard;
using InputKey = System.Windows.Input.Key;
using InputKeyEventArgs = System.Windows.Input.KeyEventArgs;
using InputModifierKeys = System.Windows.Input.ModifierKeys;
using InputMouse = System.Windows.Input.Mouse;
using InputMouseButton = System.Windows.Input.MouseButton;
using InputMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using InputMouseButtonState = System.Windows.Input.MouseButtonState;
using InputMouseEventArgs = System.Windows.Input.MouseEventArgs;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using WindowHorizontalAlignment = System.Windows.HorizontalAlignment;
using WindowVerticalAlignment = System.Windows.VerticalAlignment;
using WindowResizeMode = System.Windows.ResizeMode;
using WindowVisibility = System.Windows.Visibility;
using WindowImageSource = System.Windows.Media.ImageSource;
using WindowMessageBox = System.Windows.MessageBox;
using WindowMessageBoxButton = System.Windows.MessageBoxButton;
using WindowMessageBoxImage = System.Windows.MessageBoxImage;
using WindowMessageBoxResult = System.Windows.MessageBoxResult;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using GridLength = System.Windows.GridLength;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using UserControl = System.Windows.Controls.UserControl;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using FocusNavigationDirection = System.Windows.Input.FocusNavigationDirection;
using Style = System.Windows.Style;
using Setter = System.Windows.Setter;
using Binding = System.Windows.Data.Binding;
using BindingOperations = System.Windows.Data.BindingOperations;
using DataTemplate = System.Windows.DataTemplate;
using Condition = System.Windows.Condition;
using MultiTrigger = System.Windows.MultiTrigger;
using Trigger = System.Windows.Trigger;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using VerticalAlignment = System.Windows.VerticalAlignment;
using TextBlock = System.Windows.Controls.TextBlock;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using TextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using System.Windows.Media.TextFormatting;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using CheckState = System.Windows.Forms.CheckState;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Process = System.Diagnostics.Process;

namespace AlleZa {
    public sealed partial class App {
        /// <summary>
        /// Opens the drive-health picker, or returns to it when it is already open.
        /// </summary>
        async void OpenDriveHealth() {
            // On first entry the picker opens only if the tool is not already active
            // (ActivateToolkitTool returns false) and CanSwitchTools allows it; otherwise
            // the method ends without showing anything.
            if (ActivateToolkitTool("Drive Health") || !CanSwitchTools()) return;
            // Set by the Closed handler and checked after the asynchronous drive read, so a result
            // or error that arrives after the user cancels never touches controls of a closed
            // window.
            bool closed;
            var dialogWindow = new ToolkitPageWindow();
            dialogWindow.Title = "Choose a drive · Drive Health";
            dialogWindow.Width = 720.0;
            dialogWindow.Height = 450.0;
            dialogWindow.MinWidth = 550.0;
            dialogWindow.MinHeight = 340.0;
            dialogWindow.Owner = window;
            dialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            App.StyleDialog(dialogWindow, window);
            var layoutPanel = new DockPanel();
            layoutPanel.Margin = new Thickness(24.0);
            dialogWindow.Content = layoutPanel;
            var header = BrandIdentity.Header("Drive Health");
            DockPanel.SetDock(header, Dock.Top);
            layoutPanel.Children.Add(header);
            var hintText = new TextBlock();
            hintText.Text = "Reading physical drives…";
            hintText.Foreground = ToolkitDesign.Muted;
            hintText.Margin = new Thickness(0.0, 0.0, 0.0, 14.0);
            hintText.TextWrapping = TextWrapping.Wrap;
            DockPanel.SetDock(hintText, Dock.Top);
            layoutPanel.Children.Add(hintText);
            var buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = WindowHorizontalAlignment.Right;
            buttonPanel.Margin = new Thickness(0.0, 16.0, 0.0, 0.0);
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            layoutPanel.Children.Add(buttonPanel);
            var cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            cancelButton.Click += (s, e) => dialogWindow.Close();
            buttonPanel.Children.Add(cancelButton);
            var openButton = new Button();
            openButton.Content = "Read drive health";
            // The button stays disabled until the selection handler below sees a RecoverySource,
            // so the report cannot be requested before the list is filled.
            openButton.IsEnabled = false;
            ToolkitDesign.Accent(openButton, false);
            buttonPanel.Children.Add(openButton);
            var deviceList = new ListBox();
            // Each item is shown by its Label property rather than by ToString.
            deviceList.DisplayMemberPath = "Label";
            layoutPanel.Children.Add(deviceList);
            // Clearing the selection, or selecting anything that is not a RecoverySource, disables
            // the button again.
            deviceList.SelectionChanged += (s, e) => openButton.IsEnabled = deviceList.SelectedItem is RecoverySource;
            // The chosen drive's report opens as the Drive Health page in place of the picker.
            openButton.Click += async (s, e) => {
                // The null check guards the click even though the button's enabled state already
                // tracks the selection.
                var device = deviceList.SelectedItem as RecoverySource;
                if (device == null) return;
                // The picker closes first, so the report page replaces it rather than opening on
                // top of it.
                dialogWindow.Close();
                await new SmartWindow(window, device, false).ShowPageAsync(null, "Drive Health");
            };
            // The flag must be assigned before the lambdas below capture it, and it stays false
            // until the window actually closes.
            closed = false;
            dialogWindow.Closed += (s, e) => closed = true;
            dialogWindow.Loaded += async (s, e) => {
                try {
                    // DiskInventory.Read runs on the thread pool so the window stays responsive,
                    // and the await resumes on the UI thread, where ItemsSource and the hint text
                    // can be set.
                    List<RecoverySource> list = await Task.Run(() => DiskInventory.Read());
                    if (!closed) {
                        deviceList.ItemsSource = list;
                        // With an empty list the hint reads "No physical drives reported." and the
                        // button stays disabled, because nothing can be selected.
                        hintText.Text = ((list.Count == 0) ? "No physical drives reported." : "Choose a physical drive. This reads SMART information only.");
                    }
                }
                catch (Exception error) {
                    if (!closed) {
                        // On failure the list is left without items, so the only way out is Cancel
                        // or closing the window.
                        hintText.Text = error.Message;
                    }
                }
            };
            await dialogWindow.ShowPageAsync(null, "Drive Health");
        }

        /// <summary>
        /// Holds the hosted form, the WindowsFormsHost bridge and the page, so the page's event
        /// handlers and the delegates passed between page and form can reach all three.
        /// OpenAppleReader fills every field before any handler is attached.
        /// </summary>
        private sealed class AppleReaderSession {
            public AppleReader form;
            public System.Windows.Forms.Integration.WindowsFormsHost bridge;
            public ToolkitPageWindow page;
            public AppleReaderSession() {
            }
            /// <summary>
            /// Given to the page as WorkRunning, so the page asks the form whether an operation is
            /// in progress.
            /// </summary>
            public bool IsOperationRunning() {
                return form.OperationRunning;
            }

            /// <summary>
            /// Given to the form as OperationAllowed, so the form asks the page before it starts an
            /// operation.
            /// </summary>
            public bool CanStartOperation() {
                return page.CanStartOperation(false);
            }

            /// <summary>
            /// The form is shown only once the page has loaded, because it is a non-top-level child
            /// of the host.
            /// </summary>
            public void PageLoaded(object s, System.Windows.RoutedEventArgs e) {
                form.Show();
            }

            /// <summary>
            /// The page asks the form to close. If the form is still not disposed afterwards, the
            /// page close is cancelled, so the page never disappears while the form is still alive.
            /// </summary>
            public void PageClosing(object s, System.ComponentModel.CancelEventArgs e) {
                if (!form.IsDisposed) {
                    form.Close();
                    if (!form.IsDisposed) {
                        e.Cancel = true;
                    }
                }
            }

            /// <summary>
            /// The form is detached from the bridge before both are disposed.
            /// </summary>
            public void PageClosed(object s, System.EventArgs e) {
                bridge.Child = null;
                form.Dispose();
                bridge.Dispose();
            }
        }

        /// <summary>
        /// Hosts the Apple Drive Reader form as a page, or returns to it when it is already open.
        /// </summary>
        async void OpenAppleReader() {
            // Same guard as the drive picker.
            if (ActivateToolkitTool("Apple Drive Reader") || !CanSwitchTools()) return;
            try {
                var session = new App.AppleReaderSession();
                // The reader needs reader.py and runtime\python.exe under
                // appDirectory\engine\AppleReader. If either file is missing, the IOException is
                // thrown before any form or page is created.
                var readerDirectory = System.IO.Path.Combine(appDirectory, "engine", "AppleReader");
                if (!System.IO.File.Exists(System.IO.Path.Combine(readerDirectory, "reader.py")) || !System.IO.File.Exists(System.IO.Path.Combine(readerDirectory, "runtime", "python.exe"))) {
                    throw new System.IO.IOException("Apple Drive Reader is missing. Extract the complete toolkit package.");
                }
                session.form = new AppleReader();
                // Without a top-level window and with no border, the form can act as a child
                // control that fills the host, and it never shrinks below 760 by 560.
                session.form.TopLevel = false;
                session.form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                session.form.MinimumSize = new System.Drawing.Size(760, 560);
                session.form.Dock = System.Windows.Forms.DockStyle.Fill;
                session.bridge = new System.Windows.Forms.Integration.WindowsFormsHost();
                session.bridge.Child = session.form;
                session.page = new ToolkitPageWindow();
                session.page.Title = "Apple Drive Reader";
                session.page.MinWidth = 880.0;
                session.page.MinHeight = 650.0;
                session.page.Content = session.bridge;
                App.StyleDialog(session.page, window);
                // These two delegates link the page and the form in both directions through the
                // session, and the three page events control the form's lifetime.
                session.page.WorkRunning = session.IsOperationRunning;
                session.form.OperationAllowed = session.CanStartOperation;
                session.page.Loaded += session.PageLoaded;
                session.page.Closing += session.PageClosing;
                session.page.Closed += session.PageClosed;
                await session.page.ShowPageAsync(null, "Apple Drive Reader");
            }
            catch (Exception exception) {
                // Failures, including the missing-reader IOException, are reported
                // through Error.
                Error(exception);
            }
        }

        /// <summary>
        /// Opens Disk Tools, or returns to it when it is already open. An image the user leaves
        /// selected there becomes the Data Recovery source.
        /// </summary>
        async void OpenDiskTools() {
            if (ActivateToolkitTool("Disk Tools") || !CanSwitchTools()) return;
            var diskTools = new DiskToolsWindow(window, appDirectory, false);
            await diskTools.ShowPageAsync(null, "Disk Tools");
            // SelectedImage is read only after the Disk Tools page has finished. Nothing is handed
            // over while the toolkit itself is closing.
            if (diskTools.SelectedImage != null && !closingToolkit) {
                // While recovery work is running the image is not loaded. The user is told it has
                // been saved so that it can be opened later.
                if (RecoveryWorkRunning) {
                    Error(new System.IO.IOException("The image is saved. Finish the current recovery operation before opening it in Data Recovery."));
                } else {
                    try {
                        // The source combo is replaced with a single-item array that holds only
                        // the image source, and that item is selected, so earlier drive entries
                        // disappear from the list.
                        RecoverySource recoverySource = RecoverySource.Image(diskTools.SelectedImage);
                        Get<ComboBox>("SourceCombo").ItemsSource = new RecoverySource[1] { recoverySource };
                        Get<ComboBox>("SourceCombo").SelectedItem = recoverySource;
                        // Navigation happens before the status texts are set, and ShowHome(false)
                        // is the action NavigateToolkit is given for the Data Recovery view.
                        NavigateToolkit("Data Recovery", () => ShowHome(false));
                        Text("StatusTitle").Text = "Image ready for recovery";
                        Text("StatusDetail").Text = "Choose a scan workspace and start recovery. Check the image report for unreadable areas.";
                    } catch (Exception exception) {
                        Error(exception);
                    }
                }
            }
        }

        /// <summary>
        /// A scan, a copy or a content check of the recovery workspace is running.
        /// </summary>
        bool RecoveryWorkRunning { get { return (runner != null && runner.Running) || exporting || inspectionCancellation != null; } }

        /// <summary>
        /// The temperature card's button installs the sensor driver, or refreshes the readings once
        /// it is installed, as its tooltip says.
        /// </summary>
        async void SensorButtonClick(object sender, RoutedEventArgs e) {
            // When the driver is missing, the click only runs setup and returns without refreshing
            // the readings.
            if (!temperatures.CpuDriverInstalled) {
                // There is no catch here. A failure from SensorSetup is raised on the UI
                // thread's dispatcher.
                await SensorSetup();
                return;
            }
            // The refresh is skipped while an install or an earlier refresh is still busy, so
            // repeated clicks do not start overlapping refreshes.
            if (!sensorInstalling && !temperatureBusy) {
                await RefreshTemperatures();
            }
        }
    }
}
