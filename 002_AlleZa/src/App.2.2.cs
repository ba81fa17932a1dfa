using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SdPath = System.IO.Path;
using WrapPanel = System.Windows.Controls.WrapPanel;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Label = System.Windows.Controls.Label;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using TreeView = System.Windows.Controls.TreeView;
using Orientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using ListSortDirection = System.ComponentModel.ListSortDirection;
using SortDescription = System.ComponentModel.SortDescription;

namespace AlleZa {
    public sealed partial class App {
        private Window MakeFilters() {
            Window w = new Window();
            w.Title="Filter and organise results"; w.Width=480;
            double available = SystemParameters.WorkArea.Height;
            // The height is capped to fit the work area with a margin; the scroll viewer handles
            // content that no longer fits.
            w.Height=Math.Min(650, available - 60); w.ResizeMode=ResizeMode.NoResize;
            // Sharing the main window's resources makes the "Primary" button style available here.
            w.WindowStartupLocation=WindowStartupLocation.CenterOwner; w.FontFamily=window.FontFamily; w.FontSize=14; w.Background=window.Background; w.Resources=window.Resources;
            Window dialog = w;
            ScrollViewer shell = new ScrollViewer(); dialog.Content=shell;
            StackPanel panel=new StackPanel(){Margin=new Thickness(24)}; shell.Content=panel;
            shell.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
            shell.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
            panel.Children.Add(new TextBlock{Text="Find the copies you want", FontSize=22, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,12)});
            Func<string,string[],string,ComboBox> combo=delegate(string label,string[] options,string current){
                panel.Children.Add(new TextBlock{Text=label, Margin=new Thickness(0,10,0,6)});
                ComboBox box=new ComboBox{ItemsSource=options,SelectedItem=current};panel.Children.Add(box);return box;
            };
            ComboBox category=combo("File type",new[]{"All types","Photos","Videos","Documents","Other"},categoryFilter);
            ComboBox health=combo("File health",new[]{"All health","Issues only","Hide empty / damaged","Structure checked","Not checked"},healthFilter);
            ComboBox grouping=combo("Group results",new[]{"No grouping","Original folder","File type"},groupMode);
            panel.Children.Add(new TextBlock{Text="Minimum size (MiB; 0 shows every size)", Margin=new Thickness(0,10,0,6)});
            TextBox size=new TextBox{Text=minimumMiB.ToString(CultureInfo.CurrentCulture),Padding=new Thickness(12,6,12,6),FontSize=13};panel.Children.Add(size);
            StackPanel duplicateRow=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,14,0,8)};
            CheckBox duplicate=new CheckBox{IsChecked=hideDuplicates};
            duplicateRow.Children.Add(duplicate);
            duplicateRow.Children.Add(new TextBlock{Text="Hide identical extra copies",Margin=new Thickness(10,0,0,0)});
            panel.Children.Add(duplicateRow);
            TextBlock note=new TextBlock{Text="Run Check shown to identify identical contents. Hiding a file does not untick it for saving.",TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=System.Windows.Media.Brushes.SlateGray};
            panel.Children.Add(note);
            StackPanel buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};
            panel.Children.Add(buttons);
            Button clear=new Button{Content="Reset",Margin=new Thickness(0,0,8,0)}; Button apply=new Button{Content="Apply filters",Style=(Style)window.FindResource("Primary")};
            buttons.Children.Add(clear); buttons.Children.Add(apply);
            // Reset changes only the dialog's controls; nothing applies until Apply is pressed.
            clear.Click+=delegate{category.SelectedIndex=0;health.SelectedIndex=0;grouping.SelectedIndex=0;size.Text="0";duplicate.IsChecked=false;};
            apply.Click+=delegate{
                double parsedSize;
                // Negative, NaN and infinite sizes are rejected and the dialog stays open; 0
                // disables the size filter.
                if(!double.TryParse(size.Text, out parsedSize) || double.IsNaN(parsedSize) || double.IsInfinity(parsedSize) || parsedSize<0)
                    { note.Text="Enter a positive size, or 0 to show every size."; return; }
                categoryFilter=(string)category.SelectedItem;healthFilter=(string)health.SelectedItem;groupMode=(string)grouping.SelectedItem;
                minimumMiB=parsedSize;hideDuplicates=duplicate.IsChecked==true;Filter();dialog.Close();
            };
            return dialog;
        }

        // Renders the offscreen copies of the dialogs.
        internal static void RenderHidden(Window target, string path)
        {
            FrameworkElement content = (FrameworkElement)target.Content;
            // Inherit the complete styling context explicitly.
            content.Resources = target.Resources;
            content.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, target.FontFamily);
            content.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, target.FontSize);
            if (content is Control)
                ((Control)content).Background = target.Background;
            // The content has to leave the window first, because a visual can have only one parent
            // and it is re-parented into the capture border below.
            target.Content = null;

            // The border paints the window background behind the content, so transparent areas are
            // filled in the PNG.
            Border capture = new Border();
            capture.Background = target.Background;
            capture.Child = content;
            content = capture;

            HwndSourceParameters parameters = new HwndSourceParameters("Render preview");
            // Window sizes are cast to int for the hidden source and the bitmap; a window whose
            // Width or Height is still NaN cannot be captured this way.
            parameters.Width=(int)target.Width; parameters.Height=(int)target.Height;
            parameters.WindowStyle=unchecked((int)0x80000000);
            // Disposing the source after the save removes the hidden window; the capture only
            // happens while the content is its root visual.
            using (HwndSource source = new HwndSource(parameters))
            {
                source.RootVisual = content;
                content.Measure(new System.Windows.Size(target.Width, target.Height));
                content.Arrange(new System.Windows.Rect(0,0,target.Width,target.Height));
                content.UpdateLayout();
                // Waiting on an empty delegate at ApplicationIdle lets pending layout, binding and
                // render work run before the second layout pass and the capture; removing it can
                // leave bindings or templates unapplied in the saved image.
                content.Dispatcher.Invoke(delegate{}, DispatcherPriority.ApplicationIdle);
                content.UpdateLayout();
                // The bitmap uses 96 DPI, so one device-independent unit is one pixel: a 480 by
                // 650 window gives a 480 by 650 PNG.
                RenderTargetBitmap bitmap=new RenderTargetBitmap((int)target.Width,(int)target.Height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(content);
                PngBitmapEncoder encoder=new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(FileStream stream=File.Create(path)) encoder.Save(stream);
            }
        }

        internal static void StyleDialog(Window target, Window owner) {
            // An owner's icon is preferred, else the shared icon.
            target.Icon = owner != null && owner.Icon != null ? owner.Icon : BrandIdentity.Icon;
            if (owner != null)
                target.Resources = owner.Resources;
            else using (Stream xaml = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml"))
                target.Resources = ((Window)XamlReader.Load(xaml)).Resources;
            target.Background = new SolidColorBrush(Color.FromRgb(243,246,251));
            target.Foreground = new SolidColorBrush(Color.FromRgb(23,36,59));
        }

        private async Task OpenSession() {
            string folder = null, error = null;
            await Task.Run(delegate {
                try {folder=Safety.EnsurePrivateDirectory(SdPath.Combine(appDirectory,"sessions","last"));}
                catch (Exception e) {error="Could not prepare the recovery session folder. "+e.Message;}
            });
            if (error != null) {MessageBox.Show(window,error,"Cannot start recovery",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            // These flags block updates and other actions while the catalogue loads, and keep
            // selection changes from being saved as user edits.
            refreshing = true; catalogBusy = true; selectionDirty = false;
            string catalogPath = null; int[] selected = null; string activeFilter = null;
            Text("SelectionSummary").Text="Loading results…";
            RefreshButtons(); Progress().IsIndeterminate=true; ShowPanel("Results",true);
            await Task.Run(delegate{
                catalogPath=CatalogDb.PathFor(folder); selected=CatalogDb.GetSelectedIds(catalogPath);
                // Failures reading the saved selection or filter are ignored, leaving the default
                // filter.
                try {SelectionStore.Load(folder);activeFilter=SelectionStore.Filter(folder);} catch{}
            });
            // With no current runner session, the source is treated as an image, which keeps a
            // disk number of -1 out of the update disk checks.
            session=new RecoverySession{SourceLabel=runner!=null&&runner.Session!=null?runner.Session.SourceLabel:"Earlier recovery session",SourceIsImage=runner==null||runner.Session==null||runner.Session.SourceIsImage,SourceDiskNumber=-1,Folder=folder,CatalogPath=catalogPath,ProgressPath=SdPath.Combine(folder,"progress.txt"),LogPath=SdPath.Combine(folder,"surebackup.log")};
            ApplyFilter(activeFilter);
            if (File.Exists(session.ProgressPath)) {
                ProgressReport progress=ProgressReport.FromPairs(File.ReadAllLines(session.ProgressPath));
                if (progress.Status=="Finished") {Progress().IsIndeterminate=false;Progress().Value=100;Text("ResultsHeadline").Text="10 Results are ready";Text("ResultsNarrative").Text="The last recovery is complete and remains available below.";}
                else {Progress().IsIndeterminate=false;Progress().Value=0;Text("ResultsHeadline").Text="Recovery was interrupted";Text("ResultsNarrative").Text="The earlier catalogue can still be reviewed and saved.";}
            }
            await LoadCatalog(catalogPath);
            // Ids from the catalogue are turned into "id:" keys; when the catalogue holds no
            // selection, the saved selection file is used instead.
            selectedPaths = selected!=null ? new HashSet<string>(selected.Select(id=>"id:"+id)) : SelectionStore.Load(folder);
            // Selection is matched by Path, so it only applies where a file's Path uses the same
            // key form.
            foreach (RecoveredFile result in catalog.Files) result.Selected=selectedPaths.Contains(result.Path);
            refreshing=false;session.CatalogCount=catalog.Count;session.Summary=catalog.Count.ToString("N0")+" results recorded";
            lastSavedFolder=null;catalogBusy=false;Progress().IsIndeterminate=false;Progress().Value=100;ApplyFilter();StartCatalogWatcher();RefreshButtons();
        }

        private void Preview() {
            Image image = Get<Image>("PreviewImage");
            image.Source=null;
            Get<FrameworkElement>("PreviewVisual").Visibility=Visibility.Visible;
            RecoveredFile file = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
            Get<Button>("RevealButton").IsEnabled=file!=null;
            // Empty and all-zero copies have nothing to preview, and previews wait until the scan
            // stops.
            Get<Button>("OpenPreviewButton").IsEnabled=file!=null && file.ContentStatus!="All zeros" && file.ContentStatus!="Empty" && (runner==null||!runner.Running);
            // While a check runs this button stays enabled so it can act as Stop.
            Get<Button>("CheckContentsButton").IsEnabled=inspectionCancellation!=null || (file!=null && (runner==null||!runner.Running));
            Text("PreviewTitle").Text = file == null ? "Select a file to inspect" : file.Name;
            Text("PreviewDetail").Text = "Image previews become available after the scan ends.";
            if (file == null) return;
            if (file.ContentStatus == "All zeros") {
                Get<FrameworkElement>("PreviewVisual").Visibility=Visibility.Collapsed;
                Text("PreviewDetail").Text = "ALL-ZERO CONTENTS\n\nThis copy contains only zero bytes. It has no photo or video data to display or play. A surviving name and size do not mean the contents survived.\n\nSSD TRIM or overwriting may cause this; the check cannot identify the cause.\n\n"+file.Size+" · "+file.Method;
                return;
            }
            if (runner != null && runner.Running) {
                Text("PreviewDetail").Text = "Still scanning. This file may not be complete yet.";
                return;
            }
            string extension = SdPath.GetExtension(file.Path).ToLowerInvariant();
            // Only common image types up to 32 MiB are decoded inline.
            if (new[]{".jpg",".jpeg",".png",".gif",".bmp"}.Contains(extension) && file.Length <= 32L*1024*1024) {
                try {
                    using (FileStream stream = new FileStream(file.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) {
                        BitmapImage loaded=new BitmapImage();
                        // OnLoad caching reads the whole image before the stream closes; freezing
                        // lets the bitmap outlive the stream. Decoding at 360 pixels wide limits
                        // memory.
                        loaded.BeginInit();loaded.CacheOption=BitmapCacheOption.OnLoad;loaded.DecodePixelWidth=360;loaded.StreamSource=stream;loaded.EndInit();loaded.Freeze();
                        image.Source=loaded;
                    }
                    Text("PreviewDetail").Text = file.ContentStatus+"\n" + file.HealthTip + "\n" + file.Location + "\nImage preview available. Check the full-size copy for damage.";
                } catch {
                    Text("PreviewDetail").Text = "Preview unavailable. The file may be incomplete or unsupported.";
                }
            } else {
                Get<FrameworkElement>("PreviewVisual").Visibility=Visibility.Collapsed;
                Text("PreviewDetail").Text = file.Size + " · " + file.Method + "\n" + file.ContentStatus+"\n" + file.HealthTip + "\n" + file.Location + "\nOpen preview for video samples or supported document text.";
            }
        }
        private void RevealFolder(string path) {
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe",Format.Quote(path)){UseShellExecute=false});
        }

        private async Task CheckSelectedContents() {
            RecoveredFile file = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
            // A second press while a check runs acts as Stop: it cancels the running check and
            // returns without starting another.
            if (inspectionCancellation != null) { inspectionCancellation.Cancel(); return; }
            string extension=file==null?null:SdPath.GetExtension(file.Path).ToLowerInvariant();
            // With no usable single selection, the check falls back to every shown, non-orphan
            // file of a checkable type.
            if (file == null || file.Orphan || !formats.Types.Contains(extension)) {
                await CheckFiles(catalog.Files.Where(result=>Filter(result) && formats.Types.Contains(SdPath.GetExtension(result.Path).ToLowerInvariant()) && !result.Orphan).ToList());
                return;
            }
            await CheckFiles(new List<RecoveredFile>{file});
        }
        private async Task CheckFiles(List<RecoveredFile> files) {
            // Only one check runs at a time, and none while a scan is running.
            if ((runner != null && runner.Running) || inspectionCancellation != null) return;
            inspectionCancellation = new CancellationTokenSource();
            var token = inspectionCancellation.Token;
            Get<Button>("CheckContentsButton").Content="Stop check";
            Get<Button>("CheckShownButton").Content="Stop check";
            Text("PreviewDetail").Text="Checking "+files.Count.ToString("N0")+" suitable files…";
            // Files are checked in batches of 48 so the grid and counters refresh between batches;
            // for 100 files this gives batches of 48, 48 and 4.
            int done=0, held=0; const int Chunk=48; var healthSql=new List<System.Tuple<int,string,string>>();
            for (int start=0;start<files.Count;start+=Chunk) {
                if (token.IsCancellationRequested) break;
                var batch=files.Skip(start).Take(Chunk).ToList();
                // Each batch is checked on a worker thread and only entries with a positive Id are
                // collected, because only those have a catalogue row to update. Cancellation is
                // tested per file, so a stop takes effect within the current batch.
                var updates=await Task.Run(delegate{var changed=new List<System.Tuple<int,string,string>>();foreach(RecoveredFile file in batch){if(token.IsCancellationRequested)break;ContentInspector.Check(file);if(file.Id>0)changed.Add(System.Tuple.Create(file.Id,file.ContentStatus,file.ContentNote));}return changed;});
                healthSql.AddRange(updates);
                // held counts the updates that carry a catalogue Id, which is the figure shown as
                // blank or damaged in the final message.
                done += batch.Count; held += updates.Count;
                ApplyFilter();Text("SelectionSummary").Text="Checked "+done.ToString("N0")+" of "+files.Count.ToString("N0");
                // The short delay yields to the dispatcher so progress text and the Stop button
                // stay responsive between batches.
                await Task.Delay(1);
            }
            // Results are recorded as pending before being written to the catalogue, so they
            // survive if the write below fails; the pending copy is cleared only after a
            // successful write.
            if (session != null) PendingHealthStore.Add(session.Folder,healthSql);
            System.Collections.ArrayList healthArray=new System.Collections.ArrayList();
            foreach(var item in healthSql) healthArray.Add(new System.Collections.ArrayList{item.Item1,item.Item2,item.Item3});
            string healthMessage=null;
            if(session!=null && healthArray.Count>0) {try {CatalogDb.ApplyHealth(session.CatalogPath,healthArray);PendingHealthStore.Clear(session.Folder);} catch{healthMessage=" · updated automatically when you close";} }
            ApplyFilter();
            string verb=token.IsCancellationRequested?"Check stopped":"Check finished";
            Text("PreviewDetail").Text=verb+" after "+done.ToString("N0")+" of "+files.Count.ToString("N0")+(held>0?" · "+held.ToString("N0")+" of the checked recoveries are blank or damaged":"")+(healthMessage ?? "");
            // Clearing the source re-enables the Check buttons and lets the next check start.
            inspectionCancellation.Dispose();inspectionCancellation=null;
            Get<Button>("CheckContentsButton").Content="Check selected contents";
            Get<Button>("CheckShownButton").Content="Check shown contents";
            RefreshButtons();
        }

        private void SetShownSelection(bool select) {
            // The flag stays set while many rows change, and the finally resets it even if one
            // update throws.
            batchSelection=true;
            try {
                // Selecting touches only the rows currently shown, while clearing unselects every
                // file, including hidden ones.
                IEnumerable<RecoveredFile> visible=select ? Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>() : catalog.Files;
                foreach(RecoveredFile file in visible) file.Selected=select;
                if(!select) selectedPaths.Clear();
                selectionDirty=true;
            } finally { batchSelection=false; }
            UpdateSelectionSummary();PersistSelection();
        }

        private void UpdateSelectionSummary() {
            List<RecoveredFile> selected=catalog.Files.Where(file=>file.Selected).ToList();
            Text("SelectedCount").Text=selected.Count.ToString("N0");
            int visible=Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>().Count(file=>file.Selected);
            // Selected files not in the shown rows are reported as hidden by the filter.
            Text("SelectionSummary").Text=selected.Count.ToString("N0")+" selected  ·  "+Format.Bytes(selected.Sum(file=>file.Length))+(selected.Count>visible?"  ·  "+(selected.Count-visible)+" hidden by filter":"");
            bool idle=!exporting&&inspectionCancellation==null&&(runner==null||!runner.Running);
            Get<Button>("CheckShownButton").IsEnabled=inspectionCancellation!=null||(idle&&Get<DataGrid>("ResultsGrid").Items.Count>0);
            Get<Button>("SaveSelectedButton").IsEnabled=idle&&selected.Count>0;
            Get<Button>("SelectShownButton").IsEnabled=!exporting&&Get<DataGrid>("ResultsGrid").Items.Count>0;
            Get<Button>("ClearSelectionButton").IsEnabled=!exporting&&selectedPaths.Count>0;
            Brush current=new SolidColorBrush(Color.FromRgb(40,100,232)),done=new SolidColorBrush(Color.FromRgb(45,133,101)),pending=new SolidColorBrush(Color.FromRgb(170,184,205));
            Get<Border>("StepSource").Background=session==null?current:done;
            // Step colours: blue is current, green is done, grey is pending.
            Get<Border>("StepReview").Background=session==null?pending:selectedPaths.Count>0?done:current;
            Get<Border>("StepSave").Background=lastSavedFolder!=null?done:selectedPaths.Count>0?current:pending;
        }

        private void PersistSelection() {
            // Nothing is written unless the selection changed and a session folder exists.
            if (!selectionDirty || session == null) return;
            try {
                SelectionStore.Save(session.Folder,selectedPaths);
                selectionDirty=false;
            } catch(Exception e) {
                // The flag is cleared even on failure, so a failing save is not retried on every
                // later change.
                selectionDirty=false;
                Text("ListHint").Text="Selection could not be remembered: "+e.Message;
            }
        }

        private async Task<ExportResult> SaveSelectionTo(string destination) {
            // Only one export runs at a time; a second call returns null.
            if (exporting) return null;
            exporting=true;
            Get<Border>("ExportStatus").Visibility=Visibility.Visible;
            Text("ExportStatusText").Text="Preparing to save…";
            Get<ProgressBar>("ExportProgress").Value=0;
            RefreshButtons();
            RecoverySession coldSession=session;
            List<RecoveredFile> selected=null;
            try {
                selected=catalog.Files.Where(file=>file.Selected).ToList();
                if (coldSession != null) {
                    RecoveredFile selectedFile=Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
                    var wanted=new HashSet<int>(selected.Where(file=>file.Id>0).Select(file=>file.Id));
                    List<RecoveredFile> cold;
                    var dictionary=new ConcurrentDictionary<int,RecoveredFile>();
                    // Before saving, the full records of the selected entries are reloaded from
                    // the catalogue on disk, so the export works from stored data rather than the
                    // in-memory list.
                    await Task.Run(delegate{CatalogDb.Load(coldSession.CatalogPath,file=>{if(wanted.Contains(file.Id))dictionary[file.Id]=file;},0,null,true);});
                    // Ids that the catalogue no longer holds are dropped here, so they are not
                    // saved.
                    cold=wanted.Where(id=>dictionary.ContainsKey(id)).Select(id=>dictionary[id]).ToList();
                    // The visible catalogue is replaced by only the reloaded selection; folder
                    // filter and grouping are reset so every entry being saved is shown.
                    catalog=new Catalog();foreach(RecoveredFile file in cold)catalog.Add(file);
                    folderFilter=null;groupMode="No grouping";ApplyFilter();BuildFolderTree();
                    ItemsControl groups=Get<ItemsControl>("ResultsGroups");
                    groups.ItemsSource=new[]{new ResultBucket{Items=catalog.Files}};
                    Get<DataGrid>("ResultsGrid").ItemsSource=catalog.Files;
                    // The previously selected row is matched again by Id, since the reloaded
                    // entries are new objects.
                    if(selectedFile!=null && selectedFile.Id>0) Get<DataGrid>("ResultsGrid").SelectedItem=catalog.Files.FirstOrDefault(file=>file.Id==selectedFile.Id);
                    else Get<DataGrid>("ResultsGrid").SelectedItem=null;
                    Preview();
                }
                // Without a session there is nothing to reload, so an empty catalogue means
                // nothing can be saved and no export is started.
                if(coldSession==null&&catalog.Count==0) return new ExportResult{CopiedFiles=0,ReferenceFiles=0,ZipFileCount=0,Destination=destination,EndedAt=DateTime.Now,Exceptions="No selected files were ready to save. Preview only list entries cannot be saved.",Aborted=false};
                ExportResult result=await Task.Run(delegate{
                    return ResultExporter.Run(coldSession,catalog,destination,(current,total,file,percent)=>{
                        // Progress is reported from the worker thread and marshalled to the
                        // dispatcher with BeginInvoke so the export never waits for the UI.
                        window.Dispatcher.BeginInvoke(new Action(delegate{
                            Get<ProgressBar>("ExportProgress").Value=percent;
                            Text("ExportStatusText").Text="Saving "+current.ToString("N0")+" of "+total.ToString("N0")+"  ·  "+file;
                            Text("PreviewDetail").Text="Saving selected copies: "+current.ToString("N0")+" of "+total.ToString("N0") + "\nOpen Save status for verification details.";
                        }));
                    });
                });
                if (result.CopiedFiles > 0) {
                    lastSavedFolder = result.Destination;
                    Text("PreviewDetail").Text = (result.Cancelled?"Save stopped. " + result.CopiedFiles.ToString("N0")+" files were saved before stopping.":"Saved " + result.CopiedFiles.ToString("N0")+" files safely.") + (result.ReferenceFiles>0 ? "\n"+result.ReferenceFiles.ToString("N0")+" already-saved files were included." : "")+(result.SkippedLatePreview>0?"\n"+result.SkippedLatePreview.ToString("N0")+" preview-only entries appeared after the scan ended and were skipped.":"");
                }
                return result;
            } catch (Exception error) {
                Text("PreviewDetail").Text = "Save stopped before any source file was modified:" + Environment.NewLine + error.Message;
                return new ExportResult{Destination=destination, EndedAt=DateTime.Now, Exceptions=error.Message, Aborted=true};
            } finally {
                exporting=false;
                // Per-file content held in memory and checked hashes are released after every save
                // attempt, including failed ones; orphan entries keep their in-memory data.
                if (selected != null) {
                    foreach (RecoveredFile file in selected) {
                        if (!file.Orphan) file.MemoryData=null;
                        file.CheckedSha256=null;
                    }
                }
                Get<Border>("ExportStatus").Visibility=Visibility.Collapsed;
                Text("ExportStatusText").Text="Saved. Open Save status for verification.";
                UpdateSelectionSummary();RefreshButtons();
            }
        }

        internal static bool UpdateOperationBlocked(bool scanning,bool copying,bool inspecting,bool loading) {
            return scanning || copying || inspecting || loading;
        }

        private void RequireUpdateIdle() {
            // Any scan, export, content check or catalogue load blocks an update.
            if (UpdateOperationBlocked(runner!=null && runner.Running, exporting, inspectionCancellation!=null, refreshing || catalogBusy))
                throw new IOException("Finish or stop the current recovery operation before updating.");
        }

        private void GuardUpdateDownload() {
            RequireUpdateIdle();
            if (Safety.IsPeRamPath(appDirectory))
                throw new IOException("Use Check for updates from the Windows desktop app. Rebuild rescue media separately.");
            RecoverySource selected = Get<ComboBox>("SourceCombo").SelectedItem as RecoverySource;
            HashSet<int> protectedDisks = new HashSet<int>();
            // Source disks of the chosen and the current session are protected; images have no
            // disk to protect.
            if (selected!=null && !selected.IsImage) protectedDisks.Add(selected.DiskNumber);
            if (session!=null && !session.SourceIsImage) protectedDisks.Add(session.SourceDiskNumber);
            foreach (int disk in protectedDisks) {
                // Both the program folder and local app data must be on disks other than a
                // protected source, so downloads never write to the disk being recovered.
                Safety.AssertSeparate(disk, Safety.PhysicalDisks(appDirectory));
                Safety.AssertSeparate(disk, Safety.PhysicalDisks(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            }
        }

        private void PrepareUpdateRestart() {
            GuardUpdateDownload();
            // Selection is saved before the restart so it can be restored afterwards.
            PersistSelection();
        }

        private void OpenUpdates() {
            try {
                RequireUpdateIdle();
                UpdateWindow dialog=new UpdateWindow(window,GuardUpdateDownload,PrepareUpdateRestart);
                // A true dialog result closes the main window to restart into the update.
                if (dialog.ShowDialog()==true) {restartingForUpdate=true;window.Close();}
            } catch (Exception error) { Error(error); }
        }

        private UIElement BuildUpdateArea() {
            StackPanel holder=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(24,0,0,0)};
            holder.Children.Add(new TextBlock{Text="MELRORIA  "+UpdateTrust.Installed,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Foreground=System.Windows.Media.Brushes.SlateGray,FontSize=12,Margin=new Thickness(0,0,0,10)});
            homeUpdates=new Button{Content="Check for updates",Padding=new Thickness(16,8,16,8),MinWidth=160};
            homeUpdates.Click+=delegate{OpenUpdates();};holder.Children.Add(homeUpdates);
            return holder;
        }

        private void BindUpdateButton() {
            Get<Button>("CheckUpdatesButton").Click+=delegate{OpenUpdates();};
        }

        internal static void RenderUpdatePreview(Window dialog,string path) { RenderHidden(dialog,path); }

        /// <summary>
        /// Writes one line per check to the report; returns 0 when every check passes, otherwise 1.
        /// </summary>
        internal int TestUpdateButtons(string report) {
            BindHome(); ShowHome(true);
            Dictionary<string,bool> results=new Dictionary<string,bool>();
            results["Home has Check for updates"]=homeUpdates!=null && Convert.ToString(homeUpdates.Content)=="Check for updates";
            results["Recovery screen has Check for updates"]=Get<Button>("CheckUpdatesButton")!=null;
            results["Recovery scan blocks update"]=UpdateOperationBlocked(true,false,false,false);
            results["File export blocks update"]=UpdateOperationBlocked(false,true,false,false);
            results["Inspection blocks update"]=UpdateOperationBlocked(false,false,true,false);
            results["Loading blocks update"]=UpdateOperationBlocked(false,false,false,true);
            results["Idle allows update"]=!UpdateOperationBlocked(false,false,false,false);
            // This check assumes nothing else has started a scan or session before the home screen
            // is shown.
            results["Viewing home does not start update or recovery"]=runner==null && session==null && !restartingForUpdate;
            File.WriteAllLines(report,results.Select(check=>check.Key+": "+check.Value));
            return results.All(check=>check.Value)?0:1;
        }

        private static string FileFolder(RecoveredFile file) {
            if (string.IsNullOrEmpty(file.OriginalPath)) return null;
            // Forward slashes are normalised so folders compare the same whichever separator was
            // recorded.
            string original=file.OriginalPath.Replace('/','\\');
            int slash=original.LastIndexOf('\\');
            if (slash>=0) return original.Substring(0,slash).TrimEnd('\\');
            // A path without any separator is treated as lying in the root folder.
            return "Root folder";
        }

        private bool InFolder(RecoveredFile file) {
            if (folderFilter == null) return true;
            string folder=FileFolder(file);
            // The "?" filter selects files with no recorded original path.
            if (folderFilter == "?") return folder == null;
            // A folder matches itself or any subfolder; adding the backslash stops "C:\Photos"
            // from matching "C:\Photos2". Comparison ignores case.
            return folder!=null && (folder.Equals(folderFilter,StringComparison.OrdinalIgnoreCase) || folder.StartsWith(folderFilter+"\\",StringComparison.OrdinalIgnoreCase));
        }

        private void BindBrowser() {
            Get<Button>("BrowseToggleButton").Click+=delegate{ShowBrowser(!browsing);};
            Get<TreeView>("FolderTree").SelectedItemChanged+=(sender,e)=>{
                TreeViewItem selected=e.NewValue as TreeViewItem;
                if (buildingFolders || selected==null) return;
                folderFilter=selected.Tag as string;
                Filter();
            };
            Get<DataGrid>("ResultsGrid").MouseDoubleClick+=(sender,e)=>{
                DependencyObject node=e.OriginalSource as DependencyObject;
                // Walking up from the clicked element finds the row; a click inside a checkbox
                // only toggles it and must not open a preview.
                while (node!=null && !(node is DataGridRow)) {
                    if (node is CheckBox) return;
                    // Non-visual elements such as text runs have no visual parent, so the logical
                    // tree is used for them.
                    node=node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
                }
                if (node!=null && Get<Button>("OpenPreviewButton").IsEnabled)
                    Get<Button>("OpenPreviewButton").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
        }

        private void ShowBrowser(bool show) {
            browsing=show;
            Get<FrameworkElement>("SetupPanel").Visibility=show?Visibility.Collapsed:Visibility.Visible;
            Get<FrameworkElement>("BrowserPanel").Visibility=show?Visibility.Visible:Visibility.Collapsed;
            Get<Button>("BrowseToggleButton").Content=show?"← Scan setup":"Browse results →";
            Get<Button>("StartButton").Visibility=show?Visibility.Collapsed:Visibility.Visible;
            Get<Button>("BrowseToggleButton").IsEnabled=session!=null||catalog.Count>0;
            RefreshFolderTree();
        }

        private TreeViewItem BranchItem(FolderBranch branch) {
            TextBlock header=new TextBlock{Text=branch.Name+"  ("+branch.Count.ToString("N0")+")",TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=174,ToolTip=branch.Key};
            TreeViewItem item=new TreeViewItem{Header=header,Tag=branch.Key};
            if (branch.Children.Count>0) {
                // A placeholder child makes the expander arrow show; real children are built on
                // first expansion.
                item.Items.Add(new TreeViewItem());
                bool loaded=false;
                item.Expanded+=(sender,e)=>{
                    // Expanded bubbles up from nested items, so only this item's own event loads
                    // its children, and only once.
                    if (e.OriginalSource!=(object)item || loaded) return;
                    loaded=true;
                    item.Items.Clear();
                    foreach (FolderBranch child in branch.Children.Values) item.Items.Add(BranchItem(child));
                };
            }
            return item;
        }
    }
}
