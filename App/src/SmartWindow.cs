/*
 * Shows a read-only SMART health snapshot for one recovery source in a WPF window. The constructor
 * builds the whole layout in code and keeps references to the controls that change later. Read
 * runs SmartHealth.Read on a worker thread and hands the report to Display, which fills the status
 * line, four summary cards, the attribute grid and the notes. Save exports the last displayed
 * report. The reading and closed flags stop a second read from starting and stop a finished read
 * from touching a closed window. Smoke drives Display with synthetic reports and writes pass/fail
 * lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
namespace AlleZa; public sealed class SmartWindow:ToolkitPageWindow{readonly TextBlock temperatureValue,hoursValue,wearValue,indicatorValue;
 /// <summary>
 /// report holds the last report passed to Display. Read clears it before each query, so Save has
 /// nothing to export while a read is running or after one fails.
 /// </summary>
 readonly RecoverySource source;readonly TextBlock status,identity,metrics,notes;readonly DataGrid grid;readonly Button refresh,save; SmartReport report;bool reading,closed;
 /// <summary>
 /// Owner is set only when the owner window is already loaded. The test flag only decides whether a
 /// read starts automatically on Loaded.
 /// </summary>
 public SmartWindow(Window owner,RecoverySource selected,bool test=false){if(owner is not null && owner.IsLoaded)Owner=OwnerFor(owner);source=selected;Title="SMART / Drive Health · MELRORIA";Width=1060;Height=830;MinWidth=900;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new("Segoe UI");FontSize=13;App.StyleDialog(this,OwnerFor(owner));
  // The rows hold, in order, the header, the summary, the grid (which takes the remaining height),
  // the notes at a fixed 100 pixels and the action buttons.
  Grid root=new(){Margin=new(26)};Content=root;root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=new(100)});root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  StackPanel left=new();root.Children.Add(left);left.Children.Add(BrandIdentity.Header("SMART / Drive Health"));identity=new TextBlock{Text=selected is null?"No device selected":selected.Label,TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(155,179,200)),Margin=new(0,8,0,12)};left.Children.Add(identity);
  StackPanel summary=new(){Margin=new(0,0,0,4)};Grid.SetRow(summary,1);root.Children.Add(summary);status=new(){Text="Ready to read drive telemetry",FontSize=21,FontWeight=FontWeights.SemiBold};summary.Children.Add(status);metrics=new(){Text="No surface scan or repair is performed.",TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,0)};summary.Children.Add(metrics);UniformGrid cards=new(){Columns=4,Margin=new(0,14,0,4)};summary.Children.Add(cards);
  // Each card keeps its returned value TextBlock, so Read and Display can rewrite the card text
  // without looking up the visual tree.
  temperatureValue=Card(cards,"TEMPERATURE");hoursValue=Card(cards,"POWER-ON HOURS");wearValue=Card(cards,"ENDURANCE USED");indicatorValue=Card(cards,"FLAGGED INDICATORS");
  grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,CanUserReorderColumns=false,SelectionMode=DataGridSelectionMode.Single,HeadersVisibility=DataGridHeadersVisibility.Column,EnableRowVirtualization=true,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=new SolidColorBrush(Color.FromRgb(13,34,53)),RowBackground=new SolidColorBrush(Color.FromRgb(13,34,53)),AlternatingRowBackground=Brush("#0B2034"),GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,HorizontalGridLinesBrush=new SolidColorBrush(Color.FromRgb(13,34,53)),BorderBrush=new SolidColorBrush(Color.FromRgb(35,65,88)),BorderThickness=new(1),MinRowHeight=42,Foreground=Brush("#E8F1FA")};
  Style header=new(typeof(DataGridColumnHeader));header.Setters.Add(new Setter(Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(13,34,53))));header.Setters.Add(new Setter(Control.ForegroundProperty,new SolidColorBrush(Color.FromRgb(155,179,200))));header.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,12,8,12)));header.Setters.Add(new Setter(Control.FontSizeProperty,11.0));grid.ColumnHeaderStyle=header;
  // Only Caution and Critical rows get a trigger, so other severities keep the grid's default row
  // colours. Both triggers bind to each row item's Severity.
  Style row=new(typeof(DataGridRow));foreach(HealthSeverity sev in new[]{HealthSeverity.Caution,HealthSeverity.Critical}){var t=new DataTrigger{Binding=new Binding("Severity"),Value=sev};t.Setters.Add(new Setter(Control.BackgroundProperty,Brush(sev==HealthSeverity.Critical?"#382733":"#3B3424")));t.Setters.Add(new Setter(Control.ForegroundProperty,Brush(sev==HealthSeverity.Critical?"#FFABAB":"#F9D18A")));row.Triggers.Add(t);}grid.RowStyle=row;
  // The cell style repeats the same two triggers, so the tint and text colour are also set on each
  // cell and not only on the row.
  Style cell=new(typeof(DataGridCell));foreach(HealthSeverity sev in new[]{HealthSeverity.Caution,HealthSeverity.Critical}){var t=new DataTrigger{Binding=new Binding("Severity"),Value=sev};t.Setters.Add(new Setter(Control.BackgroundProperty,Brush(sev==HealthSeverity.Critical?"#382733":"#3B3424")));t.Setters.Add(new Setter(Control.ForegroundProperty,Brush(sev==HealthSeverity.Critical?"#FFABAB":"#F9D18A")));cell.Triggers.Add(t);}grid.CellStyle=cell;
  // Columns 0 to 4 are the plain view. Skip(5) hides Current, Worst and Threshold at first, and
  // the details toggle depends on them being the last three columns.
  Column("Status","Status",90);Column("ID","Id",45);Column("Attribute / counter","Name",220);Column("Reported value","Value",180);Column("Interpretation","Note",-1);Column("Current","Current",70);Column("Worst","Worst",65);Column("Threshold","Threshold",80);foreach(DataGridColumn col in grid.Columns.Skip(5)) col.Visibility=Visibility.Collapsed;Grid.SetRow(grid,2);root.Children.Add(grid);
  notes=new(){Text="SMART availability depends on the device, driver and connection. USB and RAID adapters may hide telemetry.",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(155,179,200)),Margin=new(0,12,0,8)};var notesBox=new ScrollViewer{Content=notes,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetRow(notesBox,3);root.Children.Add(notesBox);
  // The toggle reads column 5 alone to decide whether to show or hide all the technical columns,
  // so the three columns always change together.
  WrapPanel actions=new();Grid.SetRow(actions,4);root.Children.Add(actions);refresh=Button("Refresh SMART",actions);save=Button("Save report…",actions);save.IsEnabled=false;var details=Button("Show technical values",actions);details.Click+=(s,e)=>{var show=grid.Columns[5].Visibility!=Visibility.Visible;foreach(var col in grid.Columns.Skip(5))col.Visibility=show?Visibility.Visible:Visibility.Collapsed;details.Content=show?"Hide technical values":"Show technical values";};var back=Button("Back",actions);refresh.Click+=async(s,e)=>await Read();save.Click+=(s,e)=>Save();back.Click+=(s,e)=>Close();Closed+=(s,e)=>closed=true;ToolkitDesign.Enclose(root,summary,16);ToolkitDesign.Enclose(root,grid,8);ToolkitDesign.Accent(refresh,false);
  // In test mode nothing reads on Loaded, so Smoke can call Display directly without touching a
  // real device.
  WorkRunning=()=>reading;if(!test)Loaded+=async(s,e)=>await Read();}
 /// <summary>
 /// A negative width means a star column that takes the leftover space, with a 150-pixel minimum.
 /// Otherwise the width is fixed, and MinWidth equals it so the column cannot shrink. The five
 /// short columns stay on one line with 1-pixel side margins, while the other columns wrap with
 /// 7-pixel margins. The Status text is bold and its colour binds to each row's StatusColor.
 /// </summary>
 void Column(string title,string binding,int width){bool center=binding is "Status" or "Id" or "Current" or "Worst" or "Threshold";var style=new Style(typeof(TextBlock));style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,center?TextWrapping.NoWrap:TextWrapping.Wrap));style.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(center?1:7,5,center?1:7,5)));if(binding=="Status"){style.Setters.Add(new Setter(TextBlock.FontWeightProperty,FontWeights.Bold));style.Setters.Add(new Setter(TextBlock.ForegroundProperty,new Binding("StatusColor")));}grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new Binding(binding),Width=width<0?new(1,DataGridLengthUnitType.Star):new(width),MinWidth=width<0?150:width,ElementStyle=style});}
 /// <summary>
 /// Returns only the value text of the card. The bordered panel goes straight into parent, and its
 /// text starts as "Not reported" until Display or Read fills it.
 /// </summary>
 static TextBlock Card(Panel parent,string title){StackPanel panel=new();panel.Children.Add(new TextBlock{Text=title,FontSize=10,Foreground=Brush("#9BB3C8"),TextWrapping=TextWrapping.Wrap});TextBlock value=new(){Text="Not reported",FontSize=18,FontWeight=FontWeights.SemiBold,Foreground=Brush("#E8F1FA"),TextWrapping=TextWrapping.Wrap,Margin=new(0,7,0,0)};panel.Children.Add(value);parent.Children.Add(new Border{Background=Brush("#0D2235"),BorderBrush=Brush("#234158"),BorderThickness=new(1),CornerRadius=new(8),Padding=new(12),Margin=new(0,0,8,0),Child=panel});return value;}
 static Button Button(string text,Panel parent){var button=new Button{Content=text,Padding=new(14,9,14,9),Margin=new(0,6,8,0)};parent.Children.Add(button);return button;}
 /// <summary>
 /// Converts a "#RRGGBB" string through BrushConverter. The null-forgiving cast assumes each
 /// literal passed here parses.
 /// </summary>
 static Brush Brush(string hex)=>(Brush)new BrushConverter().ConvertFromString(hex)!;
 /// <summary>
 /// Read returns at once without changing anything when another operation is blocked, a read is
 /// already running, no device is selected, or the source is an image. Clearing report and the grid
 /// first means a failed read never shows stale data. After the await, closed is checked before any
 /// control is touched. The finally block enables Save only if Display stored a report.
 /// </summary>
 async Task Read(){if(!CanStartOperation(false)||reading||source is null||source.IsImage)return;reading=true;refresh.IsEnabled=save.IsEnabled=false;report=null;grid.ItemsSource=null;temperatureValue.Text=hoursValue.Text=wearValue.Text=indicatorValue.Text="Reading…";status.Text="Reading device telemetry…";status.Foreground=Foreground;metrics.Text="Read-only SMART query. Windows or the controller may take time to respond.";notes.Text="";try{SmartReport value=await Task.Run(()=>SmartHealth.Read(source));if(closed)return;Display(value);}catch(Exception exception){if(closed)return;status.Text="SMART unavailable";status.Foreground=new SolidColorBrush(Color.FromRgb(155,179,200));metrics.Text="No health conclusion can be drawn.";temperatureValue.Text=hoursValue.Text=wearValue.Text=indicatorValue.Text="Unavailable";notes.Text=exception.Message;}finally{reading=false;if(!closed){refresh.IsEnabled=true;save.IsEnabled=report is not null;}}}
 /// <summary>
 /// Critical outranks Caution, and both outrank the failure-prediction flag. The green "OK" appears
 /// only when FailurePredicted is exactly false; any other value shows the report's own Summary in
 /// grey. The indicator card counts rows: a report with 2 critical and 1 caution row reads "2
 /// errors · 1 warnings" in red. Rows are sorted by descending Severity value, which the smoke
 /// check expects to put Critical first. The notes join the report's own notes between fixed
 /// guidance lines.
 /// </summary>
 internal void Display(SmartReport value){report=value;status.Text=value.Severity switch{HealthSeverity.Critical=>"Error · preserve important files",HealthSeverity.Caution=>"Warning · review the flagged indicators",_=>value.FailurePredicted==false?"OK · no failure warning reported":value.Summary};status.Foreground=value.Severity switch{HealthSeverity.Critical=>Brush("#FFABAB"),HealthSeverity.Caution=>Brush("#F9D18A"),_=>value.FailurePredicted==false?Brush("#54D6B1"):Brush("#9BB3C8")};identity.Text=value.Source+"\n"+value.Model+"  ·  Firmware "+value.Firmware+"  ·  Serial "+value.Serial+"  ·  "+value.Transport;temperatureValue.Text=value.Temperature;hoursValue.Text=value.PowerOnHours;wearValue.Text=value.Wear;int critical=value.Rows.Count(x=>x.Severity==HealthSeverity.Critical),caution=value.Rows.Count(x=>x.Severity==HealthSeverity.Caution);indicatorValue.Text=value.Rows.Count==0?"Not reported":critical+" errors · "+caution+" warnings";indicatorValue.Foreground=critical>0?Brush("#FFABAB"):caution>0?Brush("#F9D18A"):Brush("#9BB3C8");metrics.Text=value.Protocol+"  ·  Updated "+value.ReadUtc.ToLocalTime().ToString("g");grid.ItemsSource=value.Rows.OrderByDescending(x=>x.Severity).ToList();notes.Text="OK: assessed indicator has no flagged issue. Warning: review recommended. Error: failure or critical indicator reported. Info: counter only or insufficient data to assess. Expand technical values for Current / Worst / Threshold.\n"+string.Join("\n",value.Notes)+"\nSMART is a snapshot, not a surface scan or a guarantee of reliability. Known read errors still matter even without a SMART warning.\nATA names and raw units are vendor-specific; no universal SSD health percentage is inferred.";save.IsEnabled=true;}
 /// <summary>
 /// The selected folder goes to SmartHealth.Save with the source, and the returned path is put at
 /// the top of the notes. A failure is shown as an information message box, and the previous notes
 /// stay as they were.
 /// </summary>
 void Save(){if(report is null)return;using var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Save this SMART snapshot on a different physical device from the drive being inspected.",ShowNewFolderButton=false};if(dialog.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;try{string saved=SmartHealth.Save(report,source,dialog.SelectedPath);notes.Text="Report saved: "+saved+"\n"+notes.Text;}catch(Exception exception){System.Windows.MessageBox.Show(DialogOwner,exception.Message,"SMART report",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);}}
 /// <summary>
 /// Returns 0 only when every check passes and 1 otherwise. The results are written to path, and a
 /// hidden render of the window goes to path plus ".png".
 /// </summary>
 internal static int Smoke(Window owner,string path){
  RecoverySource source=new(){Label="Demonstration NVMe · synthetic data",Identity="test"};
  var window=new SmartWindow(owner,source,true);
  // The 512-byte buffer is all zero apart from a few set bytes. The checks on the next line depend
  // on what ParseNvme makes of them.
  var nvme=new SmartReport{Source=source.Label,Identity=source.Identity,Model="Test SSD",Serial="TEST-ONLY",Firmware="1.0",Transport="NVMe"};var bytes=new byte[512];bytes[1]=54;bytes[2]=1;bytes[3]=100;bytes[4]=10;bytes[5]=23;bytes[128]=47;bytes[129]=01;SmartHealth.ParseNvme(bytes,nvme);window.Display(nvme);
  var result=new Dictionary<string,bool>{["NVMe values are displayed"]=window.grid.Items.Count>=14&&window.wearValue.Text.Contains("23 % used")&&window.hoursValue.Text.Contains("303")};
  result["Reported all-clear avoids guaranteed healthy wording"]=window.status.Text=="OK · no failure warning reported";
  // An empty report stands in for a device without telemetry. The check expects its Summary to
  // give the "SMART unavailable" status while the cards read "Not reported".
  var unavailable=new SmartReport{Source="Unsupported bridge"};window.Display(unavailable);
  result["Missing telemetry is explicitly unavailable"]=window.status.Text=="SMART unavailable"&&window.temperatureValue.Text.Contains("Not reported");
  // The same report is displayed again. The check expects setting Warning to raise its severity to
  // Caution, shown by the "Warning" text and the yellow brush.
  nvme.Warning=true;window.Display(nvme);result["Minor warnings use yellow and a text label"]=window.status.Text.StartsWith("Warning")&&window.status.Foreground.ToString()=="#FFF9D18A";
  // The row objects are changed in place. Display recounts the severities on the next call, so the
  // single critical row should outrank the caution row and give the "Error" status.
  var media=nvme.Rows.Single(x=>x.Name=="Media / data integrity errors");media.Value="3";media.Severity=HealthSeverity.Critical;var endurance=nvme.Rows.Single(x=>x.Name=="Estimated endurance used");
  endurance.Severity=HealthSeverity.Caution;endurance.Value=nvme.Wear="90 % used";nvme.Notes.Add("Synthetic media errors for UI test.");window.Display(nvme);
  result["Warnings take priority over clear status"]=window.status.Text.StartsWith("Error")&&window.status.Foreground.ToString()=="#FFFFABAB";
  result["Snapshot export is offered"]=window.save.IsEnabled;
  // The count of 2 comes from the foreach that adds one trigger each for Caution and Critical in
  // the constructor.
  result["Individual rows have two severity styles"]=window.grid.RowStyle.Triggers.Count==2&&window.grid.Columns[0].Header.ToString()=="Status";
  result["Serious indicators are listed first"]=((SmartRow)window.grid.Items[0]).Severity==HealthSeverity.Critical;
  // Unassessed rows read "Info", and only rows with Assessed set read "OK", so a plain counter is
  // never shown as healthy.
  result["Status distinguishes assessed OK from informational counters"]=new SmartRow{Assessed=true}.Status=="OK"&&new SmartRow().Status=="Info"&&new SmartRow{Severity=HealthSeverity.Caution}.Status=="Warning"&&new SmartRow{Severity=HealthSeverity.Critical}.Status=="Error";
  // Each result line reads "name: True" or "name: False".
  App.RenderHidden(window,path+".png");File.WriteAllLines(path,result.Select(x=>x.Key+": "+x.Value));return result.All(x=>x.Value)?0:1;}
}
