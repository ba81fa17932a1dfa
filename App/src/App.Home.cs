/*
 * Replaces the window's original recovery layout with a toolkit shell: a navigation sidebar and a
 * content area that stacks the recovery workspace, an overview page and a tool-page host. The
 * overview shows three system-information cards, temperatures and tool cards, and refreshes the
 * system cards from WMI every minute. Sidebar entries and cards route through NavigateToolkit,
 * except Donate and the desktop shortcut, which run their action directly. ShowSystemDetails reads
 * detailed text for one card and builds either a live memory page or a list of copyable lines. The
 * About page combines a key=value sidecar file with a hash list read on a worker thread. BindHome
 * must run first, because the other members rely on the fields it and BuildSystemInformation fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Management;
using System.Windows.Media;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Forms.Integration;
using System.Numerics;

namespace AlleZa {
  public sealed partial class App {

/// <summary>
/// Reads the existing window content by position: child 1 of the workspace is a Grid whose child 0
/// is the action-bar Grid, whose child 0 is a StackPanel, and workspace child 0 is a Border. Any
/// other layout makes the casts throw.
/// </summary>
internal void BindHome(){
  // home is assigned further down, so a second call returns here; running the body again would try
  // to re-parent elements that were already moved.
  if(home!=null) return;
  recoveryWorkspace=(Grid)window.Content;
  var recovery=(Grid)recoveryWorkspace.Children[1];
  var actionBar=(Grid)recovery.Children[0];
  // The action bar leaves the inner recovery grid and that grid's first row collapses to zero
  // height. The bar is added back to the outer workspace spanning both columns, so it sits above
  // both the stage border and the recovery panel.
  recovery.Children.Remove(actionBar);
  recovery.RowDefinitions[0].Height=new GridLength(0);
  var actionText=(StackPanel)actionBar.Children[0];
  actionText.Children.Insert(0,new TextBlock{Text="MELRORIA   ›   Data Recovery",FontSize=10,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,0,0,6)});
  actionBar.Margin=new Thickness(28,26,28,20);
  // The workspace gets an Auto row for the action bar and a star row for content; the bar keeps
  // the default row 0 while the stage and recovery panel move to row 1.
  recoveryWorkspace.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  recoveryWorkspace.RowDefinitions.Add(new RowDefinition());
  Grid.SetRow(recovery,1);
  recovery.Margin=new Thickness(18,0,28,24);
  var stageSurround=(Border)recoveryWorkspace.Children[0];
  Grid.SetRow(stageSurround,1);stageSurround.Margin=new Thickness(24,0,0,24);
  stageSurround.CornerRadius=new CornerRadius(12);stageSurround.BorderThickness=new Thickness(1);
  stageSurround.Background=ToolkitDesign.Gradient("#102B41","#0B2032");
  // window.Content is cleared before the workspace is added to the new grid, because a WPF element
  // can have only one logical parent and adding it while it is still the window's content would
  // throw.
  Grid.SetColumnSpan(actionBar,2);recoveryWorkspace.Children.Add(actionBar);window.Content=null;
  toolkitShell=new Grid{Background=ToolkitDesign.Canvas};
  // The sidebar column has a fixed width of 208 pixels, and the second column takes all remaining
  // width.
  toolkitShell.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(208)});
  toolkitShell.ColumnDefinitions.Add(new ColumnDefinition());
  window.Content=toolkitShell;
  var toolkitContent=new Grid();Grid.SetColumn(toolkitContent,1);toolkitShell.Children.Add(toolkitContent);
  toolkitContent.Children.Add(recoveryWorkspace);
  // home and toolPageHost share the content cell with the workspace. Z-indexes of 100 and 110 put
  // a tool page above the overview, and the overview above recovery. Both start collapsed, so
  // showing or hiding them decides which layer is visible.
  home=new Border{Background=ToolkitDesign.Canvas,Visibility=Visibility.Collapsed};
  Panel.SetZIndex(home,100);toolkitContent.Children.Add(home);
  toolPageHost=new Border{Background=ToolkitDesign.Canvas,Visibility=Visibility.Collapsed};
  Panel.SetZIndex(toolPageHost,110);toolkitContent.Children.Add(toolPageHost);
  var navigation=new DockPanel{Margin=new Thickness(12,28,12,17)};
  toolkitShell.Children.Add(new Border{Background=ToolkitDesign.Gradient("#0B2032","#071624"),BorderBrush=ToolkitDesign.Line,BorderThickness=new Thickness(0,0,1,0),Child=navigation});
  var brand=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(8,0,0,28)};DockPanel.SetDock(brand,Dock.Top);navigation.Children.Add(brand);
  brand.Children.Add(new Image{Source=BrandIdentity.Logo,Width=49,Height=32,Margin=new Thickness(0,0,13,0)});
  var brandText=new StackPanel();brand.Children.Add(brandText);
  brandText.Children.Add(new TextBlock{Text="Universal\nToolkit",FontSize=16,FontWeight=FontWeights.SemiBold});
  brandText.Children.Add(new TextBlock{Text="TOOLS BY SAM K",FontSize=8,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,8,0,0)});
  // The utilities panel is docked to the bottom before the scroll viewer is added. DockPanel lets
  // its last child fill the remaining space, so the tool list takes the middle.
  var utilities=new StackPanel();DockPanel.SetDock(utilities,Dock.Bottom);navigation.Children.Add(utilities);
  homeUpdates=HomeNav("refresh","Check for updates",OpenUpdates,false);utilities.Children.Add(homeUpdates);
  utilities.Children.Add(HomeNav("shortcut","Create desktop shortcut",CreateDesktopShortcut,false));
  utilities.Children.Add(HomeNav("info","About & licences",ShowToolkitAbout,false));
  utilities.Children.Add(HomeNav("heart","Donate",()=>{try{Process.Start(new ProcessStartInfo("https://donate.example/toolkit"){UseShellExecute=true});}catch(Exception ex){Error(ex);}},false));
  utilities.Children.Add(new TextBlock{Text="MELRORIA "+UpdateTrust.Installed,FontSize=9,Foreground=ToolkitDesign.Muted,Margin=new Thickness(10,18,0,0)});
  var navigationContent=new StackPanel();
  navigation.Children.Add(new ScrollViewer{Content=navigationContent,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  // The overview is shown only when CanSwitchTools allows leaving the current tool.
  overviewNav=HomeNav("grid","Overview",()=>{if(CanSwitchTools()){ShowHome(true);}},true);
  navigationContent.Children.Add(overviewNav);
  // ActivateToolkitTool is tried first. Only when it returns false and switching is allowed does
  // ShowHome(false) reveal the recovery workspace. The Data Recovery card reuses this same logic.
  recoveryNav=HomeNav("recover","Data Recovery",()=>{if(!ActivateToolkitTool("Data Recovery")&&CanSwitchTools())ShowHome(false);},false);
  navigationContent.Children.Add(recoveryNav);
  navigationContent.Children.Add(HomeNav("disk","Disk Tools",OpenDiskTools,false));
  navigationContent.Children.Add(HomeNav("pulse","Drive Health",OpenDriveHealth,false));
  // Go(true) is awaited before the page is shown, so the Disk Space Explorer page appears only
  // after Go finishes; the Rescue Creator entries follow the same order.
  navigationContent.Children.Add(HomeNav("chart","Disk Space Explorer",async()=>{await Go(true);ShowSpace();},false));
  navigationContent.Children.Add(HomeNav("folder","Apple Drive Reader",OpenAppleReader,false));
  navigationContent.Children.Add(new TextBlock{Text="RESCUE ENVIRONMENT",Foreground=ToolkitDesign.Muted,FontSize=9,Margin=new Thickness(10,24,0,10)});
  navigationContent.Children.Add(HomeNav("usb","Rescue Creator",async()=>{await Go(true);ShowRescue();},false));
  // The footer docks to the bottom and the header to the top before the scrolling content is
  // added, so the content fills what is left.
  var page=new DockPanel();home.Child=page;
  var footer=new TextBlock{Text="Logs save automatically to MELRORIA\\logs",Foreground=ToolkitDesign.Muted,FontSize=10,HorizontalAlignment=HorizontalAlignment.Right};
  var footerBar=new Border{Child=footer,Padding=new Thickness(25,10,25,10),BorderBrush=ToolkitDesign.Line,BorderThickness=new Thickness(0,1,0,0),Background=ToolkitDesign.Brush("#091B2A")};DockPanel.SetDock(footerBar,Dock.Bottom);page.Children.Add(footerBar);
  var header=new DockPanel{Margin=new Thickness(30,22,30,20)};DockPanel.SetDock(header,Dock.Top);page.Children.Add(header);
  var badge=ToolkitDesign.Badge("Windows toolkit");badge.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(badge,Dock.Right);header.Children.Add(badge);
  var headerText=new StackPanel();header.Children.Add(headerText);
  headerText.Children.Add(new TextBlock{Text="MELRORIA   ›   Toolkit",Foreground=ToolkitDesign.Muted,FontSize=10,Margin=new Thickness(0,0,0,6)});
  headerText.Children.Add(new TextBlock{Text="Overview",FontSize=25,FontWeight=FontWeights.SemiBold});
  var content=new StackPanel{Margin=new Thickness(30,0,30,26)};
  page.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  content.Children.Add(BuildSystemInformation());
  content.Children.Add(BuildTemperatures());
  // The cards form a two-by-two layout with 14-pixel spacer rows and columns, so they sit in cells
  // (0,0), (0,2), (2,0) and (2,2).
  var grid=new Grid{Margin=new Thickness(0,18,0,18)};content.Children.Add(grid);
  grid.ColumnDefinitions.Add(new ColumnDefinition());
  grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(14)});
  grid.ColumnDefinitions.Add(new ColumnDefinition());
  grid.RowDefinitions.Add(new RowDefinition());
  grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(14)});
  grid.RowDefinitions.Add(new RowDefinition());
  grid.Children.Add(HomeCard("recover","Data Recovery","Find deleted files and recover them to a safe workspace.","Recover files, preview results, browse folders and copy your selection.","Open data recovery",()=>{if(!ActivateToolkitTool("Data Recovery")&&CanSwitchTools())ShowHome(false);}));
  var disk=HomeCard("disk","Disk Tools","Read-test a drive, inspect its health or check its filesystem.","Quick or full scans, SMART, imaging and Windows filesystem checks.","Open disk tools",OpenDiskTools);
  Grid.SetColumn(disk,2);grid.Children.Add(disk);
  var space=HomeCard("chart","Disk Space Explorer","See which folders and files are using your storage.","Folder sizes, largest files and Windows Explorer shortcuts.","Open space explorer",async()=>{await Go(true);ShowSpace();});
  Grid.SetRow(space,2);grid.Children.Add(space);
  var apple=HomeCard("folder","Apple Drive Reader","Browse Mac disks and copy files to a Windows drive.","Read APFS and HFS+; unlock supported encrypted volumes.","Open Apple reader",OpenAppleReader);
  Grid.SetRow(apple,2);Grid.SetColumn(apple,2);grid.Children.Add(apple);
  var rescue=new DockPanel();
  var rescueAction=new Button{Content="Create rescue USB  →",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(16,0,0,0)};
    ToolkitDesign.Accent(rescueAction);
    // This button does not come from HomeNav, so it calls NavigateToolkit itself, with the same
    // title and action as the sidebar's Rescue Creator entry.
    rescueAction.Click+=(s,e)=>NavigateToolkit("Rescue Creator",async()=>{await Go(true);ShowRescue();});
  DockPanel.SetDock(rescueAction,Dock.Right);rescue.Children.Add(rescueAction);
  var rescueIcon=ToolkitDesign.Icon("usb",28);rescueIcon.Margin=new Thickness(0,0,16,0);rescueIcon.VerticalAlignment=VerticalAlignment.Center;
  rescue.Children.Add(rescueIcon);
  var rescueText=new StackPanel{VerticalAlignment=VerticalAlignment.Center};rescue.Children.Add(rescueText);
  rescueText.Children.Add(new TextBlock{Text="A recovery environment, ready when you need it.",FontSize=14,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
  rescueText.Children.Add(new TextBlock{Text="Create an MB Rescue USB on this PC.",Foreground=ToolkitDesign.Muted,TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,5,0,0)});
  content.Children.Add(ToolkitDesign.Card(rescue,new Thickness(20)));
    // Called after homeUpdates has been assigned above.
    BindUpdateButton();
  // HomeButton belongs to the original recovery layout and is looked up by name.
  Get<Button>("HomeButton").Click+=(s,e)=>NavigateToolkit("Overview",()=>ShowHome(true));
  window.KeyDown+=MainWindow_KeyDown;
}
/// <summary>
/// Every button is added to toolkitNavigation. Titles other than Overview, Donate, About and the
/// shortcut entry also get a "›" marker stored in toolActivity under the title, and a repeated
/// title overwrites the earlier marker. The selected flag only sets the starting look.
/// </summary>
Button HomeNav(string icon,string title,Action action,bool selected){
  var content=new DockPanel();
  var iconImage=ToolkitDesign.Icon(icon,18);iconImage.Margin=new Thickness(0,0,10,0);iconImage.VerticalAlignment=VerticalAlignment.Center;
  content.Children.Add(iconImage);
  if(title!="Overview"&&title!="Donate"&&title!="About & licences"&&title!="Create desktop shortcut"){
    var activity=new TextBlock{Text="›",Foreground=ToolkitDesign.Muted,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,0,0)};
    toolActivity[title]=activity;
    DockPanel.SetDock(activity,Dock.Right);content.Children.Add(activity);
  }
  // The title is added last so it fills the space between the icon on the left and the marker
  // docked on the right.
  content.Children.Add(new TextBlock{Text=title,FontSize=12,VerticalAlignment=VerticalAlignment.Center});
  var button=new Button{Content=content,Tag=title,HorizontalContentAlignment=HorizontalAlignment.Stretch,Padding=new Thickness(11,10,11,10),MinHeight=43,Margin=new Thickness(0,0,0,5),Background=selected?ToolkitDesign.Gradient("#123A53","#102B40"):Brushes.Transparent,BorderBrush=selected?ToolkitDesign.Brush("#225571"):Brushes.Transparent,
    ToolTip=title};
  AutomationProperties.SetName(button,title);
  toolkitNavigation.Add(button);
  // Donate and the shortcut entry run their action without navigating, so the current page stays
  // in place; every other title, including About and updates, goes through NavigateToolkit with
  // its title.
  button.Click+=(s,e)=>{if(title=="Donate"||title=="Create desktop shortcut")action();else NavigateToolkit(title,action);};return button;
}
/// <summary>
/// The confirmation appears only if Create returns without throwing; any exception goes to Error
/// instead.
/// </summary>
void CreateDesktopShortcut(){
  try{
    DesktopShortcut.Create();
    MessageBox.Show(window,"Your MELRORIA desktop shortcut is ready.","MELRORIA",MessageBoxButton.OK,MessageBoxImage.Information);
  }catch(Exception ex){Error(ex);}
}
/// <summary>
/// Clears any open tool page, reads two files on a worker thread, then builds the page on the UI
/// thread after the await. Sidecar lines split at the first '=', so "Verification=Passed" stores
/// key Verification. Hash lines split at the first space and lose a leading '*', so "ab12
/// *engine.dll" stores info["engine.dll"]="ab12". A later line with the same key overwrites an
/// earlier one.
/// </summary>
async void ShowToolkitAbout(){
    LeaveSystemPage();toolPageHost.Child=null;toolPageHost.Visibility=Visibility.Collapsed;
    var info=new Dictionary<string,string>();
    // Checked before the worker runs; this flag decides whether the Licences button is added.
    bool notices=File.Exists(Path.Combine(Paths.Engine,"THIRD_PARTY_NOTICES.txt"));
    try{
    await Task.Run(()=>{
      if(File.Exists(UpdateTrust.Sidecar)){
        foreach(var line in File.ReadAllLines(UpdateTrust.Sidecar)){
          // Splitting into at most two parts keeps any '=' inside the value.
          var parts=line.Split(new[]{'='},2);
          if(parts.Length==2)info[parts[0]]=parts[1];
        }
      }
      string file=Path.Combine(Paths.Engine,"ALLEZA-HASHES.sha256");
      if(File.Exists(file)){
        foreach(var line in File.ReadAllLines(file)){
          var parts=line.Split(new[]{' '},2);
          // Lines follow the sha256sum layout (hash, space, name), where '*' before the name marks
          // binary mode.
          if(parts.Length==2)info[parts[1].TrimStart('*')]=parts[0];
        }
      }
    });
  var stack=new StackPanel();
    stack.Children.Add(ToolkitDesign.Title("About & licences"));
    stack.Children.Add(new TextBlock{Text="MELRORIA Universal Recovery Toolkit",FontSize=23,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,14,0,4)});
    stack.Children.Add(new TextBlock{Text="A free, offline collection of drive checks, data-recovery tools and rescue-media utilities for Sam K.",TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=ToolkitDesign.Muted});
    // ToolkitDesign.Grid receives a flat array read as label/value pairs in two columns. Missing
    // sidecar keys show fallback text, and the Update status value has its leading phrase removed.
    var facts=new Border{Background=ToolkitDesign.Gradient("#112F46","#0C2234"),CornerRadius=new CornerRadius(4),Padding=new Thickness(22),Margin=new Thickness(0,24,0,0),
      Child=ToolkitDesign.Grid(new[]{"Edition","Free MIT line","Build",UpdateTrust.Installed+" ("+ReleaseIdentity.Build+")","Backend",string.IsNullOrEmpty(ReleaseIdentity.Backend)?"Verification pending":ReleaseIdentity.Backend,"Pinned backend SHA-256",ReleaseIdentity.Marker,"Verification",info.ContainsKey("Verification")?info["Verification"]:"Not complete",
    "Update status",info.ContainsKey("Update status")?info["Update status"].Replace("future MELRORIA ",""):"Not checked"},2)};
  stack.Children.Add(facts);
    string manifest=Path.Combine(Paths.Engine,"ALLEZA-6.15-FILES.sha256");
    // The figure is the manifest's line count; when the manifest is absent the text reads
    // "Standalone release".
    var files=File.Exists(manifest)?File.ReadAllLines(manifest).Length+" bundled files verified":"Standalone release";
    stack.Children.Add(new TextBlock{Text=files,FontSize=10,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,12,0,0)});
    stack.Children.Add(new TextBlock{Text="MELRORIA can check hashes & signatures · remember to verify custom build signer keys before trusting a release",FontSize=10,Foreground=ToolkitDesign.Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
    var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,20,0,0)};
    if(notices){
      var licence=new Button{Content="Licences",Width=128};ToolkitDesign.Secondary(licence);
      licence.Click+=(s,e)=>{try{Process.Start(Path.Combine(Paths.Engine,"THIRD_PARTY_NOTICES.txt"));}catch(Exception ex){Error(ex);}};
      row.Children.Add(licence);
    }
    var folder=new Button{Content="Open tools",Width=128};ToolkitDesign.Secondary(folder);
    folder.Click+=(s,e)=>{try{Process.Start(Paths.Base);}catch(Exception ex){Error(ex);}};
    var logs=new Button{Content="Open logs",Width=128,Margin=new Thickness(12,0,0,0)};ToolkitDesign.Secondary(logs);
    logs.Click+=(s,e)=>{try{Process.Start(Paths.Logs);}catch(Exception ex){Error(ex);}};
    row.Children.Add(folder);row.Children.Add(logs);
    var restart=new Button{Content="Restart",Width=128,Margin=new Thickness(12,0,0,0)};ToolkitDesign.Secondary(restart);
    restart.Click+=(s,e)=>{try{UpdateApplier.Restart();}catch(Exception ex){Error(ex);}};
    row.Children.Add(restart);
    stack.Children.Add(row);
	    // Navigation is registered before the host is filled; its action returns to the overview.
	    NavigateToolkit("About & licences",()=>ShowHome(true));Decorate(null,null,false,false,false);
    toolPageHost.Child=ToolkitDesign.Padded(stack,new Thickness(30,22,30,24));
    toolPageHost.Visibility=Visibility.Visible;
    // The Pages panel is collapsed so only the tool page shows. If anything above throws, Error
    // reports it, and the host stays collapsed from the start of the method unless the failure
    // came after it was made visible.
    Get<DockPanel>("Pages").Visibility=Visibility.Collapsed;
  }catch(Exception ex){Error(ex);}
}
/// <summary>
/// Builds three clickable cards and stores their value and detail TextBlocks in homeSystemValues
/// and homeSystemDetails, which DisplaySystemInformation fills by index 0 to 2.
/// </summary>
UIElement BuildSystemInformation(){
  var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=3};
  var values=homeSystemValues=new TextBlock[3];
  var details=homeSystemDetails=new TextBlock[3];
  string[] titles={"WINDOWS","MEMORY","STORAGE"},icons={"grid","memory","disk"};
  // index is copied because all loop iterations share one i; a handler capturing i would see 3
  // after the loop and index past the arrays.
  for(int i=0;i<3;i++){int index=i;var stack=new StackPanel();var header=new DockPanel();stack.Children.Add(header);
     var headerIcon=ToolkitDesign.Icon(icons[i],17);DockPanel.SetDock(headerIcon,Dock.Right);header.Children.Add(headerIcon);
     header.Children.Add(new TextBlock{Text=titles[i],FontSize=10,Foreground=ToolkitDesign.Muted});
    values[i]=new TextBlock{Text="Reading…",FontSize=21,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};stack.Children.Add(values[i]);
    details[i]=new TextBlock{Text="Reading system information",FontSize=11,Foreground=ToolkitDesign.Muted,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,6,0,0)};stack.Children.Add(details[i]);
    var card=ToolkitDesign.Card(stack,new Thickness(16,15,16,15));
    // Outer margins are zero on the first card's left and the last card's right, with 5 on the
    // inner sides, which gives 10-pixel gaps.
    card.Margin=new Thickness(i==0?0:5,0,i==2?0:5,0);card.MinHeight=110;card.Cursor=Cursors.Hand;card.ToolTip="Click for full "+titles[i].ToLowerInvariant()+" information";
    card.MouseLeftButtonUp+=(s,e)=>ShowSystemDetails(index);
    grid.Children.Add(card);
  }
  var refresh=new DispatcherTimer{Interval=TimeSpan.FromMinutes(1)};
  bool busy=false;
  // busy makes a tick that arrives during a slow WMI read return at once, so reads never overlap.
  // The query runs off the UI thread, while DisplaySystemInformation runs after the await on the
  // UI thread. Exceptions are swallowed, so the previous text stays.
  Func<Task> read=async()=>{if(busy)return;busy=true;try{var result=await Task.Run(ReadHomeSystemInformation);DisplaySystemInformation(result);}catch{}finally{busy=false;}};
  // The first read happens on Loaded, and only then does the one-minute timer start. Unloaded
  // stops the timer, and a later Loaded reads again and restarts it.
  grid.Loaded+=async(s,e)=>{await read();refresh.Start();};
  grid.Unloaded+=(s,e)=>refresh.Stop();
  refresh.Tick+=async(s,e)=>await read();
  window.Closed+=(s,e)=>refresh.Stop();
  return grid;
}
/// <summary>
/// Needs a result of at least three blocks and the TextBlock arrays from BuildSystemInformation.
/// Each block's first line becomes the heading and the rest are joined with " · ". For Windows,
/// "Microsoft Windows 11 Pro · 64-bit\nBuild 22631" gives the heading "Windows 11 Pro" and the
/// detail "Build 22631 · 64-bit".
/// </summary>
void DisplaySystemInformation(string[] result){
  homeSystemData=result;
  for(int i=0;i<3;i++){
    var lines=result[i].Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries);
    var heading=lines.Length>0?lines[0]:"Unavailable";
    var detail=string.Join(" · ",lines.Skip(1));
    if(i==0){
      heading=heading.Replace("Microsoft ","");
      int edition=heading.IndexOf(" · ",StringComparison.Ordinal);
      if(edition>=0){detail=detail+(detail.Length>0?" · ":"")+heading.Substring(edition+3);heading=heading.Substring(0,edition);}
    }
    // "16 GiB installed RAM" becomes "16 GiB RAM"; the usable and available lines stay in the
    // detail.
    if(i==1)heading=heading.Replace("installed RAM","RAM").Replace("usable RAM","RAM");
    // Applies only when disks were found: the fallback sentence does not start with "Disk ". Two
    // lines give "2 physical drives", and the detail keeps the text after each line's last " · ",
    // normally the size, such as "476.9 GiB · 931.5 GiB". A disk with no size contributes its
    // model instead.
    if(i==2&&lines.Length>0&&lines[0].StartsWith("Disk ")){heading=lines.Length+" physical "+(lines.Length==1?"drive":"drives");detail=string.Join(" · ",lines.Select(line=>line.Substring(line.LastIndexOf(" · ",StringComparison.Ordinal)+3)));}
    homeSystemValues[i].Text=heading;
    // Both tooltips hold the full raw block; an empty detail becomes "Click for details".
    homeSystemValues[i].ToolTip=result[i];homeSystemDetails[i].Text=detail.Length>0?detail:"Click for details";homeSystemDetails[i].ToolTip=result[i];
  }
}
/// <summary>
/// Reads detailed text for card 0, 1 or 2 on a worker thread. Any caption before character code 30
/// goes to stack.Tag, and the rest replaces homeSystemData[index]. showInformation then builds the
/// page: a live page for memory (index 1), otherwise one copyable line per row. Afterwards a
/// temperature panel and a toggle button are prepared.
/// </summary>
async void ShowSystemDetails(int index){
  var names=new[]{"Windows","Memory","Storage"};
  var stack=systemPage=new StackPanel();
  stack.Children.Add(ToolkitDesign.Title(names[index]));
  // temperatureOpen is shared by the toggle button, showInformation and the replay continuations,
  // which all check it.
  ScrollViewer temperaturePanel=null;bool temperatureOpen=false;
  Action showInformation=async()=>{
    // When the Back button calls this while temperatures show, the page is not rebuilt. It
    // navigates again under the Tag caption, or the page name when there is none, and clears the
    // flag.
    if(temperatureOpen){
      NavigateToolkit(stack.Tag==null?names[index]:(string)stack.Tag,ShowSystemDetails,PageBack.Custom);
      temperatureOpen=false;return;
    }
    // The stack is rebuilt from scratch each time, so repeated calls do not duplicate rows.
    stack.Children.Clear();
    stack.Children.Add(ToolkitDesign.Title(names[index]));
    if(index==1){
      var frequency=MemoryMonitor.ClockFrequency();
      // When no clock frequency is remembered yet, a background task reads the native counter and
      // stores any positive value; updateFrequency below checks again if the local value is still
      // zero or negative.
      if(frequency<=0)Task.Run(()=>{try{frequency=new BigInteger(SafeNativeMethods.FrequencyCounter());if(frequency>0)MemoryMonitor.RememberClockFrequency(frequency);}catch{}});
      var gauge=new MemoryGauge();var trend=new MemoryTrendGraph();bool pickerShown=false;
      gauge.SetPressure(MemoryMonitor.Pressure(),"Standby "+MemoryMonitor.SizeText(MemoryMonitor.StandbyBytes()));
      trend.SetPressures(MemoryMonitor.PressureHistory());
      // The first click on the graph adds a row with a time picker and the Go, Earlier and Earlier
      // times controls; later clicks change nothing.
      trend.MouseLeftButtonDown+=(s,e)=>{
        // The time picker is added once; a later click leaves it as it is.
        if(pickerShown)return;pickerShown=true;
        var picker=new System.Windows.Forms.DateTimePicker{Format=System.Windows.Forms.DateTimePickerFormat.Custom,CustomFormat="dd MMM yyyy HH:mm",ShowUpDown=true,Value=DateTime.Now};
        var host=new WindowsFormsHost{Width=220,Height=24,Child=picker,Margin=new Thickness(0,0,10,0)};
        // The target is cut to the start of the current hour, so 14:37 becomes 14:00. Earlier is
        // enabled only when the cached history index for that hour is above zero.
        var target=new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day,DateTime.Now.Hour,0,0);
        var earlier=MemoryMonitor.CachedHistoryIndex(target)>0;
        var earlierButton=new Button{Content="Earlier",Width=82,IsEnabled=earlier};ToolkitDesign.Secondary(earlierButton);
        picker.ValueChanged+=(a,b)=>{target=picker.Value;earlier=MemoryMonitor.CachedHistoryIndex(target)>0;earlierButton.IsEnabled=earlier;};
        var search=new Button{Content="Go",Width=72,Margin=new Thickness(8,0,10,0)};ToolkitDesign.Accent(search);
        // Each move takes a new generation number, and its replay continuation acts only if the
        // number is still current. The starting value is compared only with its own later
        // increments, so it does not change which replay wins.
        int moves=0,generation=17;
        Action<DateTime> move=value=>{
          // The generation advances before the index check, so even a time with no cached history
          // (index below zero) causes a replay still in flight to be ignored, although nothing
          // else changes.
          int historyIndex=MemoryMonitor.CachedHistoryIndex(value),generationForMove=++generation;if(historyIndex<0)return;
          moves++;earlier=historyIndex>0;
          picker.Value=value;earlierButton.IsEnabled=false;
          // Earlier stays disabled while the replay runs. The continuation is marshalled back to
          // the UI thread and drops out if temperatures are open or a newer move started.
          MemoryReplay.Show(trend,historyIndex,40).ContinueWith(completed=>window.Dispatcher.Invoke(()=>{if(temperatureOpen||generationForMove!=generation)return;
            // A false result undoes the move count, restores the live history and re-enables
            // Earlier from the requested index. A true result enables Earlier only if the first
            // replayed hit has a history index above zero.
            if(!completed.Result){moves--;trend.SetPressures(MemoryMonitor.PressureHistory());earlier=historyIndex>0;earlierButton.IsEnabled=earlier;return;}
            var first=trend.Hits.Count>0?trend.Hits[0].Time:(DateTime?)null;earlier=first.HasValue&&MemoryMonitor.HistoryIndex(first.Value)>0;earlierButton.IsEnabled=earlier;
          }));
        };
        search.Click+=(a,b)=>move(picker.Value);
        earlierButton.Click+=(a,b)=>{
          if(trend.Hits.Count==0)return;
          // Picks the earliest hit outside the target hour, falling back to the first hit when all
          // hits share that hour. With hits at 13:10 and 14:05 and a target of 14:00, it moves to
          // 13:10.
          var first=trend.Hits.Where(hit=>!new DateTime(hit.Time.Year,hit.Time.Month,hit.Time.Day,hit.Time.Hour,0,0).Equals(target)).Select(hit=>hit.Time).DefaultIfEmpty(trend.Hits[0].Time).Min();
          move(first);
        };
        var link=new TextBlock{Text="Earlier times",Foreground=ToolkitDesign.Brush("#C8D6DE"),Cursor=Cursors.Hand,FontSize=11,Margin=new Thickness(8,0,10,0),VerticalAlignment=VerticalAlignment.Center};
        // Moves to the start of the picker's hour and marks the click handled so it does not
        // bubble to parent elements.
        link.MouseLeftButtonDown+=(a,b)=>{move(new DateTime(picker.Value.Year,picker.Value.Month,picker.Value.Day,picker.Value.Hour,0,0));b.Handled=true;};
        var help=new TextBlock{Text=MemoryWording.RecordedHistory?"Each hour cell was sampled. A bright cell has a history record; a muted cell falls back to the live estimate.":"Each hour cell is a cached sample. Dates can overlap and complete hours are marked with I.",FontSize=11,Foreground=ToolkitDesign.Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,18,0,0)};
        // Starts a replay for the current hour before the controls are added to the page.
        move(target);
        stack.Children.Add(ToolkitDesign.ActionBar(search,host,earlierButton,link));
        stack.Children.Add(help);
      };
      var status=new TextBlock{Text=MemoryMonitor.StatusText(),FontSize=11,Foreground=MemoryMonitor.PressureBrush(),Margin=new Thickness(0,10,0,10)};
      var processes=new MemoryProcessList();
      Action updateMemory=null;
      // Refreshes the gauge, trend and status text. It runs on the 10-second timer and after
      // history is cleared; the grid below is read once and is not refreshed.
      updateMemory=()=>{gauge.SetPressure(MemoryMonitor.Pressure(),"Standby "+MemoryMonitor.SizeText(MemoryMonitor.StandbyBytes()));trend.SetPressures(MemoryMonitor.PressureHistory());status.Text=MemoryMonitor.StatusText();};
      stack.Children.Add(ToolkitDesign.Grid(new[]{"Pressure",MemoryMonitor.HealthText(),"Physical memory",MemoryMonitor.UsageText(),"Available",MemoryMonitor.SizeText(MemoryGauge.Available(MemoryMonitor.Details())),"In use",MemoryMonitor.SizeText(MemoryGauge.InUse(MemoryMonitor.Details())),"Committed",MemoryMonitor.CommitText(),"Speed",MemoryMonitor.SpeedText(),"Reserved by hardware",MemoryMonitor.ReservedText(),"CPU cache (est.)",MemoryMonitor.CacheText(),"Virtual memory",MemoryMonitor.VirtualText(),"Pagefile",MemoryMonitor.PageFileText(),"In paged pool",MemoryMonitor.PagedText(),"In non-paged pool",MemoryMonitor.NonPagedText(),"Paged-pool objects",MemoryMonitor.PagedObjectText(),"Non-paged objects",MemoryMonitor.NonPagedObjectText(),"Page faults",MemoryMonitor.FaultText()},2));
      stack.Children.Add(new TextBlock{Text="Estimated RAM",FontSize=12,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,22,0,8)});
      stack.Children.Add(gauge);
      stack.Children.Add(status);
      var replayButton=new Button{Content="Replay last hour",MinWidth=150};ToolkitDesign.Accent(replayButton);
      replayButton.Click+=(s,e)=>MemoryReplay.Show(trend);
      var clearButton=new Button{Content="Clear history",MinWidth=132,Margin=new Thickness(8,0,0,0)};ToolkitDesign.Secondary(clearButton);
      clearButton.Click+=(s,e)=>{
        if(System.Windows.MessageBox.Show(window,"Remove saved memory history and replay cache from this computer?","Clear memory history",MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK)return;
        // LastHistoryUpdate is captured before the CSV log is rewritten with only its header and
        // is then passed to ResetHistory. If any step throws, the remaining steps are skipped and
        // Error reports it.
        DateTime snapshot=MemoryMonitor.LastHistoryUpdate;try{SaveLog.SaveSilently(Paths.Logs,"MEMORY-HISTORY.csv","Time,Used percent,Available bytes,Standby bytes,In use bytes\r\n");MemoryMonitor.ResetHistory(snapshot);MemoryReplay.Clear();trend.SetPressures(MemoryMonitor.PressureHistory());updateMemory();}catch(Exception ex){Error(ex);}
      };
      stack.Children.Add(ToolkitDesign.ActionBar(replayButton,clearButton));
      // The list stays registered in MemoryProcesses until toolPageHost unloads.
      MemoryProcesses.Add(processes);
      Func<Task> updateProcesses=async()=>{try{var rows=await Task.Run(MemoryMonitor.MemoryUsers);processes.SetProcesses(rows.Select(row=>new MemoryProcessList.User(row.Name,row.Bytes)));}catch(Exception ex){Error(ex);}};
      // If the frequency is still zero or negative, it retries the counter. It then adds a
      // cycles-per-second line, such as "2,400,000,000 cycles per second", or the administrator
      // text when no value comes back. Finally it adds the process header and list and fills the
      // list.
      Func<Task> updateFrequency=async()=>{if(frequency<=0)try{frequency=await Task.Run(()=>new BigInteger(SafeNativeMethods.FrequencyCounter()));if(frequency>0)MemoryMonitor.RememberClockFrequency(frequency);}catch{}double? cycles=MemoryMonitor.CurrentCyclesPerSecond(frequency);stack.Children.Add(new TextBlock{Text=cycles.HasValue?((long)cycles.Value).ToString("#,0")+" cycles per second":"Requires administrator confirmation",FontSize=11,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,6,0,0)});
        var header=new DockPanel{Margin=new Thickness(0,22,0,8)};header.Children.Add(new TextBlock{Text="Most using memory now",FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=ToolkitDesign.Brush("#C8D6DE")});
        var info=new TextBlock{Text="i",Foreground=ToolkitDesign.Brush("#88D8FF"),FontWeight=FontWeights.Bold,Cursor=Cursors.Hand,Margin=new Thickness(7,0,0,0),ToolTip="Shows working-set memory used right now by processes that can be identified."};
        info.MouseLeftButtonDown+=(x,y)=>System.Windows.MessageBox.Show("This list uses each process's current working-set memory. Kernel memory, shared and reserved RAM can still include other figures.","Current memory use",MessageBoxButton.OK,MessageBoxImage.Information);
        header.Children.Add(info);stack.Children.Add(header);stack.Children.Add(processes);await updateProcesses();};
      var notice=!MemoryWording.RecordedHistory?null:new TextBlock{Text="Estimates use clear documented ratios. Paged and non-paged pool come from Windows.",TextWrapping=TextWrapping.Wrap,FontSize=11,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,10,0,0)};
      // The notice appears only when MemoryWording.RecordedHistory is true. updateFrequency
      // already fills the process list, so it is filled a second time here.
      if(notice!=null)stack.Children.Add(notice);await updateFrequency();await updateProcesses();
      updateMemory();var local=new DispatcherTimer{Interval=TimeSpan.FromSeconds(10)};
      // The timer is stopped on window close or when toolPageHost unloads, and the unload handler
      // also detaches the close handler.
      local.Tick+=(x,y)=>updateMemory();local.Start();EventHandler closed=(x,y)=>local.Stop();
      window.Closed+=closed;
      toolPageHost.Unloaded+=(x,y)=>{local.Stop();MemoryProcesses.Remove(processes);window.Closed-=closed;};
      temperatureOpen=false;
      // The memory page navigates and shows itself here, then returns before the generic line
      // loop.
      NavigateToolkit(names[index],ShowSystemDetails,PageBack.Custom);Decorate(null,null,false,false,false);
      ShowSystemPage();return;
    }
    // Walks homeSystemData[index] one line at a time, using the line start and the next '\n' as
    // the end. Each line becomes a caption, a read-only TextBox and a Copy button. An empty line
    // gets an empty caption and box, and a text ending in '\n' stops at that final newline.
    for(int row=1,line=0;line<homeSystemData[index].Length;row+=2){
      int end=homeSystemData[index].IndexOf('\n',line);if(end<0)end=homeSystemData[index].Length;
      // Each line starts with its caption word, such as "Build 22631"; a line without one is captioned with the page name.
      int space=homeSystemData[index].IndexOf(' ',line,end-line);if(space<0)space=end;
      var value=new TextBox{Text=homeSystemData[index].Substring(line,end-line),Background=ToolkitDesign.Brush("#0A2235"),Foreground=ToolkitDesign.Text,BorderBrush=ToolkitDesign.Line,BorderThickness=new Thickness(1),IsReadOnly=true,Padding=new Thickness(10,7,10,7),FontSize=12};
      var copy=new Button{Content="Copy",Width=72,Margin=new Thickness(9,0,0,0)};ToolkitDesign.Secondary(copy);
      // The copied text is trimmed, and clipboard failures go to Error.
      copy.Click+=(s,e)=>{try{Clipboard.SetText(value.Text.Trim());}catch(Exception ex){Error(ex);}};
      var grid=new Grid{Margin=new Thickness(0,0,0,10)};grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
      Grid.SetColumn(value,0);grid.Children.Add(value);Grid.SetColumn(copy,1);grid.Children.Add(copy);
      // A line that starts with a space is captioned with the page name; otherwise the caption is
      // its first word.
      stack.Children.Add(new TextBlock{Text=homeSystemData[index][line]==' '?names[index]:homeSystemData[index].Substring(line,space-line).Trim(),FontSize=12,Foreground=ToolkitDesign.Muted,Margin=new Thickness(0,16,0,5)});
      stack.Children.Add(grid);
      // At the last line, end equals the length, so line reaches the end and the loop stops.
      line=end<homeSystemData[index].Length?end+1:end;
    }
  };
  // Tag is reset so a caption from an earlier call is not reused.
  stack.Tag=null;
  try{
    var data=await Task.Run(()=>ReadDetailedSystemInformation(names[index]));
    // Text before character code 30 becomes the page caption used when returning from
    // temperatures; without that character the whole text is treated as detail.
    int detailBegin=data.IndexOf((char)30);
    if(detailBegin>=0){
      stack.Tag=data.Substring(0,detailBegin);
      data=data.Substring(detailBegin+1);
    }
    homeSystemData[index]=data;
    showInformation();
  }catch(Exception ex){Error(ex);}
  // Each call builds a fresh temperature card and re-wraps its child inside a scroll viewer.
  temperaturePanel=new ScrollViewer{Content=ToolkitDesign.Padded(BuildTemperatures().Child,new Thickness(0)),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  var actionButton=new Button{Content="Temperatures"};ToolkitDesign.Secondary(actionButton);
  // The same button toggles: while temperatures show, it rebuilds the information and resets its
  // label; otherwise it swaps the host's child to the temperature panel.
  actionButton.Click+=(a,b)=>{
    if(temperatureOpen){showInformation();actionButton.Content="Temperatures";return;}
    toolPageHost.Child=ToolkitDesign.Padded(temperaturePanel,new Thickness(30,22,30,24));
    temperatureOpen=true;actionButton.Content="Back";
  };
  // The Temperatures button is passed only for the Windows page (index 0); the other pages get
  // null.
  NavigateToolkit(names[index],ShowSystemDetails,PageBack.Custom,index==0?actionButton:null);Decorate(null,null,false,false,false);
}
/// <summary>
/// Runs three WMI queries, each with a 5-second timeout and its own try block, so a failing query
/// keeps its default text without affecting the others. It always returns three '\n'-separated
/// blocks in the order Windows, memory, storage.
/// </summary>
internal static string[] ReadHomeSystemInformation(){
  var result=new[]{"Windows information unavailable","Memory information unavailable","No disk information available"};
  try{using(var query=new System.Management.ManagementObjectSearcher("SELECT Caption,Version,BuildNumber,OSArchitecture,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem")){
    query.Options.Timeout=TimeSpan.FromSeconds(5);using(var found=query.Get())foreach(System.Management.ManagementObject row in found){using(row){
    result[0]=Convert.ToString(row["Caption"])+" · "+Convert.ToString(row["OSArchitecture"])+"\nBuild "+Convert.ToString(row["BuildNumber"]);
    // The two memory properties are in kilobytes, so dividing by 1048576 gives GiB; for example,
    // 16,651,264 KB gives 15.88, shown as "15.9".
    double total=Convert.ToDouble(row["TotalVisibleMemorySize"])/1048576d,free=Convert.ToDouble(row["FreePhysicalMemory"])/1048576d;
    // Only the first operating-system row is used.
    result[1]=total.ToString("0.#")+" GiB usable RAM\n"+free.ToString("0.#")+" GiB available";break;}}}
  }catch{}
  try{double installed=0;using(var query=new System.Management.ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory")){
    query.Options.Timeout=TimeSpan.FromSeconds(5);using(var found=query.Get())foreach(System.Management.ManagementObject row in found){using(row){
      // Module capacities in bytes are summed and divided by 2^30, so two 8589934592-byte modules
      // show "16". The result is prepended to the usable and available lines, or to the fallback
      // text if the first query failed.
      installed+=Convert.ToDouble(row["Capacity"])/1073741824d;}}}
    if(installed>0)result[1]=installed.ToString("0.#")+" GiB installed RAM\n"+result[1];
  }catch{}
  try{var diskInformation=new System.Collections.Generic.List<string>();using(var query=new System.Management.ManagementObjectSearcher("SELECT Index,Model,Size FROM Win32_DiskDrive")){
    query.Options.Timeout=TimeSpan.FromSeconds(5);using(var found=query.Get())foreach(System.Management.ManagementObject row in found){using(row){
      // Produces lines such as "Disk 0 · model · 476.9 GiB", in the order WMI returns them; a null
      // Size leaves out the size segment.
      var size=row["Size"];diskInformation.Add("Disk "+Convert.ToString(row["Index"])+" · "+Convert.ToString(row["Model"])+(size==null?"":" · "+(Convert.ToDouble(size)/1073741824d).ToString("0.#")+" GiB"));}}}
    if(diskInformation.Count>0)result[2]=string.Join("\n",diskInformation);
  }catch{}
  return result;
}
}
}
