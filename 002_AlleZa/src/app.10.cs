using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlleZa {
 public sealed partial class App {
  Window window;
  RecoveryRunner runner;
  RecoverySession session;
  DispatcherTimer timer;
  bool refreshing, catalogBusy, exporting;
  bool selectionDirty, batchSelection;
  int ticks;
  System.Threading.CancellationTokenSource exportCancellation, inspectionCancellation;
  string lastSavedFolder;
  DateTime started;
  bool hideDuplicates, syncingCategories, closeAfterInspection;
  double minimumMiB;
  bool restartingForUpdate;
  Button homeUpdates;
  string folderFilter;
  bool buildingFolders, browsing;
  Catalog treeCatalog;
  Border home;
  TextBlock cpuTemperature, gpuTemperature, cpuSensor, gpuSensor, sensorTime;
  DispatcherTimer temperatureTimer;
  bool temperatureBusy;
  volatile bool temperatureClosed;
  Process temperatureProcess;
  T Get<T>(string name) where T : class { return window.FindName(name) as T; }
  TextBlock Text(string name) { return Get<TextBlock>(name); }
  void Error(Exception ex) { MessageBox.Show(window, ex.Message, "Harborline Recovery Suite", MessageBoxButton.OK, MessageBoxImage.Information); }
  [STAThread]
  public static int Main(string[] args) {
   try {
    if (args.Length == 2 && args[0] == "--apply-update") return UpdateInstaller.Run(args[1]);
    if (args.Length == 2 && args[0] == "--update-feed-test") return UpdateTests.CheckLiveFeed(args[1]);
    var app = new Application();
    var c = new App();
    if (args.Length == 2 && args[0] == "--update-self-test") {
      app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
      return UpdateTests.RunAndReport(args[1]);
    }
    if (args.Length == 3 && args[0] == "--preview-smoke") return PreviewWindow.Smoke(args[1], args[2]);
    if (args.Length == 4 && args[0] == "--imaging-smoke") return ImagingWindow.Smoke(args[1], args[2], args[3]);
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml")) c.window = (Window)System.Windows.Markup.XamlReader.Load(s);
    using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) {
     if (icon != null) c.window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
    }
    c.Get<Image>("BrandLogo").Source = BrandIdentity.Logo;
    c.window.SizeChanged += delegate(object s,SizeChangedEventArgs e){c.AdaptLayout(e.NewSize.Height,e.NewSize.Width);};
    if (args.Length == 4 && args[0] == "--ui-disktools-smoke") { SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext()); return DiskToolsWindow.Smoke(c.window, c.appDirectory, args[1], args[2], args[3]); }
    if (args.Length == 2 && args[0] == "--render-scan-info") { RenderHidden(c.MakeScanInfo(), args[1]); return 0; }
    if (args.Length == 2 && args[0] == "--render-scan-progress") {
     c.Bind(); c.timer.Stop();
     c.ShowScanProgress(new ScanProgressView { Label="Content search · pass 1", Percent=38.4, SecondsLeft=412, ElapsedSeconds=257 });
     RenderHidden(c.window, args[1]); return 0;
    }
    if (args.Length == 2 && args[0] == "--render-home") { c.BindHome(); c.ShowHome(true); RenderHidden(c.window, args[1]); return 0; }
    if (args.Length== 2 && args[0]== "--ui-updates-smoke") return c.TestUpdateButtons(args[1]);
    if (args.Length == 2 && args[0] == "--ui-home-smoke") return c.TestHome(args[1]);
    if (args.Length == 3 && args[0] == "--ui-space-smoke") return DiskSpaceWindow.Smoke(c.window, args[1], args[2]);
    if (args.Length == 2 && args[0] == "--ui-smart-smoke") return SmartWindow.Smoke(c.window, args[1]);
    if (args.Length == 2 && args[0] == "--ui-boot-smoke") return BootMediaWindow.Smoke(c.window, c.appDirectory, args[1]);
    if (args.Length == 2 && args[0] == "--ui-temperature-smoke") return c.TestTemperatures(args[1]);
    if (args.Length == 2 && args[0] == "--ui-temperature-live") return c.TestTemperatureLive(args[1]);
    if (args.Length == 2 && args[0] == "--render-home-min") { c.window.Width = c.window.MinWidth; c.window.Height = c.window.MinHeight; c.BindHome(); c.ShowHome(true); RenderHidden(c.window, args[1]); return 0; }
    if (args.Length == 2 && args[0] == "--render-disktools") { RenderHidden(new DiskToolsWindow(c.window, c.appDirectory, true), args[1]); return 0; }
    if (args.Length == 2 && args[0] == "--render-filters") { RenderHidden(c.MakeFilters(), args[1]); return 0; }
    if (args.Length == 2 && args[0] == "--ui-style-smoke") return c.TestAppearance(args[1]);
    if (args.Length == 3 && args[0]=="--ui-health-smoke") return c.TestHealthReview(args[1],args[2]);
    if (args.Length == 2 && args[0]=="--ui-browser-smoke") return c.TestBrowser(args[1]);
    if (args.Length == 2 && args[0] == "--render-drives") {
     c.Bind(); c.timer.Stop();
     RenderHidden(c.MakeDrivePicker(new[]{new RecoverySource{Label="SD card (E:)  |  32 GiB",Size=34359738368,Path="sample-card"},new RecoverySource{Label="External drive (F:)  |  1 TiB",Size=1099511627776,Path="sample-drive"}}), args[1]);
     return 0;
    }
    if (args.Length == 4 && args[0] == "--ui-salvage-smoke") return c.TestSalvageWorkflow(args[1], args[2], args[3]);
    if (args.Length == 4 && (args[0] == "--ui-smoke" || args[0] == "--ui-record-smoke" || args[0] == "--ui-thorough-smoke" || args[0] == "--ui-advanced-smoke" || args[0] == "--ui-compression-smoke")) {
     bool compressionTest = args[0] == "--ui-compression-smoke", advancedTest = args[0] == "--ui-advanced-smoke", recordOnly = args[0] != "--ui-smoke"; SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
     c.Bind();
     var src = RecoverySource.Image(args[1]);
     c.Get<ComboBox>("SourceCombo").ItemsSource = new[] { src };
     c.Get<ComboBox>("SourceCombo").SelectedItem = src;
     c.Get<TextBox>("DestinationBox").Text = args[2];
     c.Get<ComboBox>("ScanModeCombo").SelectedIndex = args[0] == "--ui-thorough-smoke" || advancedTest ? 1 : 0;
     c.Get<Button>("StartButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     var pump = new DispatcherFrame();
     var scanDeadline = DateTime.UtcNow.AddSeconds(45);
     var pumpTimeout = new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
     pumpTimeout.Tick += delegate(object s,EventArgs e){if((c.runner!=null&&!c.runner.Running&&!c.catalogBusy)||DateTime.UtcNow>scanDeadline)pump.Continue=false;};
     pumpTimeout.Start(); Dispatcher.PushFrame(pump); pumpTimeout.Stop();
     c.timer.Stop();
     bool ok = c.session != null && c.session.Status == "Completed" && c.catalog.Count >= (compressionTest?1:recordOnly?2:4) && (args[0] != "--ui-thorough-smoke" || c.session.ScanMethod.StartsWith("Lost filesystems"));
     if (recordOnly) c.Get<ComboBox>("MethodCombo").SelectedIndex = compressionTest ? 8 : advancedTest ? 3 : 1;
     c.Get<TextBox>("SearchBox").Text = compressionTest ? "mixed-4096.txt" : advancedTest ? "Photo-original.jpg" : "jpg";
     var grid = c.Get<DataGrid>("ResultsGrid");
     bool filterOk = grid.Items.Count == 1 && (!recordOnly || grid.Items.Cast<RecoveredFile>().All(delegate(RecoveredFile f){return f.Method == (compressionTest ? "Compressed NTFS" : advancedTest ? "Rebuilt layout" : "File records");}));
     grid.SelectedIndex = 0;
     bool preview = compressionTest ? c.Text("PreviewDetail").Text.Contains("Compressed NTFS") : c.Get<Image>("PreviewImage").Source != null;
     bool idle = c.Get<Button>("StartButton").IsEnabled && c.Get<Button>("StopButton").Visibility == System.Windows.Visibility.Collapsed;
     bool nothingSelected = !c.Get<Button>("SaveSelectedButton").IsEnabled && c.selectedPaths.Count == 0;
     // Exercise the actual checkbox's binding pipeline: programmatic path-to-UI
     // reconciliation alone is not how WPF forwards user clicks to source data.
     var visible = grid.SelectedItem as RecoveredFile;
     var checkbox = (CheckBox)((DataGridTemplateColumn)grid.Columns[0]).CellTemplate.LoadContent();
     checkbox.DataContext = visible;
     checkbox.Dispatcher.Invoke(new Action(delegate(){ }), System.Windows.Threading.DispatcherPriority.DataBind);
     var checkboxBinding = checkbox.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
     if (checkboxBinding != null) checkboxBinding.UpdateTarget();
     checkbox.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
     if (checkboxBinding != null) checkboxBinding.UpdateSource();
     checkbox.Dispatcher.Invoke(new Action(delegate(){ }), System.Windows.Threading.DispatcherPriority.DataBind);
     bool selectedFromCheckbox = visible != null && visible.Selected && c.selectedPaths.Contains(visible.Path);
     c.Get<TextBox>("SearchBox").Text = "png";
     if (recordOnly) c.Get<ComboBox>("MethodCombo").SelectedIndex = 2;
     bool hiddenKept = c.Text("SelectionSummary").Text.Contains("1 hidden") && c.Get<Button>("SaveSelectedButton").IsEnabled;
     c.PersistSelection();
     bool persisted = SelectionStore.Load(c.session.Folder).Contains(visible.Path);
     var export = c.SaveSelectionTo(args[2]);
     pump = new DispatcherFrame(); var exportDeadline=DateTime.UtcNow.AddSeconds(30);
     var exportTimeout=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
     exportTimeout.Tick += delegate(object s,EventArgs e){if(export.IsCompleted||DateTime.UtcNow>exportDeadline)pump.Continue=false;};
     exportTimeout.Start(); Dispatcher.PushFrame(pump); exportTimeout.Stop();
     ExportResult copied=export.IsCompleted?export.GetAwaiter().GetResult():null;
     bool singleCopy = copied!=null && copied.Copied==1 && copied.Errors.Count==0 && Directory.GetFiles(copied.Folder, compressionTest?"mixed-4096.txt":"*.jpg", SearchOption.AllDirectories).Length==1 && Directory.GetFiles(copied.Folder, "*.png", SearchOption.AllDirectories).Length==0;
     bool scanCopiesRetained = File.Exists(visible.Path) && c.catalog.Count>=(compressionTest?1:recordOnly?2:4);
     c.SetShownSelection(false);
     bool cleared = c.selectedPaths.Count==0 && !c.Get<Button>("SaveSelectedButton").IsEnabled;
     if (c.runner!=null) c.runner.Dispose();
     File.WriteAllText(args[3], "Scan completed through UI: " + ok + "\r\nSearch filter: " + filterOk + "\r\n" + (compressionTest?"Compression details shown: ":"JPEG preview decoded: ") + preview + "\r\nControls returned to idle: " + idle + "\r\nNo files selected by default: " + nothingSelected + "\r\nCheckbox binding selects file: " + selectedFromCheckbox + "\r\nHidden selection survives filter: " + hiddenKept + "\r\nSelection persisted: " + persisted + "\r\nOnly selected file saved: " + singleCopy + "\r\nScan copies retained: " + scanCopiesRetained + "\r\nClear selection works: " + cleared);
     return ok && filterOk && preview && idle && nothingSelected && selectedFromCheckbox && hiddenKept && persisted && singleCopy && scanCopiesRetained && cleared ? 0 : 1;
    }
    if (args.Length >= 2 && args[0].StartsWith("--render-")) {
     if (args[0].Contains("min")) { c.window.Width=c.window.MinWidth; c.window.Height=c.window.MinHeight; }
     c.AdaptLayout(c.window.Height,0);
     if (args.Length == 3) {
      c.Bind(); c.timer.Stop();
      c.session = RecoverySession.Load(args[2]);
      c.catalog = Catalog.Read(c.session.Folder, false);
      c.Filter(); c.ShowBrowser(true);
      c.Text("StatusTitle").Text = "Scan finished · files are in your workspace";
      c.Text("StatusDetail").Text = "Files are already in your workspace. Open them directly, or optionally copy selected files to another folder.";
      c.Text("Stats").Text = c.catalog.Count + " scan copies available for review";
      c.Get<ProgressBar>("Progress").Value = 100;
      var grid = c.Get<DataGrid>("ResultsGrid");
      grid.SelectedItem = c.catalog.Files.FirstOrDefault(f => f.ContentStatus == "All zeros") ?? c.catalog.Files.FirstOrDefault(f => f.Type == "JPG");
     }
     var screen = (FrameworkElement)c.window.Content;
     screen.Resources = c.window.Resources; screen.SetValue(TextElement.FontFamilyProperty, c.window.FontFamily); screen.SetValue(TextElement.FontSizeProperty, c.window.FontSize); screen.SetValue(TextElement.ForegroundProperty, c.window.Foreground); ((Panel)screen).Background = c.window.Background; c.window.Content=null;
     int width=(int)c.window.Width, height=(int)c.window.Height;
     var parameters = new System.Windows.Interop.HwndSourceParameters("Harborline Recovery Suite render") { Width=width, Height=height, WindowStyle=unchecked((int)0x80000000) };
     using (var source = new System.Windows.Interop.HwndSource(parameters)) {
      source.RootVisual = screen;
      screen.Measure(new Size(width,height)); screen.Arrange(new Rect(0,0,width,height)); screen.UpdateLayout();
      screen.Dispatcher.Invoke(new Action(delegate(){ }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      screen.UpdateLayout();
      var bitmap = new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
      bitmap.Render(screen);
      var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); 
      using (var output=File.Create(args[1])) encoder.Save(output);
     }
     return 0;
    }
    c.Bind();
    c.ShowHome(true);
    c.StartTemperatures();
    c.window.Width=Math.Max(c.window.MinWidth,Math.Min(c.window.Width,SystemParameters.WorkArea.Width-16));
    c.window.Height=Math.Max(c.window.MinHeight,Math.Min(c.window.Height,SystemParameters.WorkArea.Height-16));
    app.DispatcherUnhandledException += delegate(object s,System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) { c.Error(e.Exception); e.Handled=true; };
    return app.Run(c.window);
   } catch (Exception ex) {
     if (args.Length > 0 && (args[0].StartsWith("--render-") || args[0].StartsWith("--ui-"))) { File.WriteAllText(args[args.Length-1] + ".error.txt", ex.ToString()); return 1; }
     MessageBox.Show(ex.ToString(), "Harborline Recovery Suite could not start");
     return 1;
    }
  }
 }
}
