/*
 * Handlers for the home page open tool windows, show an About dialog, refresh the system summary
 * and open detail dialogs for it. RefreshHomeSystemAsync reads system information on a worker
 * thread and hands the resulting string array to DisplaySystemInformation, while the homeBusy flag
 * drops overlapping refreshes. SystemDetailCard and ShowSystemDetails share an index from 0 to 2,
 * which selects a tooltip, a dialog title and an entry of homeSystemData. The physical drive list
 * is also filled in the background, and it is skipped if its window has already closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlleZa {
public sealed partial class App {
/// <summary>
/// Each click builds a new window instance, so no window state carries over between clicks.
/// </summary>
async void OpenDiskSpaceClick(object sender, RoutedEventArgs e){await new DiskSpaceWindow(window).ShowPageAsync(null,"Disk Space Explorer");}async void OpenBootMediaClick(object sender,RoutedEventArgs e){await new BootMediaWindow(window,appDirectory,false).ShowPageAsync(null,"Rescue Creator");}
/// <summary>
/// These handlers open the same two windows with the same arguments as the pair above, so a change
/// to one pair should be mirrored in the other.
/// </summary>
async void OpenDiskSpaceToolClick(object sender,RoutedEventArgs e){await new DiskSpaceWindow(window).ShowPageAsync(null,"Disk Space Explorer");}async void OpenBootMediaToolClick(object sender,RoutedEventArgs e){await new BootMediaWindow(window,appDirectory,false).ShowPageAsync(null,"Rescue Creator");}
/// <summary>
/// Each button's delegate captures its own loop label, so the label alone chooses Close, the
/// website, or THIRD-PARTY.txt under appDirectory. The last two open through the shell's default
/// handler, and any launch failure goes to Error instead of escaping the click.
/// </summary>
async void AboutClick(object sender,RoutedEventArgs e){var d=new ToolkitPageWindow{Title="About JV Universal Toolkit",Width=650,Height=460,MinWidth=500,MinHeight=340,Owner=window,WindowStartupLocation=WindowStartupLocation.CenterOwner};StyleDialog(d,window);var panel=new StackPanel{Margin=new Thickness(28)};d.Content=panel;panel.Children.Add(BrandIdentity.Header("About & licences"));var body=new StackPanel();var card=ToolkitDesign.Card(body,new Thickness(26));card.MaxWidth=720;card.HorizontalAlignment=HorizontalAlignment.Stretch;panel.Children.Add(card);body.Children.Add(new Image{Source=BrandIdentity.Logo,Width=90,Height=60,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,18)});body.Children.Add(new TextBlock{Text="Tools by Jordan Vale · Version "+UpdateTrust.Installed+"\n\nA collection of open-source and custom-made tools for Windows users.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,22)});var row=new WrapPanel();body.Children.Add(row);foreach(var label in new[]{"Website","Licences","Close"}){var b=new Button{Content=label,Margin=new Thickness(0,0,10,10)};row.Children.Add(b);b.Click+=delegate{try{if(label=="Close")d.Close();else Process.Start(new ProcessStartInfo(label=="Website"?"https://melroria.example":Path.Combine(appDirectory,"THIRD-PARTY.txt")){UseShellExecute=true});}catch(Exception x){Error(x);}};}await d.ShowPageAsync(null,"About & licences");}
/// <summary>
/// A call made while a refresh is running returns at once instead of queuing. The finally block
/// clears homeBusy even when reading or displaying throws, so later refreshes are not blocked.
/// After the await, DisplaySystemInformation runs back on the UI thread, where controls may be
/// updated.
/// </summary>
async Task RefreshHomeSystemAsync(){if(homeBusy)return;homeBusy=true;try{var data=await Task.Run(new Func<string[]>(ReadHomeSystemInformation));DisplaySystemInformation(data);}finally{homeBusy=false;}}
/// <summary>
/// Refreshes only while the home page is visible, which avoids reading system data for a hidden
/// page.
/// </summary>
async void RefreshHomeWhenActiveAsync(object sender,EventArgs e){if(home.Visibility==Visibility.Visible)await RefreshHomeSystemAsync();}
/// <summary>
/// The timer starts only after the manual refresh has finished.
/// </summary>
async void RefreshHomeClick(object sender,RoutedEventArgs e){await RefreshHomeSystemAsync();refreshTimer.Start();}
/// <summary>
/// Only stops refreshTimer and triggers no refresh.
/// </summary>
void HomeRefreshTimer_Tick(object sender,RoutedEventArgs e){refreshTimer.Stop();}
/// <summary>
/// Like the tick handler, this only stops refreshTimer.
/// </summary>
void RefreshHomeWhenActive(object sender,EventArgs e){refreshTimer.Stop();}
/// <summary>
/// An index outside 0 to 2 throws on the tooltip array. The click delegate captures the same index,
/// so card n opens detail n.
/// </summary>
void SystemDetailCard(int index,System.Windows.Controls.Panel parent){var card=ToolkitDesign.Card(new Thickness(24),HorizontalAlignment.Stretch,470);card.Cursor=System.Windows.Input.Cursors.Hand;card.MouseLeftButtonUp+=delegate{ShowSystemDetails(index);};card.ToolTip=(new[]{"Click for Windows details","Click for memory details","Click for physical drive details"})[index];systemSummaryControls.Add(card.Child);parent.Children.Add(card);}
/// <summary>
/// No dialog opens until homeSystemData is set. The index must follow the same order as the
/// tooltips in SystemDetailCard. Title and Close are docked before the TextBox is added, so the
/// TextBox, as the last child, fills the remaining space.
/// </summary>
async void ShowSystemDetails(int index){if(homeSystemData==null)return;var d=new ToolkitPageWindow{Title=new[]{"Windows information","Memory information","Physical drives"}[index],Width=650,Height=380,MinWidth=460,MinHeight=260,Owner=window,WindowStartupLocation=WindowStartupLocation.CenterOwner};StyleDialog(d,window);var root=new DockPanel{Margin=new Thickness(24)};d.Content=root;var title=BrandIdentity.Header(d.Title);DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);var close=new Button{Content="Close",HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};close.Click+=delegate{d.Close();};DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);root.Children.Add(new TextBox{Text=homeSystemData[index],IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});await d.ShowPageAsync(null,null);}
/// <summary>
/// An async void handler cannot pass exceptions to a caller, so failures from the drive dialog are
/// caught here and shown through Error.
/// </summary>
async void PhysicalDrivesClick(object sender,RoutedEventArgs e){try{await PhysicalDrivesAsync();}catch(Exception x){Error(x);}}
/// <summary>Lists attached physical drives, then opens the chosen drive in Drive Health.</summary>
async Task PhysicalDrivesAsync(){var d=new ToolkitPageWindow{Title="Physical drives",Width=900,Height=580,MinWidth=700,MinHeight=420,Owner=window,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowActivated=false};StyleDialog(d,window);var closed=false;d.Closed+=delegate{closed=true;};var root=new DockPanel{Margin=new Thickness(24)};d.Content=root;var title=BrandIdentity.Header("Attached physical drives");DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);var buttons=new DockPanel();var devicesBox=new ListBox();var close=new Button{Content="Close",HorizontalAlignment=System.Windows.HorizontalAlignment.Right};close.Click+=delegate{d.Close();};var hint=new TextBlock{Foreground=MutedIdentity,VerticalAlignment=VerticalAlignment.Center};var open=new Button{Content="Open in Files",IsEnabled=false,ToolTip="Browse the file system of the highlighted drive.",Margin=new Thickness(0,0,10,0)};open.Click+=async delegate{var device=devicesBox.SelectedItem as RecoverySource;if(device!=null){d.Close();await new SmartWindow(window,device,false).ShowPageAsync(null,"Drive Health");}};buttons.Children.Add(close);buttons.Children.Add(hint);buttons.Children.Add(open);DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);devicesBox.SelectionChanged+=delegate{open.IsEnabled=devicesBox.SelectedItem is RecoverySource;};root.Children.Add(devicesBox);d.Loaded+=async delegate{var devices=await Task.Run(()=>EnumeratePhysicalDrives());if(closed)return;hint.Text="Click a drive for details, then Open in Files to browse it.";devices.ForEach(delegate(RecoverySource device){devicesBox.Items.Add(device);});};await d.ShowPageAsync(null,null);}
}
}
