/*
 * Builds the main recovery window and runs its workflow. The user picks a drive or raw image and a
 * workspace folder, then starts a scan through RecoveryRunner. A 500 ms timer polls the runner and
 * updates the labels and progress bar until it finishes, then loads the catalog of found files
 * into the grid. Scans, drive refreshes and the copy, check, imaging and SMART jobs all count
 * toward Busy; UpdateControls and the action methods use it so these operations don't overlap
 * while Stop stays usable. The grid shows filtered lists of the same RecoveredFile objects, so
 * Copy ticks survive a change of search. A --smoke mode drives the same form without input and
 * writes pass/fail results.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace AlleZa {
public sealed class RescueForm : Form {
 /// <summary>
 /// The program's base directory, passed to RecoveryRunner and DiskImaging.
 /// </summary>
 readonly string app=AppDomain.CurrentDomain.BaseDirectory;
 readonly ComboBox sources=new ComboBox(),mode=new ComboBox(),profile=new ComboBox();
 readonly TextBox workspace=new TextBox(),search=new TextBox();
 readonly Label status=new Label(),detail=new Label();
 /// <summary>
 /// Maximum is 1000 rather than 100 so percentages keep one decimal: 42.5% is drawn as 425.
 /// </summary>
 readonly ProgressBar scanBar=new ProgressBar{Dock=DockStyle.Fill,Maximum=1000};
 readonly DataGridView grid=new DataGridView();
 readonly FlowLayoutPanel controls=new FlowLayoutPanel(),actions=new FlowLayoutPanel();
 readonly Button stop=new Button();
 Button openRecovered;
 /// <summary>
 /// Ticks only between StartScan and the end of the scan, when Poll stops it.
 /// </summary>
 readonly System.Windows.Forms.Timer poll=new System.Windows.Forms.Timer{Interval=500};
 /// <summary>
 /// runner exists only after the first scan. session comes from that runner or from a saved scan.
 /// catalog starts empty so Filter can bind before any scan. job is non-null only while a
 /// background copy, check, image or SMART read is running.
 /// </summary>
 RecoveryRunner runner;RecoverySession session;Catalog catalog=new Catalog();CancellationTokenSource job;
 /// <summary>
 /// True while the drive list is being read, so Busy stays set and the panels stay locked during
 /// the refresh.
 /// </summary>
 bool refreshing;
 /// <summary>
 /// Folder of the latest scan load, export or image. The smoke test reads it to prove an export
 /// went somewhere other than the workspace.
 /// </summary>
 string lastFolder;
 /// <summary>
 /// With test set, the drive inventory is not read on Shown, so the smoke run starts with no
 /// sources and no selection.
 /// </summary>
 public RescueForm(bool test=false){
  Text="Fernwood Labs · Rescue";Size=new Size(1150,800);MinimumSize=new Size(920,650);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);BackColor=Color.FromArgb(243,246,251);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=6};Controls.Add(root);
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));root.RowStyles.Add(new RowStyle(SizeType.Absolute,165));root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,85));root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
  root.Controls.Add(new Label{Text="ZALDAVO Rescue\nFiles are recovered into your workspace. Copying elsewhere is optional.",Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,15,FontStyle.Bold)},0,0);
  controls.Dock=DockStyle.Fill;controls.AutoScroll=true;root.Controls.Add(controls,0,1);
  sources.Width=490;sources.DropDownStyle=ComboBoxStyle.DropDownList;controls.Controls.Add(sources);Button("Refresh drives",controls,async()=>await RefreshSources());Button("Open image",controls,ChooseImage);Button("Open saved scan",controls,OpenScan);
  // Ends the row after the last control added, so the workspace box starts a new line.
  controls.SetFlowBreak(controls.Controls[controls.Controls.Count-1],true);
  workspace.Width=610;workspace.ReadOnly=true;RescueText.PlaceholderCompat(workspace,"Choose a workspace on a separate NTFS/exFAT drive");controls.Controls.Add(workspace);Button("Choose workspace",controls,()=>ChooseFolder(workspace));controls.SetFlowBreak(controls.Controls[controls.Controls.Count-1],true);
  mode.Items.AddRange(new object[]{"Standard scan","Thorough scan","Content scan"});mode.SelectedIndex=0;mode.DropDownStyle=ComboBoxStyle.DropDownList;mode.Width=200;controls.Controls.Add(mode);Button("Scan info",controls,ScanInfo);
  profile.Items.AddRange(new object[]{"All files","Photos","Videos","Documents"});profile.SelectedIndex=0;profile.DropDownStyle=ComboBoxStyle.DropDownList;profile.Width=145;controls.Controls.Add(profile);
  Button("Start scan",controls,StartScan);
  Button("Create image",controls,async()=>await ImageDisk(null));
  // Passing the chosen image.xml path resumes that imaging session; Create image passes null to
  // start a new one.
  Button("Resume image",controls,async()=>{using(var d=new OpenFileDialog{Filter="Imaging session|image.xml"})if(d.ShowDialog()==DialogResult.OK)await ImageDisk(d.FileName);});
  Button("SMART",controls,async()=>await Smart());
  var lower=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1};root.Controls.Add(lower,0,2);
  status.Dock=detail.Dock=DockStyle.Fill;
  status.Font=new Font(Font,FontStyle.Bold);status.Text="Choose a drive or image";detail.Text="Recovered files go into your workspace on another physical device. X: is temporary RAM.";
  lower.Controls.Add(status,0,0);lower.Controls.Add(detail,0,1);lower.RowStyles.Add(new RowStyle(SizeType.Absolute,24));lower.RowStyles.Add(new RowStyle(SizeType.Percent,100));lower.RowStyles.Add(new RowStyle(SizeType.Absolute,12));
  lower.Controls.Add(scanBar,0,2);
  grid.Dock=DockStyle.Fill;grid.AutoGenerateColumns=false;grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.BackgroundColor=Color.White;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
  // Only the Copy checkbox is editable. Every other column is read-only text bound to a
  // RecoveredFile property by name.
  grid.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText="Copy",DataPropertyName="Selected",Width=48});Col("Name","Name",230);Col("Size","Size",85);Col("Type","Type",65);Col("Method","Method",150);Col("Contents","ContentStatus",180);Col("Original folder","Location",260);
  root.Controls.Add(grid,0,3);
  // Commits a checkbox click at once, so Selected changes on the bound RecoveredFile without the
  // user leaving the cell.
  grid.CurrentCellDirtyStateChanged+=(s,e)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
  // Suppresses the grid's default exception for a value it cannot show and reports it in the
  // detail line instead.
  grid.DataError+=(s,e)=>{e.ThrowException=false;detail.Text="A result could not be displayed: "+e.Exception.Message;};
  actions.Dock=DockStyle.Fill;actions.AutoScroll=true;
  root.Controls.Add(actions,0,4);
  openRecovered=Button("Open recovered files",actions,OpenRecoveredFiles);
  search.Width=185;actions.Controls.Add(search);search.TextChanged+=(s,e)=>Filter();
  // Stop signals both the scan runner and any job token. Each operation checks these itself, so
  // the status only says it will stop after the current step.
  Button("Select shown",actions,()=>SelectShown(true));Button("Clear shown",actions,()=>SelectShown(false));Button("Check selected",actions,async()=>await CheckSelected());Button("Copy selected to another folder",actions,async()=>{using(var d=new FolderBrowserDialog{Description="Optional: copy selected workspace files to another folder on a separate NTFS/exFAT device"})if(d.ShowDialog()==DialogResult.OK)await SaveSelected(d.SelectedPath);});stop.Text="Stop";stop.AutoSize=true;actions.Controls.Add(stop);stop.Click+=(s,e)=>{if(runner!=null&&runner.Running)runner.Stop("Stopped by you");if(job!=null)job.Cancel();status.Text="Stopping after the current operation…";};
  var help=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};root.Controls.Add(help,0,5);
  Button("Command prompt",help,()=>Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"cmd.exe")){UseShellExecute=false,WorkingDirectory=Environment.SystemDirectory}));
  Button("Memory test guide",help,MemoryGuide);
  help.Controls.Add(new Label{Text="BitLocker needs your key. Load storage drivers with drvload.",AutoSize=true,Margin=new Padding(8)});
  poll.Tick+=(s,e)=>Poll();
  // Closing is refused while Busy, so a running scan or job can't lose its window. Otherwise the
  // timer stops and the runner is disposed.
  FormClosing+=(s,e)=>{if(Busy){e.Cancel=true;MessageBox.Show(this,"Stop the current operation and wait for it to finish before closing.","ZALDAVO Rescue");}else{poll.Stop();if(runner!=null)runner.Dispose();}};
  if(!test)Shown+=async(s,e)=>await RefreshSources();
  // Binds the empty catalog and sets the idle control state before the form is shown.
  Filter();UpdateControls();
 }
 /// <summary>
 /// Set while any of the three kinds of work is active. Every guard and every enable/disable
 /// decision in the form reads it.
 /// </summary>
 bool Busy{get {return job!=null||refreshing||(runner!=null&&runner.Running);}}
 /// <summary>
 /// Does nothing until a scan has run or a saved scan is loaded. A missing workspace raises an
 /// IOException, which the Button wrapper shows in a message box.
 /// </summary>
 void OpenRecoveredFiles(){
  if(session==null)return;
  string folder=Path.GetFullPath(session.Folder);
  if(!Directory.Exists(folder))throw new IOException("The workspace is unavailable. Reconnect its drive and open the saved scan again.");
  // When explorer.exe exists, the shell opens the folder. Otherwise the built-in browser from
  // MakeWorkspaceBrowser is shown modally.
  if(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"))){
   Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});
   return;
  }
  using(var view=MakeWorkspaceBrowser(folder))view.ShowDialog(this);
 }
 /// <summary>
 /// Builds, without showing, a small browser limited to root and its subfolders. The list box and
 /// the entries list share indexes, so entries[i] is the full path of item i.
 /// </summary>
 Form MakeWorkspaceBrowser(string root){
  var view=new Form{Text="Recovered files · workspace",Size=new Size(850,620),MinimumSize=new Size(600,400),StartPosition=FormStartPosition.CenterParent,Font=Font,Padding=new Padding(16)};
  var path=new TextBox{ReadOnly=true,Dock=DockStyle.Top};var note=new Label{Text="Files are already stored here. Double-click a folder to browse; select a file to see its full path.",Dock=DockStyle.Top,Height=44};var list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true};var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42};
  // The Fill list is added first, so it docks last and takes the space left by the path box, note
  // and button bar.
  view.Controls.Add(list);view.Controls.Add(path);view.Controls.Add(note);view.Controls.Add(buttons);
  string current=root;List<string> entries=new List<string>();
  // Each folder load replaces entries and the list items together, keeping their indexes in step.
  // The folder goes through Safety.RejectReparsePoints before it is read.
  Action<string> load=null;load=delegate(string folder){
   Safety.RejectReparsePoints(folder);current=folder;path.Text=current;
   // Sorting on !Directory.Exists puts folders (false) before files (true), each group then
   // ordered by name.
   entries=Directory.GetDirectories(folder).Concat(Directory.GetFiles(folder)).OrderBy(x=>!Directory.Exists(x)).ThenBy(x=>Path.GetFileName(x)).ToList();
   list.Items.Clear();foreach(string item in entries)list.Items.Add((Directory.Exists(item)?"[Folder] ":"")+Path.GetFileName(item));
  };
  // Going up stops at root, compared without case. From root\a, one click loads root and further
  // clicks do nothing.
  Button("Up one folder",buttons,delegate(){if(!string.Equals(current,root,StringComparison.OrdinalIgnoreCase))load(Path.GetDirectoryName(current));});
  Button("Close",buttons,delegate(){view.Close();});
  list.SelectedIndexChanged+=delegate(object s,EventArgs e){if(list.SelectedIndex>=0)path.Text=entries[list.SelectedIndex];};
  // Double-clicking a file does nothing; only folders load. A folder that fails to load shows its
  // error, and the previous listing stays in place.
  list.DoubleClick+=delegate(object s,EventArgs e){if(list.SelectedIndex>=0){string target=entries[list.SelectedIndex];if(Directory.Exists(target))try{load(target);}catch(Exception ex){MessageBox.Show(view,ex.Message,"Workspace folder");}}};
  load(root);
  return view;
 }
 /// <summary>
 /// Shows fixed text describing the three scan modes and the progress display, in a modal read-only
 /// box.
 /// </summary>
 void ScanInfo(){
  using(var info=new Form{Text="Scan information · ZALDAVO",Size=new Size(760,740),MinimumSize=new Size(480,400),StartPosition=FormStartPosition.CenterParent,Padding=new Padding(20)}){
   info.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,Dock=DockStyle.Fill,Font=new Font("Segoe UI",11),Text=
"STANDARD SCAN - default\r\n"+
"1. Detects recognised filesystems and searches their file records, including deleted records where supported. Uses surviving names, folders and allocation information when available.\r\n"+
"2. Runs a whole-source content/signature search for photos, videos, documents and other selected types.\r\n\r\n"+
"THOROUGH SCAN - most recovery checks\r\n"+
"Includes everything in Standard, plus a whole-source search for lost filesystems; additional content and orphaned-record checks; video-index/fragment reconstruction; old SD-card layout and allocation-table recovery; and archive/document salvage where supported. Usually takes longest. Useful after formatting or when Standard misses files.\r\n\r\n"+
"CONTENT SCAN - fewer checks\r\n"+
"Runs only the whole-source content/signature search. Skips MELRORIA's file-record, lost-filesystem and reconstruction searches. Original names and folders are usually unavailable. It often takes less time, but it is not a quick directory scan: it still reads the whole source.\r\n\r\n"+
"PROGRESS AND TIME LEFT\r\n"+
"The percentage measures the current pass, using source positions or records examined. It resets when the next pass starts. It is not an overall completion percentage: the amount of later reconstruction work is not known in advance.\r\n"+
"Time left is an estimate for the current pass, based on recent measured progress. It appears once enough progress is available and is hidden if updates stop. Reconstruction steps without a measurable total show Working instead of a made-up percentage. Damaged sectors, large files and extra passes can extend the scan.\r\n\r\n"+
"All options scan read-only and store recovered files in your workspace. When scanning ends, use Open recovered files to access them directly. Copy selected to another folder is optional and uses additional space; it leaves the workspace files in place. Finding a file does not guarantee its contents are intact."});
   info.ShowDialog(this);
  }
 }
 void MemoryGuide(){
  // Shows fixed boot-time memory-test instructions in a modal read-only box.
  using(var guide=new Form{Text="Memory testing · Boot instructions",Size=new Size(780,680),StartPosition=FormStartPosition.CenterParent}){
  guide.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,Dock=DockStyle.Fill,Font=new Font("Segoe UI",11),Text=
"On a USB with the new ZALDAVO startup menu, restart and choose Memory test - MemTest86 Free. This signed UEFI test is separate from the older, unsigned Memtest86+ described below. Read MEMORY-TEST.txt on the USB for its exact options.\r\n\r\n"+
"Legacy Memtest86+ instructions:\r\n\r\n"+
"Memtest86+ 8.10 tests RAM before Windows starts. It cannot run inside ZALDAVO Rescue.\r\n\r\n"+
"ON AN ZALDAVO RESCUE USB\r\n"+
"Finish recovery work first. Restart into the PC's firmware boot menu. If it offers Boot from file, select this USB and \\EFI\\ZALDAVO\\memtest64.efi. The usual USB boot entry still starts ZALDAVO Rescue; there is no combined boot menu.\r\n\r\n"+
"OTHER PCs / LEGACY BIOS\r\n"+
"Use the included Memtest86plus-8.10-x64.iso with an ISO-capable boot manager, or write it in raw/DD mode to a DIFFERENT blank USB using a suitable image writer. Writing the ISO replaces that USB's contents, including any ZALDAVO installation. Copying the ISO file to an ordinary USB is not enough.\r\n\r\n"+
"STANDALONE UEFI FILES\r\n"+
"Save Memtest boot files creates a folder containing EFI\\BOOT\\BOOTX64.EFI. Copy the contents of that new folder to a separate empty FAT32 USB, then select its UEFI USB entry at startup. Do not copy over an existing recovery USB's EFI folder.\r\n\r\n"+
"SECURE BOOT\r\n"+
"Memtest86+ is unsigned and requires Secure Boot to be off. ZALDAVO does not change firmware settings. If you choose to change Secure Boot, have your BitLocker/device-encryption recovery key available first; the change may trigger recovery. Restore the original firmware settings before normal Windows use. If settings cannot be changed, this memory tester will not boot. This does not affect the normal signed ZALDAVO recovery boot path.\r\n\r\n"+
"TESTING\r\n"+
"Tests start automatically after boot. Let at least one full pass complete; repeated passes give more coverage but no finite test guarantees fault-free RAM. Errors can involve RAM, CPU/memory controller or unstable settings. F1 opens options; Esc exits and reboots. Photograph results before rebooting: this integration does not save a report automatically.\r\n\r\nx64 PCs only. Memtest86+ is the free GPLv2 project, distinct from PassMark MemTest86. Unmodified upstream binary and licence are included. Matching source is available at https://downloads.vendor.example/licences/\r\nhttps://memtest.org/\r\nhttps://memtest.org/readme\r\n"});
  guide.ShowDialog(this);
}}
 void Col(string title,string property,int width){grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=title,DataPropertyName=property,Width=width,ReadOnly=true});}
 /// <summary>
 /// Every button's action runs inside a try/catch, so a thrown exception becomes a message box
 /// owned by the button's form instead of ending the program.
 /// </summary>
 static Button Button(string text,Control parent,Action action){var b=new Button{Text=text,AutoSize=true,Padding=new Padding(6,2,6,2),Margin=new Padding(3)};b.Click+=(s,e)=>{try{action();}catch(Exception ex){MessageBox.Show(parent.FindForm(),ex.Message,"ZALDAVO Rescue");}};parent.Controls.Add(b);return b;}
 /// <summary>
 /// The actions panel itself stays enabled and only its children are toggled. Stop is one of those
 /// children, so disabling the panel would also disable Stop.
 /// </summary>
 void UpdateControls(){controls.Enabled=!Busy;actions.Enabled=true;foreach(Control c in actions.Controls)c.Enabled=!Busy;stop.Enabled=Busy;if(openRecovered!=null)openRecovered.Enabled=session!=null&&!Busy;grid.Enabled=!Busy;}
 void Error(Exception ex){status.Text="Operation did not complete";detail.Text=ex.Message;}
 async System.Threading.Tasks.Task RefreshSources(){
  // Reads the inventory off the UI thread. SelectedIndex is reset to -1 so no drive is chosen
  // until the user picks one.
  refreshing=true;UpdateControls();try{sources.DataSource=await System.Threading.Tasks.Task.Run(()=>DiskInventory.Read());sources.SelectedIndex=-1;}catch(Exception ex){Error(ex);}finally{refreshing=false;UpdateControls();}
 }
 /// <summary>
 /// Replaces the drive list with a single image source and selects it.
 /// </summary>
 void ChooseImage(){using(var d=new OpenFileDialog{Filter="Raw disk image|*.img;*.dd;*.raw;*.bin|All files|*.*"})if(d.ShowDialog()==DialogResult.OK){sources.DataSource=new[]{RecoverySource.Image(d.FileName)};sources.SelectedIndex=0;}}
 static void ChooseFolder(TextBox box){using(var d=new FolderBrowserDialog{Description="Choose a separate NTFS/exFAT drive to store recovered files",ShowNewFolderButton=true})if(d.ShowDialog()==DialogResult.OK)box.Text=d.SelectedPath;}
 /// <summary>
 /// Refuses to start while Busy or without a selected source. Any previous runner is disposed
 /// before a new one replaces it.
 /// </summary>
 void StartScan(){
  if(Busy)return;var source=sources.SelectedItem as RecoverySource;if(source==null)throw new IOException("Select the source drive or image.");
  if(runner!=null)runner.Dispose();
  runner=new RecoveryRunner(app);
  // The flags follow the mode list: Standard (0) passes true,false; Thorough (1) passes true,true;
  // Content (2) passes false,false.
  runner.Start(source,workspace.Text,profile.SelectedItem.ToString(),mode.SelectedIndex!=2,mode.SelectedIndex==1);
  // Clears the grid with an empty catalog. The bar stays a marquee until the first poll reports a
  // percentage.
  session=runner.Session;catalog=new Catalog();Filter();poll.Start();status.Text="Scanning…";scanBar.Style=ProgressBarStyle.Marquee;UpdateControls();
 }
 /// <summary>
 /// Called by the timer and by the smoke loop. The code treats false from runner.Poll as still
 /// running and true as finished.
 /// </summary>
 void Poll(){
  if(runner==null)return;
  // While running, a known percent is shown continuously and scaled by 10, so 37.4 fills 374 of
  // 1000; an unknown percent falls back to the marquee. On finish the bar is full only for
  // "Completed", and the catalog is loaded from the session. An exception stops polling and shows
  // the error.
  try{if(!runner.Poll()){var progress=runner.Progress;status.Text=progress.Label+" · "+progress.PercentLabel;detail.Text=progress.Detail;scanBar.Style=progress.Percent.HasValue?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;scanBar.Value=(int)((progress.Percent??0)*10);return;}poll.Stop();scanBar.Style=ProgressBarStyle.Continuous;scanBar.Value=runner.Session.Status=="Completed"?1000:0;session=runner.Session;LoadCatalog();status.Text=session.Status;detail.Text=session.Message+" · "+catalog.Count+" files";}catch(Exception ex){poll.Stop();scanBar.Style=ProgressBarStyle.Continuous;Error(ex);}finally{UpdateControls();}
 }
 /// <summary>
 /// Reloads the file list from the session's workspace and rebinds the grid.
 /// </summary>
 void LoadCatalog(){catalog=Catalog.Read(session.Folder,false);Filter();lastFolder=session.Folder;}
 /// <summary>
 /// Rebinds the grid to a new list of the catalog entries whose name plus location contains the
 /// search text, ignoring case. Blank text shows all.
 /// </summary>
 void Filter(){grid.DataSource=new BindingList<RecoveredFile>(catalog.Files.Where(x=>string.IsNullOrWhiteSpace(search.Text)||(x.Name+" "+x.Location).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0).ToList());}
 /// <summary>
 /// Changes only the rows currently shown. Files hidden by the search keep their Copy tick.
 /// </summary>
 void SelectShown(bool selected){foreach(RecoveredFile file in (BindingList<RecoveredFile>)grid.DataSource)file.Selected=selected;grid.Refresh();}
 /// <summary>
 /// Loads a saved session and its catalog without scanning again, which also enables Open recovered
 /// files.
 /// </summary>
 void OpenScan(){using(var d=new OpenFileDialog{Filter="Saved ZALDAVO scan|session.xml"})if(d.ShowDialog()==DialogResult.OK){session=RecoverySession.Load(d.FileName);LoadCatalog();status.Text="Saved scan loaded";detail.Text=catalog.Count+" files already in your workspace · copying elsewhere is optional";UpdateControls();}}
 /// <summary>
 /// Copies ticked files to destination on a worker thread.
 /// </summary>
 async System.Threading.Tasks.Task SaveSelected(string destination){
  // EndEdit pushes any pending checkbox edit first. The selection is taken from the whole catalog,
  // so ticked files hidden by the search are copied too.
  if(Busy||session==null)return;grid.EndEdit();var selected=catalog.Files.Where(x=>x.Selected).ToArray();if(selected.Length==0){detail.Text="Tick the files you want to copy. The recovered files are already in your workspace.";return;}
  job=new CancellationTokenSource();UpdateControls();
  // Progress reports are ignored here. At most the first 10 errors are listed in the message box,
  // and the finally clears job so Busy drops.
  try{ExportResult result=await System.Threading.Tasks.Task.Run(()=>SelectionExporter.Save(session,selected,destination,new Progress<ExportProgress>(p=>{}),job.Token));lastFolder=result.Folder;status.Text=result.Cancelled?"Copy stopped":"Selected files copied";detail.Text=result.Copied+" copied · "+result.Errors.Count+" errors · "+result.Folder;if(result.Errors.Count>0)MessageBox.Show(this,string.Join("\n",result.Errors.Take(10)),"Copy report");}catch(Exception ex){Error(ex);}finally{job.Dispose();job=null;UpdateControls();}
 }
 /// <summary>
 /// Runs FileHealth.Check on each ticked file on a worker thread, then records and saves the
 /// results.
 /// </summary>
 async System.Threading.Tasks.Task CheckSelected(){
  if(Busy||session==null)return;var selected=catalog.Files.Where(x=>x.Selected).ToArray();if(selected.Length==0){detail.Text="Select files to check.";return;}job=new CancellationTokenSource();UpdateControls();
  // Select keeps order, so results[i] belongs to selected[i] when stored. The results are saved
  // for the whole catalog into the session folder, and the grid is refreshed to show the new
  // Contents values.
  try{HealthResult[] results=await System.Threading.Tasks.Task.Run(()=>selected.Select(x=>FileHealth.Check(x.Path,job.Token,null)).ToArray());for(int i=0;i<results.Length;i++)HealthStore.Set(selected[i],results[i]);HealthStore.Save(session.Folder,catalog.Files);grid.Refresh();status.Text="Content checks finished";detail.Text="Structure checks are not a guarantee of complete media playback.";}catch(Exception ex){Error(ex);}finally{job.Dispose();job=null;UpdateControls();}
 }
 /// <summary>
 /// Images the selected source into the workspace. resume is null for a new image or the path of an
 /// image.xml to continue.
 /// </summary>
 async System.Threading.Tasks.Task ImageDisk(string resume){
  if(Busy)return;var source=sources.SelectedItem as RecoverySource;if(source==null){detail.Text="Select the device to image.";return;}job=new CancellationTokenSource();UpdateControls();
  // The Progress is created on the UI thread, so its handler runs there and can set labels. Report
  // is called through IProgress because Progress<T> implements it explicitly.
  try{var progress=new Progress<ImageProgress>(p=>{status.Text=p.Stage;detail.Text=Format.Bytes(p.Done)+" / "+Format.Bytes(p.Total)+" · "+Format.Bytes(p.Unreadable)+" unreadable";});ImageCopyResult result=await System.Threading.Tasks.Task.Run(()=>DiskImaging.Run(source,workspace.Text,resume,app,job.Token,p=>((IProgress<ImageProgress>)progress).Report(p)));lastFolder=result.Folder;status.Text=result.Status;detail.Text=result.Detail+" · "+result.ImagePath;}catch(Exception ex){Error(ex);}finally{job.Dispose();job=null;UpdateControls();}
 }
 /// <summary>
 /// Image sources are refused because only physical drives can be read here.
 /// </summary>
 async System.Threading.Tasks.Task Smart(){
  // Text colour follows severity: Critical in red, Caution in dark gold, anything else black.
  var source=sources.SelectedItem as RecoverySource;if(Busy||source==null||source.IsImage){detail.Text="Select a physical drive for SMART.";return;}job=new CancellationTokenSource();UpdateControls();try{SmartReport report=await System.Threading.Tasks.Task.Run(()=>SmartHealth.Read(source));using(var viewer=new Form{Text="SMART / Drive Health",Size=new Size(900,680),StartPosition=FormStartPosition.CenterParent}){viewer.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Font=new Font("Consolas",10),Text=report.ReportText(),ForeColor=report.Severity==HealthSeverity.Critical?Color.Firebrick:report.Severity==HealthSeverity.Caution?Color.DarkGoldenrod:Color.Black});viewer.ShowDialog(this);}}catch(Exception ex){Error(ex);}finally{job.Dispose();job=null;UpdateControls();}
 }
 /// <summary>
 /// Runs the form in test mode against a raw image and writes "name: True/False" lines to report
 /// plus a screenshot at report.png. It returns 0 only when every check passes.
 /// </summary>
 internal static int Smoke(string image,string destination,string report){
  var result=new Dictionary<string,bool>();
  // The image hash is taken before and after the scan to confirm the source was not written. The
  // scan is pumped by hand, with DoEvents and Poll every 20 ms, for up to 75 seconds before it is
  // stopped and an IOException is thrown.
  using(var form=new RescueForm(true)){form.CreateControl();var handle=form.Handle;result["No scan starts automatically"]=form.runner==null&&form.sources.SelectedIndex==-1;result["Standard scan is default"]=form.mode.SelectedIndex==0;result["Open workspace disabled before a scan"]=form.openRecovered!=null&&!form.openRecovered.Enabled;var before=Hash(image);form.sources.DataSource=new[]{RecoverySource.Image(image)};form.sources.SelectedIndex=0;form.workspace.Text=destination;form.StartScan();result["Scan controls disabled while active"]=!form.controls.Enabled&&form.stop.Enabled;var limit=DateTime.UtcNow.AddSeconds(75);while(form.runner.Running&&DateTime.UtcNow<limit){Application.DoEvents();form.Poll();Thread.Sleep(20);}if(form.runner.Running){form.runner.Stop("Test timeout");throw new IOException("Rescue smoke scan timed out");}form.Poll();result["Scan completes through rescue UI logic"]=form.session.Status=="Completed"&&form.catalog.Count>0;result["Source unchanged"]=Hash(image)==before;result["No result selected by default"]=form.catalog.Files.All(x=>!x.Selected);
   // The browser's list should hold exactly one item per entry in the workspace root, and its path
   // box should start at that root.
   using(Form browser=form.MakeWorkspaceBrowser(form.session.Folder)){result["Rescue workspace browser lists existing contents"]=browser.Controls.OfType<ListBox>().Single().Items.Count==Directory.GetFileSystemEntries(form.session.Folder).Length&&browser.Controls.OfType<TextBox>().Single().Text==form.session.Folder;}
   // Ticks only the first file and waits, within the same time limit, for the export. Apart from
   // save-report.txt exactly one file must appear outside the workspace, with the same SHA-256 as
   // the workspace copy.
   RecoveredFile target=form.catalog.Files.First();target.Selected=true;string expected=Hash(target.Path);var saved=form.SaveSelected(destination);while(!saved.IsCompleted&&DateTime.UtcNow<limit){Application.DoEvents();Thread.Sleep(20);}saved.GetAwaiter().GetResult();result["Only selected file is exported"]=form.lastFolder!=form.session.Folder&&Directory.GetFiles(form.lastFolder,"*",SearchOption.AllDirectories).Count(f=>Path.GetFileName(f)!="save-report.txt")==1;result["Saved file matches scan copy byte for byte"]=Directory.GetFiles(form.lastFolder,"*",SearchOption.AllDirectories).Any(f=>Hash(f)==expected);
   // The form is shown far off-screen so it can be laid out and drawn to a bitmap without
   // appearing on the display.
   result["Recovery controls return to idle"]=form.controls.Enabled&&!form.stop.Enabled;form.Size=new Size(1150,800);form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-15000,-15000);form.Show();Application.DoEvents();form.PerformLayout();using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height));bitmap.Save(report+".png");}form.Hide();}
  File.WriteAllLines(report,result.Select(x=>x.Key+": "+x.Value));return result.All(x=>x.Value)?0:1;
 }
 /// <summary>
 /// BitConverter.ToString gives uppercase hex pairs joined by hyphens. It is used only to compare
 /// two hashes for equality.
 /// </summary>
 static string Hash(string path){using(FileStream stream=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream));}
 /// <summary>
 /// Exactly four arguments starting with --smoke select the test run. Its failures go to
 /// report.error.txt instead of a message box, and either failure path returns 1.
 /// </summary>
 [STAThread]public static int Main(string[] args){try{Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);if(args.Length==4&&args[0]=="--smoke")return Smoke(args[1],args[2],args[3]);Application.Run(new RescueForm(false));return 0;}catch(Exception ex){if(args.Length==4&&args[0]=="--smoke")File.WriteAllText(args[3]+".error.txt",ex.ToString());else MessageBox.Show(ex.ToString(),"ZALDAVO Rescue");return 1;}}
}}
