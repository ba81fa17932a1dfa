/*
 * Runs the recovery window's user actions: reopening a saved scan, checking the highlighted
 * result, copying selected files elsewhere, showing a drive picker and refreshing temperature
 * readings on a view tick. The handlers share state fields such as session, runner, exporting,
 * inspectionCancellation and temperatureBusy, and test them first so long operations do not
 * overlap. It also declares the shapes of signed update data: an envelope holding a payload and
 * signature, a release with optional parts, and a verified wrapper that compares versions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Microsoft.Win32;

namespace AlleZa {
public sealed partial class App {
 /// <summary>
 /// Both loads finish into locals before any field changes, so if either throws, Error reports it
 /// and the current session and selection stay as they were.
 /// </summary>
 async Task Recent(){
  var d=new OpenFileDialog();
  d.Title="Open a saved scan";
  d.Filter="Recovery scan (session.xml)|session.xml";
  d.CheckFileExists=true;
  if(d.ShowDialog(window)!=true)return;
  try{
   // Runs while session still refers to the outgoing scan.
   PersistSelection();
   var loaded=RecoverySession.Load(d.FileName);
   var restored=SelectionStore.Load(loaded.Folder);
   session=loaded;
   selectedPaths=restored;
   selectionDirty=false;
   folderFilter=null;
   lastSavedFolder=null;
   Get<Button>("OpenSavedButton").IsEnabled=false;
   // Nulling the runner also clears the runner guard that Save and PermittedDrives check.
   if(runner!=null){runner.Dispose();runner=null;}
   Text("StatusTitle").Text=session.Status;
   // A Completed scan gets fixed guidance text; any other status shows the scan's own message.
   Text("StatusDetail").Text=session.Status=="Completed"?"Files are already in your workspace. Open them directly, or optionally copy selected files to another folder.":session.Message;
   Get<ProgressBar>("Progress").IsIndeterminate=false;
   Get<ProgressBar>("Progress").Value=session.Status=="Completed"?100:0;
   Text("ProgressLabel").Text=session.Status=="Completed"?"100%":"SAVED SCAN";
   Get<Button>("FolderButton").IsEnabled=Get<Button>("LogButton").IsEnabled=true;
   await ReadCatalog();
   ShowBrowser(true);
  }catch(Exception ex){Error(ex);}
 }

 async Task QuickCheck(){
  var selected=Get<DataGrid>("ResultsGrid").SelectedItem as RecoveredFile;
  // With no highlighted row an empty list is passed, never null.
  await CheckFiles(selected==null?new List<RecoveredFile>():new List<RecoveredFile>{selected});
 }

 /// <summary>
 /// Returns null if a copy is already running, on an early cancel or on failure; the exporting flag
 /// blocks re-entry until the finally block clears it.
 /// </summary>
 async Task<ExportResult> Save(string destination){
  if(exporting)return null;
  var set=catalog.Files.Where(x=>IsSelectedFile(x)).ToList();
  // Because && binds tighter than ||, the last test is runner!=null&&runner.Running.
  if(set.Count==0||session==null||runner!=null&&runner.Running)return null;
  exporting=true;
  exportCancellation=new CancellationTokenSource();
  Busy(true);Get<DataGrid>("ResultsGrid").IsEnabled=false;Get<TextBox>("SearchBox").IsEnabled=false;
  Get<Button>("CancelSaveButton").Visibility=Visibility.Visible;
  Text("StatusTitle").Text="Copying selected files…";
  // Created on the UI thread, so progress reports from the background copy run ShowExportProgress
  // back on that thread.
  var progress=new Progress<ExportProgress>(ShowExportProgress);
  try{
   PersistSelection();
   var result=await Task.Run(()=>SelectionExporter.Save(session,set,destination,progress,exportCancellation.Token));
   lastSavedFolder=result.Folder;
   Get<Button>("OpenSavedButton").IsEnabled=true;
   Text("StatusTitle").Text=result.Cancelled?"Copy cancelled":result.Errors.Count>0?"Copy finished with errors":"Selected files copied";
   // The bar is forced to 100 only when nothing was cancelled and no errors were recorded.
   if(!result.Cancelled&&result.Errors.Count==0)Get<ProgressBar>("Progress").Value=100;
   // For example, 3 copied out of 5 selected reads "3 of 5 selected files copied to" followed by
   // the folder.
   Text("StatusDetail").Text=result.Copied+" of "+set.Count+" selected files copied to "+result.Folder+(result.Errors.Count>0?". See save-report.txt for errors.":". Your workspace files remain available.");
   return result;
  }catch(OperationCanceledException){
   Text("StatusTitle").Text="Copy cancelled";
   Text("StatusDetail").Text="Cancelled before copying began. The workspace files remain available.";
   return null;
  }catch(Exception ex){Text("StatusTitle").Text="Could not copy selected files";Text("StatusDetail").Text=ex.Message;Error(ex);return null;}
  finally{exporting=false;exportCancellation.Dispose();exportCancellation=null;Get<Button>("CancelSaveButton").Visibility=Visibility.Collapsed;Get<DataGrid>("ResultsGrid").IsEnabled=true;Get<TextBox>("SearchBox").IsEnabled=true;Busy(false);UpdateSelectionSummary();}
 }
 async void PermittedDrives(object s,RoutedEventArgs e){
  // Ignored while a copy, an inspection or a running scan is in progress.
  if(exporting||inspectionCancellation!=null||(runner!=null&&runner.Running))return;
  await Refresh();
  // A missing source list becomes an empty list, so the picker still opens.
  var allSources=Get<ComboBox>("SourceCombo").ItemsSource as IEnumerable<RecoverySource>;var sources=allSources==null?new RecoverySource[0].ToList():allSources.ToList();
  var picker=MakeDrivePicker(sources);picker.Owner=window;picker.ShowDialog();
 }
 async Task RefreshTemperatures(){
  // temperatureBusy stops overlapping reads; temperatureClosed stops any read after closing.
  if(temperatureBusy||temperatureClosed)return;
  temperatureBusy=true;
  try{var snapshot=await Task.Run(ReadTemperatures);
   // A reading that finishes after closing is discarded.
   if(!temperatureClosed){temperatures=snapshot;DisplayTemperatures(snapshot);}}
  finally{temperatureBusy=false;}
 }
 async void ViewTick(object s,EventArgs e){
  // The ?. makes a null temperatureCopy count as not visible.
  if(home.Visibility!=Visibility.Visible&&temperatureCopy?.IsVisible!=true)return;
  DisplayTemperatures(temperatures);
  // The last reading is redrawn every tick; one 14 seconds old is only redrawn, while one 15
  // seconds old starts a new read.
  if(!temperatureBusy&&DateTime.UtcNow-temperatures.ReadUtc>=TimeSpan.FromSeconds(15))await RefreshTemperatures();
 }
}

/// <summary>
/// Lower-case property names match the serialized keys as written.
/// </summary>
public sealed class UpdateEnvelope {
 public string payload{get;set;}
 public string signature{get;set;}
}

/// <summary>
/// Describes one piece of a release by file name, byte size and SHA-256 hash.
/// </summary>
public sealed class UpdatePart {
 public string file{get;set;}
 public long size{get;set;}
 public string sha256{get;set;}
}

public sealed class UpdateRelease {
 public string kind{get;set;}
 public UpdatePart[] parts{get;set;}
 public int format{get;set;}
 public string product{get;set;}
 public string channel{get;set;}
 public string version{get;set;}
 public string publishedUtc{get;set;}
 public string file{get;set;}
 public long size{get;set;}
 public string sha256{get;set;}
 public string notes{get;set;}
}

/// <summary>
/// The internal constructor means only this assembly can create one.
/// </summary>
public sealed class VerifiedUpdate {
 public readonly UpdateRelease Release;
 public readonly string Envelope;
 internal VerifiedUpdate(UpdateRelease release,string envelope){
  Release=release;
  Envelope=envelope;
 }
 /// <summary>
 /// Strictly greater, so an equal version is not treated as newer.
 /// </summary>
 public bool IsNewerThan(Version installed)=>UpdateTrust.ParseVersion(Release.version)>installed;
}
}
