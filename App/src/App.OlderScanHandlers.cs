/*
 * Connects window events to async work for a recovery app: listing source devices, polling a
 * running scan, reloading its results catalog and reporting export progress. Tick is the polling
 * path. On each call it saves the selection. While the runner is active, it either finalizes the
 * status display once Poll returns true, or shows progress and reloads the catalog every third
 * tick. Refresh and ReadCatalog skip overlapping calls through their busy flags instead of queuing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlleZa {
 public sealed partial class App {
  bool exporting;
  System.Threading.Tasks.Task catalogRead;
  /// <summary>
  /// Tree node whose children are kept in sorted order by key, compared case-insensitively.
  /// </summary>
  sealed class FolderBranch{public string Name;public string Key;public int Count;public readonly SortedDictionary<string,FolderBranch> Children=new SortedDictionary<string,FolderBranch>(StringComparer.OrdinalIgnoreCase);}
  async void RefreshSources(object o,RoutedEventArgs e){await Refresh();}
  async void CheckSelected(object o,RoutedEventArgs e){await CheckSelectedContents();}
  async void CheckAllContents(object o,RoutedEventArgs e){await CheckFiles(Get<DataGrid>("ResultsGrid").Items.Cast<RecoveredFile>().ToList());}
  async void Reopen(object o,RoutedEventArgs e){await OpenSession();}
  async void Export(object o,RoutedEventArgs e){
   using(var d=new System.Windows.Forms.FolderBrowserDialog{Description="Optional: copy selected workspace files to another folder. Use a different physical device from the source.",ShowNewFolderButton=false}){
    if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK)await SaveSelectionTo(d.SelectedPath);
   }
  }
  async void TimerTick(object o,EventArgs e){await Tick();}
  async void DrivesChanged(object o,EventArgs e){await Refresh();}
  /// <summary>
  /// Reports are ignored unless an export is running. A TotalBytes of zero shows 0 instead of
  /// dividing by zero, and 50 of 200 bytes copied shows 25.
  /// </summary>
  void ShowExportProgress(ExportProgress p){if(!exporting)return;
  Get<ProgressBar>("Progress").IsIndeterminate=false;Get<ProgressBar>("Progress").Value=p.TotalBytes==0?0:100.0*p.BytesCopied/p.TotalBytes;Text("StatusDetail").Text=p.Completed+" of "+p.Total+" files copied · "+p.FileName;}
  TemperatureSnapshot CurrentTemperatures(){return ReadTemperatures();}
  /// <summary>
  /// Depth-first walk that yields each child before that child's own descendants.
  /// </summary>
  static IEnumerable<DependencyObject> VisualChildren(DependencyObject root){for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualTreeHelper.GetChild(root,i);yield return child;foreach(var inner in VisualChildren(child))yield return inner;}}
 /// <summary>
 /// A previously chosen image source is appended to the fresh device list, and it is reselected
 /// only when both Path and Identity match. The refresh button comes back only if neither an export
 /// nor a scan is running.
 /// </summary>
 async System.Threading.Tasks.Task Refresh(){if(refreshing)return;refreshing=true; Get<Button>("RefreshButton").IsEnabled=false;try{var previous=Get<ComboBox>("SourceCombo").SelectedItem as RecoverySource;var rows=await System.Threading.Tasks.Task.Run(()=>DiskInventory.Read());if(previous!=null&&previous.IsImage)rows.Add(previous);Get<ComboBox>("SourceCombo").ItemsSource=rows;if(previous!=null)Get<ComboBox>("SourceCombo").SelectedItem=rows.FirstOrDefault(x=>x.Path==previous.Path&&x.Identity==previous.Identity);if(rows.Count==0)Text("SourceHint").Text="No readable devices detected. Connect a card reader and refresh.";}catch(Exception x){Text("SourceHint").Text="Could not list drives: "+x.Message;}finally{refreshing=false; Get<Button>("RefreshButton").IsEnabled=!exporting && (runner==null||!runner.Running);}}
  /// <summary>
  /// The pending periodic load is awaited before the final ReadCatalog, because ReadCatalog returns
  /// at once while catalogBusy is set and the final results would otherwise be skipped.
  /// </summary>
  async System.Threading.Tasks.Task Tick(){PersistSelection();if(runner!=null&&runner.Running){if(runner.Poll()){Busy(false);Get<ProgressBar>("Progress").IsIndeterminate=false;Get<ProgressBar>("Progress").Value=session.Status=="Completed"?100:runner.Percent??0;Text("StatusTitle").Text=session.Status=="Completed"?"Scan finished · files are in your workspace":session.Status;Text("StatusDetail").Text=session.Message;Text("ProgressLabel").Text=session.Status=="Completed"?"100%":"STOPPED";if(catalogRead!=null)await catalogRead;await ReadCatalog();Preview();}else{ShowScanProgress(runner.Progress);if(++ticks%3==0){catalogRead=ReadCatalog();await catalogRead;}}}}
  /// <summary>
  /// The folder is captured before the background read, and the results are dropped if the session
  /// switched folders meanwhile. Each file's selection is restored from selectedPaths, and elapsed
  /// time is shown only while a scan runs.
  /// </summary>
  async System.Threading.Tasks.Task ReadCatalog(){if(catalogBusy||session==null)return;catalogBusy=true;var folder=session.Folder;try{var running=runner!=null&&runner.Running;var loaded=await System.Threading.Tasks.Task.Run(()=>Catalog.Read(folder,running));if(session.Folder!=folder)return;foreach(var file in loaded.Files){file.Selected=selectedPaths.Contains(file.Path);file.PropertyChanged+=FileChanged;}catalog=loaded;Filter();Text("Stats").Text=catalog.Count.ToString("N0")+" files found  ·  "+Format.Bytes(catalog.Bytes)+" in scan workspace"+(running?("  ·  "+(DateTime.Now-started).ToString("hh\\:mm\\:ss")+" elapsed"):"");}catch(Exception x){Text("ListHint").Text="Could not read results: "+x.Message;}finally{catalogBusy=false;}}
 }
}
