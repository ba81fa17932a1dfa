/*
 * Drives the results side of the recovery window and the route into updates. A filter dialog
 * writes the category, health, grouping, size and duplicate fields that Filter reads. The preview
 * pane, selection summary and folder tree react to the grid's current item and the catalogue's
 * Selected flags, while selectedPaths and selectionDirty feed PersistSelection. Update actions
 * pass through RequireUpdateIdle, which refuses while a scan, page work, export, content check or
 * load is running. GuardUpdateDownload adds disk separation checks that UpdateWindow calls back
 * into, and RenderHidden and TestUpdateButtons produce an offscreen PNG and a pass/fail report.
 */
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
using Path = System.IO.Path;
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
        /// <summary>
        /// Builds the filter dialog but does not show it; the caller decides how to open it. The
        /// controls start from the current filter fields, and nothing is written back until Apply
        /// succeeds. Closing the window or pressing Reset alone leaves the active filters
        /// untouched.
        /// </summary>
        private Window MakeFilters() {
            Window dialog = new Window();
            dialog.Title="Filter and organise results"; dialog.Width=480;
            double available = SystemParameters.WorkArea.Height;
            // Caps the height at 650 but leaves 60 pixels of the work area free. On a 600-pixel
            // work area the dialog becomes 540 high, and the ScrollViewer handles any overflow.
            dialog.Height=Math.Min(650, available - 60); dialog.ResizeMode=ResizeMode.NoResize;
            dialog.WindowStartupLocation=WindowStartupLocation.CenterOwner; dialog.FontFamily=window.FontFamily; dialog.FontSize=14; dialog.Background=window.Background; dialog.Resources=window.Resources;
            ScrollViewer shell = new ScrollViewer(); dialog.Content=shell;
            StackPanel panel=new StackPanel(){Margin=new Thickness(24)}; shell.Content=panel;
            shell.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
            shell.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
            panel.Children.Add(new TextBlock{Text="Find the copies you want", FontSize=22, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,12)});
            // Appends a label and a box to the panel at call time, so the order of the calls below
            // is the order on screen. SelectedItem only matches when the stored filter string
            // equals one of the options exactly.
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
            // Reset only moves the controls back to their first option, a zero size and an
            // unticked duplicate box; the real filters change only when Apply is pressed.
            clear.Click+=delegate{category.SelectedIndex=0;health.SelectedIndex=0;grouping.SelectedIndex=0;size.Text="0";duplicate.IsChecked=false;};
            apply.Click+=delegate{
                double parsedSize;
                // TryParse uses the current culture, matching how the field was filled. NaN,
                // infinity and negative values keep the dialog open with a message in the note; 0
                // is accepted and means no size limit.
                if(!double.TryParse(size.Text, out parsedSize) || double.IsNaN(parsedSize) || double.IsInfinity(parsedSize) || parsedSize<0)
                    { note.Text="Enter a positive size, or 0 to show every size."; return; }
                categoryFilter=(string)category.SelectedItem;healthFilter=(string)health.SelectedItem;groupMode=(string)grouping.SelectedItem;
                // The fields are assigned before Filter runs so it sees the new values, and the
                // dialog closes only after the grid has been refiltered.
                minimumMiB=parsedSize;hideDuplicates=duplicate.IsChecked==true;Filter();dialog.Close();
            };
            return dialog;
        }

        // Renders the offscreen copies of the dialogs.
        internal static void RenderHidden(Window target, string path)
        {
            // Detaches the window's content and renders it into a PNG at path without showing the
            // window. Resources, font and background are copied onto the content first because,
            // once removed from the window, it no longer inherits them. target.Content is cleared
            // before reparenting, since a visual can have only one parent; the window keeps no
            // content afterwards.
            FrameworkElement content = (FrameworkElement)target.Content;
            // Inherit the complete styling context explicitly.
            content.Resources = target.Resources;
            content.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, target.FontFamily);
            content.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, target.FontSize);
            if (content is Control)
                ((Control)content).Background = target.Background;
            target.Content = null;

            // The Border paints the window background behind the content, so transparent areas of
            // the image are filled rather than left clear.
            Border capture = new Border();
            capture.Background = target.Background;
            capture.Child = content;
            content = capture;

            // An HwndSource gives the content a real presentation source, so layout and templates
            // run as they would in a window. Its size comes from the window's Width and Height,
            // which must therefore hold numbers.
            HwndSourceParameters parameters = new HwndSourceParameters("Render preview");
            parameters.Width=(int)target.Width; parameters.Height=(int)target.Height;
            parameters.WindowStyle=unchecked((int)0x80000000);
            using (HwndSource source = new HwndSource(parameters))
            {
                source.RootVisual = content;
                // Measure and Arrange run at the window size. The empty Invoke at ApplicationIdle
                // then lets queued dispatcher work, such as bindings and deferred layout, finish.
                // The second UpdateLayout picks up whatever that work changed before the bitmap is
                // taken.
                content.Measure(new System.Windows.Size(target.Width, target.Height));
                content.Arrange(new System.Windows.Rect(0,0,target.Width,target.Height));
                content.UpdateLayout();
                content.Dispatcher.Invoke(delegate{}, DispatcherPriority.ApplicationIdle);
                content.UpdateLayout();
                // At 96 DPI one pixel equals one device-independent unit, so a 480 by 650 window
                // gives a 480 by 650 image.
                RenderTargetBitmap bitmap=new RenderTargetBitmap((int)target.Width,(int)target.Height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(content);
                PngBitmapEncoder encoder=new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(FileStream stream=File.Create(path)) encoder.Save(stream);
            }
        }

        /// <summary>
        /// Gives a dialog the owner's icon and resources when there is an owner. Without one, the
        /// main window's XAML is loaded from the assembly's manifest resource only to borrow its
        /// resource dictionary, so styles such as Primary still resolve. Background and foreground
        /// are set the same way in both cases.
        /// </summary>
        internal static void StyleDialog(Window target, Window owner) {
            target.Icon = owner != null && owner.Icon != null ? owner.Icon : BrandIdentity.Icon;
            if (owner != null)
                target.Resources = owner.Resources;
            else using (Stream xaml = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml"))
                target.Resources = ((Window)XamlReader.Load(xaml)).Resources;
            target.Background = new SolidColorBrush(Color.FromRgb(243,246,251));
            target.Foreground = new SolidColorBrush(Color.FromRgb(23,36,59));
        }

        /// <summary>
        /// Refreshes the preview pane for the grid's selected row. Buttons and texts are reset
        /// first. The checks then return early in this order: no selection, all-zero contents, scan
        /// still running. Only after these does it try to load an image.
        /// </summary>
        private void Preview() {
            Image image = Get<Image>("PreviewImage");
            image.Source=null;
            Get<FrameworkElement>("PreviewVisual").Visibility=Visibility.Visible;
            RecoveredFile file = Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
            Get<Button>("RevealButton").IsEnabled=file!=null;
            // Opening a preview needs a selected file with real contents and no running scan. The
            // content check button stays enabled while a check runs, since inspectionCancellation
            // is set during that time.
            Get<Button>("OpenPreviewButton").IsEnabled=file!=null && file.ContentStatus!="All zeros" && file.ContentStatus!="Empty" && (runner==null||!runner.Running);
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
            string extension = Path.GetExtension(file.Path).ToLowerInvariant();
            // Only these extensions are decoded inline, and only up to 32 MiB (33,554,432 bytes).
            // A 40 MiB JPEG falls through to the text branch below.
            if (new[]{".jpg",".jpeg",".png",".gif",".bmp"}.Contains(extension) && file.Length <= 32L*1024*1024) {
                try {
                    // FileShare.ReadWrite lets the file be read while another handle still has it
                    // open for writing.
                    using (FileStream stream = new FileStream(file.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) {
                        BitmapImage loaded=new BitmapImage();
                        // OnLoad reads the whole stream during EndInit, so the stream can be
                        // closed when the using block ends. DecodePixelWidth 360 decodes a reduced
                        // image to save memory, and Freeze makes the bitmap immutable.
                        loaded.BeginInit();loaded.CacheOption=BitmapCacheOption.OnLoad;loaded.DecodePixelWidth=360;loaded.StreamSource=stream;loaded.EndInit();loaded.Freeze();
                        image.Source=loaded;
                    }
                    Text("PreviewDetail").Text = file.ContentStatus+"\n" + file.HealthTip + "\n" + file.Location + "\nImage preview available. Check the full-size copy for damage.";
                } catch {
                    // Any failure to open or decode the file, such as a truncated file, leaves the
                    // image empty and shows this message instead of raising an error.
                    Text("PreviewDetail").Text = "Preview unavailable. The file may be incomplete or unsupported.";
                }
            } else {
                Get<FrameworkElement>("PreviewVisual").Visibility=Visibility.Collapsed;
                Text("PreviewDetail").Text = file.Size + " · " + file.Method + "\n" + file.ContentStatus+"\n" + file.HealthTip + "\n" + file.Location + "\nOpen preview for video samples or supported document text.";
            }
        }
        private void RevealFolder(string path) {
            // Does nothing when the folder no longer exists. The path is quoted so that spaces
            // survive as a single argument to explorer.exe.
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe",Format.Quote(path)){UseShellExecute=false});
        }

        /// <summary>
        /// Ticking applies only to the rows the grid currently shows. Unticking covers the whole
        /// catalogue and empties selectedPaths, so clearing also drops files hidden by the filter.
        /// batchSelection is true only while the loop runs and is reset in finally even if a setter
        /// throws. The summary and the saved selection are then updated once afterwards.
        /// </summary>
        private void SetShownSelection(bool select) {
            batchSelection=true;
            try {
                IEnumerable<RecoveredFile> visible=select ? Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>() : catalog.Files;
                foreach(RecoveredFile file in visible) file.Selected=select;
                if(!select) selectedPaths.Clear();
                selectionDirty=true;
            } finally { batchSelection=false; }
            UpdateSelectionSummary();PersistSelection();
        }

        private void UpdateSelectionSummary() {
            // The selected list comes from the whole catalogue, not from the grid.
            List<RecoveredFile> selected=catalog.Files.Where(file=>file.Selected).ToList();
            Text("SelectedCount").Text=selected.Count.ToString("N0");
            int visible=Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>().Count(file=>file.Selected);
            // The hidden count is the catalogue's selections minus the selections the grid shows.
            // With 10 selected and 7 visible, the text ends with "3 hidden by filter".
            Text("SelectionSummary").Text=selected.Count.ToString("N0")+" selected  ·  "+Format.Bytes(selected.Sum(file=>file.Length))+(selected.Count>visible?"  ·  "+(selected.Count-visible)+" hidden by filter":"");
            // Work counts as idle only when there is no export, no content check and no running
            // scan. Saving additionally needs at least one selected file.
            bool idle=!exporting&&inspectionCancellation==null&&(runner==null||!runner.Running);
            Get<Button>("CheckShownButton").IsEnabled=inspectionCancellation!=null||(idle&&Get<DataGrid>("ResultsGrid").Items.Count>0);
            Get<Button>("SaveSelectedButton").IsEnabled=idle&&selected.Count>0;
            Get<Button>("SelectShownButton").IsEnabled=!exporting&&Get<DataGrid>("ResultsGrid").Items.Count>0;
            Get<Button>("ClearSelectionButton").IsEnabled=!exporting&&selectedPaths.Count>0;
            Brush current=new SolidColorBrush(Color.FromRgb(40,100,232)),done=new SolidColorBrush(Color.FromRgb(45,133,101)),pending=new SolidColorBrush(Color.FromRgb(170,184,205));
            // The three step markers follow these rules. Source is current until a session exists.
            // Review is pending without a session and done once any path is selected. Save is done
            // once a folder has been saved to; otherwise it is current when something is selected.
            Get<Border>("StepSource").Background=session==null?current:done;
            Get<Border>("StepReview").Background=session==null?pending:selectedPaths.Count>0?done:current;
            Get<Border>("StepSave").Background=lastSavedFolder!=null?done:selectedPaths.Count>0?current:pending;
        }

        private void PersistSelection() {
            // Writes only when something has changed and a session provides a folder to store it
            // in.
            if (!selectionDirty || session == null) return;
            try {
                SelectionStore.Save(session.Folder,selectedPaths);
                selectionDirty=false;
            } catch(Exception e) {
                // The flag is cleared on failure too, so the same error is not retried on every
                // call. The message appears in the list hint instead of in a dialog.
                selectionDirty=false;
                Text("ListHint").Text="Selection could not be remembered: "+e.Message;
            }
        }

        /// <summary>
        /// Kept static and free of state so that TestUpdateButtons can check each blocking case
        /// directly.
        /// </summary>
        internal static bool UpdateOperationBlocked(bool scanning,bool copying,bool inspecting,bool loading) {
            return scanning || copying || inspecting || loading;
        }

        private void RequireUpdateIdle() {
            // Any scan, work on a toolkit page, export, content check or catalogue load blocks an
            // update.
            if (UpdateOperationBlocked(runner!=null && runner.Running || pageStack.Any(page=>page.HasWork), exporting, inspectionCancellation!=null, refreshing || catalogBusy))
                throw new IOException("Finish or stop the current recovery operation before updating.");
        }

        /// <summary>
        /// Runs RequireUpdateIdle first, then refuses when the app directory matches
        /// Safety.IsPeRamPath. Each physical source disk, from the combo selection and from the
        /// open session, goes into a set, so a disk named by both is checked only once; image
        /// sources add nothing. For each disk, Safety.AssertSeparate is called against the disks
        /// behind the app directory and behind the local application data folder.
        /// </summary>
        private void GuardUpdateDownload() {
            RequireUpdateIdle();
            if (Safety.IsPeRamPath(appDirectory))
                throw new IOException("Use Check for updates from the Windows desktop app. Rebuild rescue media separately.");
            RecoverySource selected = Get<ComboBox>("SourceCombo").SelectedItem as RecoverySource;
            HashSet<int> protectedDisks = new HashSet<int>();
            if (selected!=null && !selected.IsImage) protectedDisks.Add(selected.DiskNumber);
            if (session!=null && !session.SourceIsImage) protectedDisks.Add(session.SourceDiskNumber);
            foreach (int disk in protectedDisks) {
                Safety.AssertSeparate(disk, Safety.PhysicalDisks(appDirectory));
                Safety.AssertSeparate(disk, Safety.PhysicalDisks(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            }
        }

        /// <summary>
        /// Passed to UpdateWindow for the restart step. The same checks run again, and then the
        /// selection is written so it is not lost when the window closes.
        /// </summary>
        private void PrepareUpdateRestart() {
            GuardUpdateDownload();
            PersistSelection();
        }

        /// <summary>
        /// RequireUpdateIdle runs before the dialog opens, and UpdateWindow is also handed
        /// GuardUpdateDownload and PrepareUpdateRestart to call later. A true dialog result sets
        /// restartingForUpdate before the main window closes. Any exception, including the
        /// IOException from the guards, goes to Error.
        /// </summary>
        private void OpenUpdates() {
            try {
                RequireUpdateIdle();
                UpdateWindow dialog=new UpdateWindow(window,GuardUpdateDownload,PrepareUpdateRestart);
                if (dialog.ShowDialog()==true) {restartingForUpdate=true;window.Close();}
            } catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Stores the button in homeUpdates so that TestUpdateButtons can find it. Both this button
        /// and the recovery screen's button route to OpenUpdates.
        /// </summary>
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
        /// Shows the home screen, then records each check as a name and a boolean. The checks are
        /// written to report one per line, as the name followed by True or False. Returns 0 when
        /// every check passes and 1 otherwise.
        /// </summary>
        internal int TestUpdateButtons(string report) {
            BindHome(); ShowHome(true);
            Dictionary<string,bool> results=new Dictionary<string,bool>();
            results["Home has Check for updates"]=homeUpdates!=null && Convert.ToString(homeUpdates.Tag)=="Check for updates";
            results["Recovery screen has Check for updates"]=Get<Button>("CheckUpdatesButton")!=null;
            results["Recovery scan blocks update"]=UpdateOperationBlocked(true,false,false,false);
            results["File export blocks update"]=UpdateOperationBlocked(false,true,false,false);
            results["Inspection blocks update"]=UpdateOperationBlocked(false,false,true,false);
            results["Loading blocks update"]=UpdateOperationBlocked(false,false,false,true);
            results["Idle allows update"]=!UpdateOperationBlocked(false,false,false,false);
            // Showing the home screen must leave runner, session and the restart flag all unset.
            results["Viewing home does not start update or recovery"]=runner==null && session==null && !restartingForUpdate;
            File.WriteAllLines(report,results.Select(check=>check.Key+": "+check.Value));
            return results.All(check=>check.Value)?0:1;
        }

        /// <summary>
        /// Derives the original folder from OriginalPath after turning forward slashes into
        /// backslashes. For example, DCIM/100/a.jpg gives DCIM\100. A name with no separator gives
        /// "Root folder", and a file with no original path gives null.
        /// </summary>
        private static string FileFolder(RecoveredFile file) {
            if (string.IsNullOrEmpty(file.OriginalPath)) return null;
            string original=file.OriginalPath.Replace('/','\\');
            int slash=original.LastIndexOf('\\');
            if (slash>=0) return original.Substring(0,slash).TrimEnd('\\');
            return "Root folder";
        }

        /// <summary>
        /// A null filter passes every file. "?" keeps only files whose folder is unknown. Any other
        /// value matches that folder or anything below it. The added backslash stops DCIM from
        /// matching DCIM2 while still matching DCIM\100, and case is ignored throughout.
        /// </summary>
        private bool InFolder(RecoveredFile file) {
            if (folderFilter == null) return true;
            string folder=FileFolder(file);
            if (folderFilter == "?") return folder == null;
            return folder!=null && (folder.Equals(folderFilter,StringComparison.OrdinalIgnoreCase) || folder.StartsWith(folderFilter+"\\",StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Wires up the browse toggle, folder tree selection and double-clicks in the results grid.
        /// </summary>
        private void BindBrowser() {
            Get<Button>("BrowseToggleButton").Click+=delegate{ShowBrowser(!browsing);};
            Get<TreeView>("FolderTree").SelectedItemChanged+=(sender,e)=>{
                TreeViewItem selected=e.NewValue as TreeViewItem;
                // Selection changes raised while buildingFolders is set are ignored, so rebuilding
                // the tree does not trigger a refilter. The item's Tag holds the folder key that
                // InFolder compares against.
                if (buildingFolders || selected==null) return;
                folderFilter=selected.Tag as string;
                Filter();
            };
            Get<DataGrid>("ResultsGrid").MouseDoubleClick+=(sender,e)=>{
                // Walks up from the clicked element to its row. Meeting a CheckBox on the way ends
                // the handler, so double-clicking the tick box only toggles it. Non-visual
                // elements, such as text runs, are followed through the logical tree instead.
                DependencyObject node=e.OriginalSource as DependencyObject;
                while (node!=null && !(node is DataGridRow)) {
                    if (node is CheckBox) return;
                    node=node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
                }
                // Reuses the preview button's own Click handler, and only when that button is
                // enabled, so the same conditions apply as for a real click.
                if (node!=null && Get<Button>("OpenPreviewButton").IsEnabled)
                    Get<Button>("OpenPreviewButton").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
        }

        private void ShowBrowser(bool show) {
            // The toggle is enabled only when there is a session or catalogue content to browse.
            // The tree is rebuilt each time the view switches.
            browsing=show;
            Get<FrameworkElement>("SetupPanel").Visibility=show?Visibility.Collapsed:Visibility.Visible;
            Get<FrameworkElement>("BrowserPanel").Visibility=show?Visibility.Visible:Visibility.Collapsed;
            Get<Button>("BrowseToggleButton").Content=show?"← Scan setup":"Browse results →";
            Get<Button>("StartButton").Visibility=show?Visibility.Collapsed:Visibility.Visible;
            Get<Button>("BrowseToggleButton").IsEnabled=session!=null||catalog.Count>0;
            RefreshFolderTree();
        }

        /// <summary>
        /// Builds tree items lazily. A branch with children gets one empty placeholder so the
        /// expander arrow appears. On the first expansion of this item, the placeholder is replaced
        /// with real child items built by this same method. The OriginalSource check ignores
        /// Expanded events bubbling up from descendants, and the loaded flag, captured per item,
        /// stops the children from being rebuilt.
        /// </summary>
        private TreeViewItem BranchItem(FolderBranch branch) {
            // Long names are clipped with an ellipsis at 174 pixels, and the full key is shown in
            // the tooltip.
            TextBlock header=new TextBlock{Text=branch.Name+"  ("+branch.Count.ToString("N0")+")",TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=174,ToolTip=branch.Key};
            TreeViewItem item=new TreeViewItem{Header=header,Tag=branch.Key};
            if (branch.Children.Count>0) {
                item.Items.Add(new TreeViewItem());
                bool loaded=false;
                item.Expanded+=(sender,e)=>{
                    if (e.OriginalSource!=item || loaded) return;
                    loaded=true;
                    item.Items.Clear();
                    foreach (FolderBranch child in branch.Children.Values) item.Items.Add(BranchItem(child));
                };
            }
            return item;
        }
    }
}
