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
using InputWindow = System.Windows.Input;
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
using WindowStringCollection = System.Collections.Specialized.StringCollection;
using WindowMessageBox = System.Windows.MessageBox;
using WindowMessageBoxButton = System.Windows.MessageBoxButton;
using WindowMessageBoxImage = System.Windows.MessageBoxImage;
using WindowMessageBoxResult = System.Windows.MessageBoxResult;
using ToggleSwitch = System.Windows.Controls.Primitives.ToggleButton;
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
using MessageBoxButton = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using RichTextBox = System.Windows.Controls.TextBox;
using RTEncoding = System.Text.Encoding;
using SForm = System.Windows.Forms.Form;
using CheckState = System.Windows.Forms.CheckState;
using HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using HorizontalContentAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Process = System.Diagnostics.Process;
using NumericTextBox = System.Windows.Controls.TextBox;

namespace AlleZa {
    public sealed partial class App {
        private sealed partial class dn {
            internal partial struct dq : IAsyncStateMachine {
                /// <summary>
                /// Resumable body: state -1 starts the read, 0 resumes after it, -2 means done.
                /// </summary>
                void IAsyncStateMachine.MoveNext() {
                    try {
                        try {
                            var num2 = bas;
                            TaskAwaiter<List<RecoverySource>> item;
                            if (num2 != 0) {
                                // The delegate is cached in a static field so repeated opens reuse
                                // one instance.
                                if (App.dn.bae == null) {
                                    App.dn.bae = () => {
                                        return DiskInventory.Read();
                                    };
                                }
                                // The drive list is read on the thread pool. The continuation
                                // resumes on the captured context, so the UI writes below run
                                // where the await began.
                                item = Task.Run(App.dn.bae).GetAwaiter();
                                if (!item.IsCompleted) {
                                    bas = 0;
                                    baw = item;
                                    bat.AwaitUnsafeOnCompleted(ref item, ref this);
                                    return;
                                }
                            }
                            else {
                                item = baw;
                                baw = default(TaskAwaiter<List<RecoverySource>>);
                                bas = -1;
                            }
                            List<RecoverySource> result = item.GetResult();
                            item = default(TaskAwaiter<List<RecoverySource>>);
                            List<RecoverySource> list = result;
                            bav = list;
                            if (!bau.closed) {
                                bau.devices.ItemsSource = bav;
                                // An empty list is not an error; it gets its own hint so the user
                                // is not left at the loading text.
                                bau.hint.Text = ((bav.Count == 0) ? "No physical drives reported." : "Choose a physical drive. This reads SMART information only.");
                            }
                        }
                        catch (Exception e) {
                            // A failed read is shown in the hint instead of being rethrown, and
                            // only while the dialog is open. A read that fails after close is
                            // swallowed.
                            if (!bau.closed) {
                                bau.hint.Text = e.Message;
                            }
                        }
                    }
                    catch (Exception exception) {
                        bas = -2;
                        bat.SetException(exception);
                        return;
                    }
                    bas = -2;
                    bat.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine _0) {
                    bat.SetStateMachine(_0);
                }
            }
        }

        /// <summary>
        /// Opens the drive-health picker. bay is -1 at start, 0 while the page is shown, 1 after
        /// it, and -2 when done.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct dr : IAsyncStateMachine {
            public int bay;
            public AsyncVoidMethodBuilder baz;
            public App bba;
            public DockPanel layout;
            public FrameworkElement header;
            public StackPanel buttons;
            public Button cancel;
            public ToolkitPageWindow dialogWindow;
            public DockPanel layoutPanel;
            public TextBlock hintText;
            public StackPanel buttonPanel;
            public Button cancelButton;
            public Button openButton;
            public ListBox deviceList;
            public App.dn picker;
            private TaskAwaiter<bool?> pageAwaiter;
            private TaskAwaiter<int> completionAwaiter;

            void IAsyncStateMachine.MoveNext() {
                try {
                    var num = bay;
                    // A new picker is built only on first entry. On resume the same instance, and
                    // the controls attached to it, must be kept.
                    if (num != 0 && num != 1) {
                        picker = new App.dn();
                        picker.bad = bba;
                    }
                    // On first entry the picker opens only if the tool is not already active
                    // (ActivateToolkitTool returns false) and CanSwitchTools allows it; otherwise
                    // the method ends without showing anything. States 0 and 1 skip this test so a
                    // resumed run is not re-checked.
                    if (num == 0 || num == 1 || (!bba.ActivateToolkitTool("Drive Health") && bba.CanSwitchTools())) {
                        TaskAwaiter<int> item2;
                        if (num != 1) {
                            TaskAwaiter<bool?> item;
                            if (num != 0) {
                                App.dn l = picker;
                                dialogWindow = new ToolkitPageWindow();
                                dialogWindow.Title = "Choose a drive · Drive Health";
                                dialogWindow.Width = 720.0;
                                dialogWindow.Height = 450.0;
                                dialogWindow.MinWidth = 550.0;
                                dialogWindow.MinHeight = 340.0;
                                // Owner must be set before showing for CenterOwner to place the
                                // dialog over the main window.
                                dialogWindow.Owner = bba.window;
                                dialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                l.dialog = dialogWindow;
                                App.StyleDialog(picker.dialog, bba.window);
                                layoutPanel = new DockPanel();
                                layoutPanel.Margin = new Thickness(24.0);
                                layout = layoutPanel;
                                picker.dialog.Content = layout;
                                header = BrandIdentity.Header("Drive Health");
                                DockPanel.SetDock(header, Dock.Top);
                                layout.Children.Add(header);
                                App.dn l2 = picker;
                                hintText = new TextBlock();
                                hintText.Text = "Reading physical drives…";
                                hintText.Foreground = ToolkitDesign.Muted;
                                hintText.Margin = new Thickness(0.0, 0.0, 0.0, 14.0);
                                hintText.TextWrapping = TextWrapping.Wrap;
                                l2.hint = hintText;
                                DockPanel.SetDock(picker.hint, Dock.Top);
                                layout.Children.Add(picker.hint);
                                buttonPanel = new StackPanel();
                                buttonPanel.Orientation = Orientation.Horizontal;
                                buttonPanel.HorizontalAlignment = WindowHorizontalAlignment.Right;
                                buttonPanel.Margin = new Thickness(0.0, 16.0, 0.0, 0.0);
                                buttons = buttonPanel;
                                DockPanel.SetDock(buttons, Dock.Bottom);
                                layout.Children.Add(buttons);
                                Button l3 = cancelButton = new Button();
                                cancelButton.Content = "Cancel";
                                cancelButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                                cancel = l3;
                                cancel.Click += picker.baf;
                                buttons.Children.Add(cancel);
                                App.dn l4 = picker;
                                Button l5 = openButton = new Button();
                                openButton.Content = "Read drive health";
                                // Starts disabled so nothing can be read before a drive is chosen.
                                openButton.IsEnabled = false;
                                l4.open = l5;
                                ToolkitDesign.Accent(picker.open, false);
                                buttons.Children.Add(picker.open);
                                App.dn l6 = picker;
                                deviceList = new ListBox();
                                // Items are shown by their Label property, so every item placed in
                                // ItemsSource needs one.
                                deviceList.DisplayMemberPath = "Label";
                                l6.devices = deviceList;
                                // Added last so the DockPanel's last-child fill gives the list all
                                // space left after the header, hint and buttons.
                                layout.Children.Add(picker.devices);
                                picker.devices.SelectionChanged += picker.bag;
                                picker.open.Click += picker.bah;
                                // Reset before the handlers are attached and the page is shown, so
                                // a fresh picker always accepts results.
                                picker.closed = false;
                                picker.dialog.Closed += picker.bai;
                                picker.dialog.Loaded += picker.baj;
                                item = picker.dialog.ShowPageAsync(null, "Drive Health").GetAwaiter();
                                if (!item.IsCompleted) {
                                    bay = 0;
                                    pageAwaiter = item;
                                    baz.AwaitUnsafeOnCompleted(ref item, ref this);
                                    return;
                                }
                            }
                            else {
                                item = pageAwaiter;
                                pageAwaiter = default(TaskAwaiter<bool?>);
                                bay = -1;
                            }
                            item.GetResult();
                            item = default(TaskAwaiter<bool?>);
                            // A completed task; its awaiter reports IsCompleted at once, so the
                            // method continues without suspending.
                            item2 = Task.FromResult(0).GetAwaiter();
                            if (!item2.IsCompleted) {
                                bay = 1;
                                completionAwaiter = item2;
                                baz.AwaitUnsafeOnCompleted(ref item2, ref this);
                                return;
                            }
                        }
                        else {
                            item2 = completionAwaiter;
                            completionAwaiter = default(TaskAwaiter<int>);
                            bay = -1;
                        }
                        item2.GetResult();
                        item2 = default(TaskAwaiter<int>);
                    }
                } catch (Exception exception) {
                    bay = -2;
                    baz.SetException(exception);
                    return;
                }
                bay = -2;
                baz.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0) {
                baz.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Ties an embedded WinForms reader to the lifetime of its WPF page.
        /// </summary>
        private sealed class AppleReaderSession {
            public AppleReader form;
            public System.Windows.Forms.Integration.WindowsFormsHost bridge;
            public ToolkitPageWindow page;
            public AppleReaderSession() {
            }
            public bool IsOperationRunning() {
                return form.OperationRunning;
            }

            public bool CanStartOperation() {
                return page.CanStartOperation(false);
            }

            /// <summary>
            /// The non-top-level form only becomes visible once shown, and that waits until the
            /// page has loaded.
            /// </summary>
            public void PageLoaded(object s, System.Windows.RoutedEventArgs e) {
                form.Show();
            }

            /// <summary>
            /// If the form is still not disposed after Close, for example because it refused to
            /// close, the page close is cancelled too. The page then never closes around a live
            /// form.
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
            /// The child is detached before either object is disposed, so the host no longer holds
            /// the form when both go.
            /// </summary>
            public void PageClosed(object s, System.EventArgs e) {
                bridge.Child = null;
                form.Dispose();
                bridge.Dispose();
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct dt : IAsyncStateMachine {
            public int bbv;
            public AsyncVoidMethodBuilder bbw;
            public App bbx;
            public string readerDirectory;
            public System.Windows.Forms.Integration.WindowsFormsHost host;
            public ToolkitPageWindow pageWindow;
            private TaskAwaiter<bool?> pageAwaiter;
            public App.AppleReaderSession session;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    // Same guard as the drive picker. A resumed run (state 0) skips it.
                    if (bbv == 0 || (!bbx.ActivateToolkitTool("Apple Drive Reader") && bbx.CanSwitchTools())) {
                        try {
                            TaskAwaiter<bool?> item;
                            if (bbv != 0) {
                                session = new App.AppleReaderSession();
                                readerDirectory = System.IO.Path.Combine(bbx.appDirectory, "engine", "AppleReader");
                                // Both the script and its runtime are checked before any window is
                                // built. If either is missing, the IOException below reaches Error
                                // and no page opens.
                                if (!System.IO.File.Exists(System.IO.Path.Combine(readerDirectory, "reader.py")) || !System.IO.File.Exists(System.IO.Path.Combine(readerDirectory, "runtime", "python.exe"))) {
                                    throw new System.IO.IOException("Apple Drive Reader is missing. Extract the complete toolkit package.");
                                }
                                session.form = new AppleReader();
                                // A Form must not be top-level to be the child of a
                                // WindowsFormsHost; the host rejects a top-level form.
                                session.form.TopLevel = false;
                                session.form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                                session.form.MinimumSize = new System.Drawing.Size(760, 560);
                                session.form.Dock = System.Windows.Forms.DockStyle.Fill;
                                System.Windows.Forms.Integration.WindowsFormsHost windowsFormsHost = host = new System.Windows.Forms.Integration.WindowsFormsHost();
                                windowsFormsHost.Child = session.form;
                                session.bridge = windowsFormsHost;
                                ToolkitPageWindow toolkitPageWindow = pageWindow = new ToolkitPageWindow();
                                toolkitPageWindow.Title = "Apple Drive Reader";
                                toolkitPageWindow.MinWidth = 880.0;
                                toolkitPageWindow.MinHeight = 650.0;
                                toolkitPageWindow.Content = session.bridge;
                                session.page = toolkitPageWindow;
                                App.StyleDialog(session.page, bbx.window);
                                // The page asks the form whether work is running, and the form
                                // asks the page whether it may start work. Each side sees the
                                // other only through these delegates.
                                session.page.WorkRunning = session.IsOperationRunning;
                                session.form.OperationAllowed = session.CanStartOperation;
                                // Handlers are attached before ShowPageAsync so Loaded, Closing
                                // and Closed reach the session.
                                session.page.Loaded += session.PageLoaded;
                                session.page.Closing += session.PageClosing;
                                session.page.Closed += session.PageClosed;
                                item = session.page.ShowPageAsync(null, "Apple Drive Reader").GetAwaiter();
                                if (!item.IsCompleted) {
                                    bbv = 0;
                                    pageAwaiter = item;
                                    bbw.AwaitUnsafeOnCompleted(ref item, ref this);
                                    return;
                                }
                            } else {
                                item = pageAwaiter;
                                pageAwaiter = default(TaskAwaiter<bool?>);
                                bbv = -1;
                            }
                            item.GetResult();
                            item = default(TaskAwaiter<bool?>);
                        }
                        catch (Exception exception) {
                            // Failures, including the missing-reader IOException, are reported
                            // through Error instead of reaching the void builder.
                            bbx.Error(exception);
                        }
                    }
                }
                catch (Exception exception2) {
                    bbv = -2;
                    bbw.SetException(exception2);
                    return;
                }
                bbv = -2;
                bbw.SetResult();
            }

            [DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine param0) {
                bbw.SetStateMachine(param0);
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct du : IAsyncStateMachine {
            public int bce;
            public AsyncVoidMethodBuilder bcf;
            public App bcg;
            public DiskToolsWindow diskTools;
            public Action navigateAction;
            private TaskAwaiter<bool?> pageAwaiter;

            void IAsyncStateMachine.MoveNext() {
                try {
                    var num = bce;
                    if (num != 0) {
                        navigateAction = null;
                    }
                    if (num == 0 || (!bcg.ActivateToolkitTool("Disk Tools") && bcg.CanSwitchTools())) {
                        TaskAwaiter<bool?> item;
                        if (num != 0) {
                            // A fresh window is made each time the tool opens; it is not reused
                            // across opens.
                            diskTools = new DiskToolsWindow(bcg.window, bcg.appDirectory, false);
                            item = diskTools.ShowPageAsync(null, "Disk Tools").GetAwaiter();
                            if (!item.IsCompleted) {
                                bce = 0;
                                pageAwaiter = item;
                                bcf.AwaitUnsafeOnCompleted(ref item, ref this);
                                return;
                            }
                        } else {
                            item = pageAwaiter;
                            pageAwaiter = default(TaskAwaiter<bool?>);
                            bce = -1;
                        }
                        item.GetResult();
                        item = default(TaskAwaiter<bool?>);
                        // Acts only when the user left an image selected and the toolkit is not
                        // shutting down. Closing without a choice leaves recovery untouched.
                        if (diskTools.SelectedImage != null && !bcg.closingToolkit) {
                            // A running recovery keeps its source. The image stays on disk and the
                            // user is told to open it later.
                            if (bcg.RecoveryWorkRunning) {
                                bcg.Error(new System.IO.IOException("The image is saved. Finish the current recovery operation before opening it in Data Recovery."));
                            } else {
                                try {
                                    RecoverySource recoverySource = RecoverySource.Image(diskTools.SelectedImage);
                                    // ItemsSource is replaced before SelectedItem is set, because
                                    // a selector ignores a selected item that is not among its
                                    // items. The combo then holds only this image.
                                    bcg.Get<ComboBox>("SourceCombo").ItemsSource = new RecoverySource[1] { recoverySource };
                                    bcg.Get<ComboBox>("SourceCombo").SelectedItem = recoverySource;
                                    App app = bcg;
                                    string section = "Data Recovery";
                                    Action obj = navigateAction ?? (navigateAction = bcg.uc);
                                    app.NavigateToolkit(section, obj);
                                    bcg.Text("StatusTitle").Text = "Image ready for recovery";
                                    bcg.Text("StatusDetail").Text = "Choose a scan workspace and start recovery. Check the image report for unreadable areas.";
                                } catch (Exception exception) {
                                    bcg.Error(exception);
                                }
                            }
                        }
                    }
                } catch (Exception exception2) {
                    bce = -2;
                    bcf.SetException(exception2);
                    return;
                }
                bce = -2;
                bcf.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0) {
                bcf.SetStateMachine(param0);
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct dx : IAsyncStateMachine {
            public int bcp;
            public AsyncVoidMethodBuilder bcq;
            public App bcr;
            private TaskAwaiter setupAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    TaskAwaiter item;
                    if (bcp != 0) {
                        // There is no catch here. A failure from SensorSetup goes to the void
                        // builder, which raises it on the captured context.
                        item = bcr.SensorSetup().GetAwaiter();
                        if (!item.IsCompleted) {
                            bcp = 0;
                            setupAwaiter = item;
                            bcq.AwaitUnsafeOnCompleted(ref item, ref this);
                            return;
                        }
                    } else {
                        item = setupAwaiter;
                        setupAwaiter = default(TaskAwaiter);
                        bcp = -1;
                    }
                    item.GetResult();
                    item = default(TaskAwaiter);
                } catch (Exception exception) {
                    bcp = -2;
                    bcq.SetException(exception);
                    return;
                }
                bcp = -2;
                bcq.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0) {
                bcq.SetStateMachine(param0);
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct dy : IAsyncStateMachine {
            public int bcu;
            public AsyncVoidMethodBuilder bcv;
            public App bcw;
            private TaskAwaiter refreshAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    // Skips the refresh while the sensor installer runs or a read is already in
                    // flight. Such a request is dropped, not queued.
                    if (bcu == 0 || (!bcw.sensorInstalling && !bcw.temperatureBusy)) {
                        TaskAwaiter item;
                        if (bcu != 0) {
                            item = bcw.RefreshTemperatures().GetAwaiter();
                            if (!item.IsCompleted) {
                                bcu = 0;
                                refreshAwaiter = item;
                                bcv.AwaitUnsafeOnCompleted(ref item, ref this);
                                return;
                            }
                        } else {
                            item = refreshAwaiter;
                            refreshAwaiter = default(TaskAwaiter);
                            bcu = -1;
                        }
                        item.GetResult();
                        item = default(TaskAwaiter);
                    }
                } catch (Exception exception) {
                    bcu = -2;
                    bcv.SetException(exception);
                    return;
                }
                bcu = -2;
                bcv.SetResult();
            }

            [DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine param0) {
                bcv.SetStateMachine(param0);
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct dz : IAsyncStateMachine {
            public int bcz;
            public AsyncVoidMethodBuilder bda;
            public App bdb;
            private TaskAwaiter refreshAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    var num = bcz;
                    // Nothing happens while the home view is hidden. temperatures is dereferenced
                    // without a null check, so it must hold a snapshot before this runs.
                    if (num == 0 || bdb.home.Visibility == WindowVisibility.Visible) {
                        if (num != 0) {
                            // The stored snapshot is redrawn first so the view is filled before
                            // any new read finishes.
                            bdb.DisplayTemperatures(bdb.temperatures);
                        }
                        // Refreshes only when no install or read is under way and the stored
                        // snapshot is at least 15 s old. A snapshot read 12 s ago is only redrawn;
                        // one read 15 s ago or earlier triggers a new read.
                        if (num == 0 || (!bdb.sensorInstalling && !bdb.temperatureBusy && DateTime.UtcNow - bdb.temperatures.ReadUtc >= TimeSpan.FromSeconds(15.0))) {
                            TaskAwaiter item;
                            if (num != 0) {
                                item = bdb.RefreshTemperatures().GetAwaiter();
                                if (!item.IsCompleted) {
                                    bcz = 0;
                                    refreshAwaiter = item;
                                    bda.AwaitUnsafeOnCompleted(ref item, ref this);
                                    return;
                                }
                            } else {
                                item = refreshAwaiter;
                                refreshAwaiter = default(TaskAwaiter);
                                bcz = -1;
                            }
                            item.GetResult();
                            item = default(TaskAwaiter);
                        }
                    }
                } catch (Exception exception) {
                    bcz = -2;
                    bda.SetException(exception);
                    return;
                }
                bcz = -2;
                bda.SetResult();
            }

            [DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine param0) {
                bda.SetStateMachine(param0);
            }
        }

        [StructLayout(LayoutKind.Auto)] private struct ea : IAsyncStateMachine {
            public int bde;
            public AsyncTaskMethodBuilder bdf;
            public App bdg;
            public TemperatureSnapshot snapshot;
            public Func<TemperatureSnapshot> readTemperatures;
            private TaskAwaiter<TemperatureSnapshot> readAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    // The finally block also runs when the method suspends at the await, so this
                    // flag is cleared first on that path. That keeps temperatureBusy true while
                    // the read is in flight; it is reset only once the read finishes or throws.
                    var stateMachinePublic1 = true;
                    var num = bde;
                    if (num != 0) {
                        readTemperatures = null;
                    }
                    // A second call while a read is in flight, or after temperatureClosed is set,
                    // does nothing and completes at once. This is what keeps RefreshTemperatures
                    // to a single read at a time.
                    if (num == 0 || (!bdg.temperatureBusy && !bdg.temperatureClosed)) {
                        if (num != 0) {
                            // Set only on first entry, not on resume, so the flag spans the whole
                            // read.
                            bdg.temperatureBusy = true;
                        }
                        try {
                            TaskAwaiter<TemperatureSnapshot> item;
                            if (num == 0) {
                                item = readAwaiter;
                                readAwaiter = default(TaskAwaiter<TemperatureSnapshot>);
                                bde = -1;
                            } else {
                                if (readTemperatures == null) {
                                    readTemperatures = bdg.uo;
                                }
                                // The read runs on the pool; readTemperatures is cached from uo on
                                // first use.
                                item = Task.Run(readTemperatures).GetAwaiter();
                                if (!item.IsCompleted) {
                                    bde = 0;
                                    readAwaiter = item;
                                    bdf.AwaitUnsafeOnCompleted(ref item, ref this);
                                    stateMachinePublic1 = false;
                                    return;
                                }
                            }
                            TemperatureSnapshot result = item.GetResult();
                            item = default(TaskAwaiter<TemperatureSnapshot>);
                            TemperatureSnapshot temperatureSnapshot = result;
                            snapshot = temperatureSnapshot;
                            // The window may close while the read runs on the pool. A snapshot
                            // that arrives after that is dropped, so neither temperatures nor the
                            // display change after close.
                            if (!bdg.temperatureClosed) {
                                bdg.temperatures = snapshot;
                                bdg.DisplayTemperatures(snapshot);
                            }
                        }
                        finally {
                            if (stateMachinePublic1) {
                                bdg.temperatureBusy = false;
                            }
                        }
                    }
                } catch (Exception exception) {
                    bde = -2;
                    bdf.SetException(exception);
                    return;
                }
                bde = -2;
                bdf.SetResult();
            }

            [DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine param0) {
                bdf.SetStateMachine(param0);
            }
        }

        private sealed class eb {
            public string installer;
            public eb() {
            }
            public int bdl() {
                // Verb "runas" needs UseShellExecute to request elevation. A declined elevation
                // prompt makes Start throw a Win32Exception rather than return null.
                using (Process process = System.Diagnostics.Process.Start(new ProcessStartInfo(installer, "-install -silent") { UseShellExecute = true, Verb = "runas", WorkingDirectory = System.IO.Path.GetDirectoryName(installer), WindowStyle = ProcessWindowStyle.Hidden })) {
                    // With shell execute, Start can return null when no new process is reported.
                    // That case becomes an IOException so callers always get an exit code or an
                    // exception.
                    if (process == null) {
                        throw new System.IO.IOException("Could not start the sensor installer.");
                    }
                    // Blocks the calling thread until the installer exits; the exit code is
                    // returned unchanged for the caller to judge.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
        }
        [StructLayout(LayoutKind.Auto)] private partial struct ec : IAsyncStateMachine {
            public int bdm;
            public AsyncTaskMethodBuilder bdn;
            public App bdo;
            public int bdp;
            public App.eb bdq;
            private TaskAwaiter bdr;
            private object bds;
            private TaskAwaiter<int> bdt;
        }
    }
}
