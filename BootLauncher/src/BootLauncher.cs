/*
 * Picks which rescue tool to run and starts it. At startup it looks for exactly one volume that
 * carries an accepted marker file and a tool-choice file. It reads the choice from that file and
 * overwrites it with the picker choice, so a choice written to the stick is used on one start
 * only. If no single valid choice is found, a window lets the user pick a tool. Each tool runs as
 * a child process. When it exits, the picker opens again, until the picker is closed without a
 * choice. A self-test mode checks the choice file's round trip and that malformed input is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
namespace AlleZa
{
/// <summary>
/// The current marker record and the two before it are accepted, so a stick written by an earlier
/// menu still starts the chosen tool.
/// </summary>
public static class BootChoice {
 public const string OlderRecord="UEFI USB menu: signed-menu-v2-password";
 public const string PreviousRecord="UEFI USB menu: signed-menu-v3-file-manager";
 public const string Record="UEFI USB menu: signed-menu-v4-disk-tools";
 public const string RelativePath=@"ZALDAVO-Tools\launch.env";
 /// <summary>
 /// Builds the 1024-byte block for one of five allowed names, padded with '#'. For "files", the
 /// header and variable line come to 25 + 19 = 44 characters, followed by 980 '#' characters.
 /// </summary>
 public static byte[] Create(string choice){
  if(choice!="picker"&&choice!="recovery"&&choice!="password"&&choice!="files"&&choice!="disks")throw new IOException("Unknown rescue tool.");
  string text="# GRUB Environment Block\nzaldavo_tool="+choice+"\n";
  return Encoding.ASCII.GetBytes(text.PadRight(1024,'#'));}
 public static string Read(byte[] bytes){
  // Only byte-for-byte copies of the five canonical blocks are accepted. Any edit, extra variable
  // or other tool name falls through to the exception.
  foreach(string choice in new []{"picker","recovery","password","files","disks"}){
   // The length test comes before the byte loop, so shorter or longer input never matches and ends
   // at the exception below.
   byte[] expected=Create(choice);
   if(bytes.Length==expected.Length){bool same=true;for(int i=0;i<bytes.Length;i++)if(bytes[i]!=expected[i]){same=false;break;}if(same)return choice;}
  }
  throw new IOException("Invalid rescue tool selection.");}
 public static string Consume(string file){
  // FileShare.None keeps any other handle from reading or writing the file between the read and
  // the reset below.
  using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){
   if(stream.Length!=1024)throw new IOException("Invalid selection size.");
   byte[] bytes=new byte[1024];int total=0;int read;
   while(total<bytes.Length&&(read=stream.Read(bytes,total,bytes.Length-total))>0)total+=read;
   if(total!=1024)throw new IOException("Incomplete selection.");
   // Validation comes before the reset. An invalid file throws here and is left unchanged on disk.
   string choice=Read(bytes);
   // Flush(true) pushes the picker block through to the disk, so the consumed choice is not seen
   // again on a later start.
   byte[] reset=Create("picker");stream.Position=0;stream.Write(reset,0,reset.Length);stream.Flush(true);return choice;
  }
 }
}
/// <summary>
/// Choice stays "picker" unless a tool button is clicked.
/// </summary>
sealed class RescuePicker:Form{
 internal string Choice="picker";
 internal RescuePicker(){
  TopMost=true;Text="MB Rescue";ClientSize=new Size(710,535);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",12);BackColor=Color.FromArgb(242,246,251);
  Label title=new Label(){Text="MB Rescue",Font=new Font("Segoe UI",26,FontStyle.Bold),Location=new Point(30,24),AutoSize=true};Controls.Add(title);
  Controls.Add(new Label(){Text="Choose a tool. Nothing starts changing a disk automatically.",Location=new Point(32,83),Size=new Size(655,42)});
  Add("MB Data Recovery and disk tools","Recover files, inspect disks and create disk images.","recovery",135);
  Add("MB Password Recovery","Local password removal / Microsoft-to-local conversion (experimental).","password",238);
  Add("MB File Manager","Browse drives and copy files or folders to another drive.","files",341);
  Controls.Add(new Label(){Text="Memory testing: restart and choose MemTest86 in the USB boot menu.",Location=new Point(32,458),Size=new Size(645,48)});
 }
 void Add(string title,string description,string choice,int top){
  // Setting DialogResult to OK is what tells Main that a button chose the tool. Closing the window
  // any other way ends the launcher.
  Button button=new Button(){Text=title,Location=new Point(32,top),Size=new Size(643,48),BackColor=Color.White,FlatStyle=FlatStyle.Flat};button.Click+=delegate{Choice=choice;DialogResult=DialogResult.OK;Close();};Controls.Add(button);
  Controls.Add(new Label(){Text=description,Location=new Point(34,top+54),Size=new Size(640,44),Font=new Font("Segoe UI",10)});
 }
}
static class BootLauncher{
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern IntPtr FindFirstVolume(StringBuilder name,uint length);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool FindNextVolume(IntPtr handle,StringBuilder name,uint length);
 [DllImport("kernel32.dll")] private static extern bool FindVolumeClose(IntPtr handle);
 private static List<string> Volumes(){
  // On Windows NT, volume GUID paths are listed, so volumes without a drive letter are included.
  // An invalid-handle result of -1 sends control to the other branches.
  var result=new List<string>();StringBuilder name=new StringBuilder(1024);IntPtr handle=Environment.OSVersion.Platform==PlatformID.Win32NT?FindFirstVolume(name,1024):new IntPtr(-1);
  // The buffer is cleared before each FindNextVolume call, and at most 1024 volumes are collected.
  if(handle!=new IntPtr(-1)){try{do{result.Add(name.ToString());name.Clear();}while(result.Count<1024&&FindNextVolume(handle,name,1024));}finally{FindVolumeClose(handle);}}
  // Elsewhere every mount point stands for a volume, as FindFirstVolume also lists volumes without a
  // drive letter (Mono's DriveInfo leaves memory file systems out). The kernel writes a space in a
  // mount point as \040, and the other escapes the same way.
  else if(File.Exists("/proc/mounts"))foreach(string line in File.ReadAllLines("/proc/mounts")){string point=System.Text.RegularExpressions.Regex.Replace(line.Split(' ')[1],@"\\([0-7]{3})",m=>((char)Convert.ToInt32(m.Groups[1].Value,8)).ToString());if(!result.Contains(point))result.Add(point);}
  else foreach(DriveInfo drive in DriveInfo.GetDrives())result.Add(drive.RootDirectory.FullName);
  return result;
 }
 private static string Selection(){
  List<string> matches=new List<string>();
  foreach(string root in Volumes())try{
   string marker=Path.Combine(root,"ZALDAVO-UEFI-MENU.txt"),file=Path.Combine(root,BootChoice.RelativePath);
   // A volume counts only if its marker is under 128 bytes, equals one of the three records
   // followed by CRLF, and the choice file exists.
   if(File.Exists(marker)&&new FileInfo(marker).Length<128&&(File.ReadAllText(marker)==BootChoice.Record+"\r\n"||File.ReadAllText(marker)==BootChoice.PreviousRecord+"\r\n"||File.ReadAllText(marker)==BootChoice.OlderRecord+"\r\n")&&File.Exists(file))matches.Add(file);
  }catch(IOException){}catch(UnauthorizedAccessException){}
  // With no matching volume, or several, nothing is consumed and the picker is shown.
  if(matches.Count!=1)return "picker";
  // A choice file that cannot be opened or is malformed also leads to the picker.
  try{return BootChoice.Consume(matches[0]);}catch(IOException){return "picker";}catch(UnauthorizedAccessException){return "picker";}
 }
 [STAThread] static int Main(string[] args){
  // These switches are set before any path is handled, so long paths are accepted.
  AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);
  AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);
  // Self-test exit codes: 2 means a choice did not round-trip or was not reset to picker, 3 means
  // invalid input was accepted, and 0 means everything passed and RESULT.txt was written.
  if(args.Length==2&&args[0]=="--self-test"){
   string directory=Path.GetFullPath(args[1]);Directory.CreateDirectory(directory);
   string file=Path.Combine(directory,"launch.env");
   foreach(string allowed in new []{"picker","recovery","password","files","disks"}){
    File.WriteAllBytes(file,BootChoice.Create(allowed));
    if(BootChoice.Consume(file)!=allowed||BootChoice.Read(File.ReadAllBytes(file))!="picker")return 2;
   }
   // Refused inputs: an empty array, 1024 zero bytes (right length, wrong content), and an
   // unpadded assignment naming a program.
   foreach(byte[] invalid in new []{new byte[0],new byte[1024],Encoding.ASCII.GetBytes("zaldavo_tool=cmd.exe")}){
    bool refused=false;try{BootChoice.Read(invalid);}catch(IOException){refused=true;}
    if(!refused)return 3;
   }
   File.WriteAllText(Path.Combine(directory,"RESULT.txt"),"PASS: five allowed selections, consume/reset, malformed and arbitrary program selections refused.");return 0;
  }
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  string choice=Selection();
  while(true){
   if(choice=="picker"){using(RescuePicker picker=new RescuePicker()){if(picker.ShowDialog()!=DialogResult.OK)return 0;choice=picker.Choice;}}
   // Any choice other than "files" or "password" starts the recovery tool; "disks" opens its disk tools.
   string tool=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,choice=="files"?@"engine\MB.FileManager.exe":choice=="password"?@"PasswordRecovery\ZALDAVO.PasswordRecovery.exe":"ZALDAVO.Rescue.exe");
   // Waiting for the child process means only one tool runs at a time. The working directory is
   // the tool's own folder.
   try{using(Process process=Process.Start(new ProcessStartInfo(tool,choice=="disks"?"--disk-tools":""){WorkingDirectory=Path.GetDirectoryName(tool),UseShellExecute=false})){process.WaitForExit();}}
   catch(Exception error){MessageBox.Show("Could not start this tool: "+error.Message,"MB Rescue",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
   // After a tool exits or fails to start, control always returns to the picker.
   choice="picker";
  }
 }
}
}
