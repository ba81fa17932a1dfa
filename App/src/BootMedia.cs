/*
 * Builds a Windows PE rescue image and writes it to a USB stick. Build runs kit scripts and DISM
 * as child processes through Batch and Run to mount boot.wim, add packages, drivers and tool
 * files, then produce an ISO. It records the boot.wim hash in BUILD-READY.txt, which OpenBuild and
 * ValidateMedia check later. USB selection goes from UsbDevices to ValidateUsb, and Recheck
 * repeats both before each risky step. WriteUsb formats the stick, copies or writes the media, and
 * verifies every copied file by SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlleZa
{
public static class BootMedia
{
 /// <summary>
 /// Resolves a mount point such as "E:\" to its volume GUID path, which becomes the identity string
 /// compared in ValidateUsb, SameUsb and FormatVolume.
 /// </summary>
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetVolumeNameForVolumeMountPoint(string path,StringBuilder volume,int length);
 /// <summary>
 /// Returns a full local path that is safe to embed in a batch script, or throws.
 /// </summary>
 public static string SafeShellPath(string path)
 {
  // Characters that cmd.exe treats as variables, delayed expansion, quoting, line breaks or
  // operators are refused outright, because Script and Batch paste these paths straight into
  // generated .cmd files.
  if(String.IsNullOrWhiteSpace(path)||path.IndexOfAny(new[]{'%','!','"','\r','\n','&','|','<','>','^'})>=0) throw new IOException("Use a local path without shell symbols such as %, !, &, or quotes.");
  // A drive root such as "C:\" keeps its backslash, since its length is 3; "C:\Build\" becomes
  // "C:\Build".
  path=Path.GetFullPath(path); Safety.RequireLocalPath(path); Safety.RejectReparsePoints(path); return path.Length==3?path:path.TrimEnd('\\');
 }
 /// <summary>
 /// Produces 64 lowercase hex characters with no dashes, the exact form OpenBuild's regex expects
 /// and that ValidateMedia and VerifyMedia compare.
 /// </summary>
 public static string Hash(string path){using(var s=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Lists removable disks that could be chosen as rescue targets, one entry per disk, with an
 /// optional second data partition attached.
 /// </summary>
 public static List<RescueUsb> UsbDevices()
 {
  var result=new List<RescueUsb>();
  var sources=DiskInventory.Read();
  using(var searcher=new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Disk"))
  using(var disks=searcher.Get())
  foreach(ManagementObject disk in disks)
  using(disk)
  {
   // A disk is skipped if any flag needed later is missing or its BusType is not 7; 7 is the only
   // bus value ValidateUsb accepts.
   if(new[]{"BusType","Number","IsBoot","IsSystem","IsOffline","IsReadOnly"}.Any(p=>disk[p]==null)||Convert.ToInt32(disk["BusType"])!=7)continue;int number=Convert.ToInt32(disk["Number"]);
   // SingleOrDefault throws if the inventory lists the same disk number twice, and the disk is
   // skipped when it is not listed at all.
   var source=sources.SingleOrDefault(x=>x.DiskNumber==number);
   if(source==null)continue;
   var partitions=UsbPartition.Read(number);
   // Only layouts with one or two partitions are offered; the second partition is treated as the
   // toolkit data partition.
   if(partitions.Count<1||partitions.Count>2)continue;
   // Turns a partition into a candidate entry, or returns null when it has no letter from D to Z
   // or no volume GUID path. The disk's own boot and system flags are ORed with the partition's
   // flags.
   Func<UsbPartition,RescueUsb> map=p=>{
    if(!Regex.IsMatch(p.Letter??"","^[D-Z]$"))return null;
    string drive=p.Letter+":";var v=new StringBuilder(1024);
    if(!GetVolumeNameForVolumeMountPoint(drive+"\\",v,v.Capacity))return null;
    // FileSystem is read only when the volume is ready; otherwise it stays empty, and
    // NeedsVolumeFormat later treats that volume as needing a format.
    var info=new DriveInfo(drive);bool ready=info.IsReady;
    return new RescueUsb{Number=number,Bus=7,PartitionCount=partitions.Count,PartitionNumber=p.Number,PartitionOffset=p.Offset,PartitionSize=p.Size,PartitionStyle=Convert.ToInt32(disk["PartitionStyle"]),Ready=ready,FileSystem=ready?info.DriveFormat:"",
     Size=Convert.ToInt64(disk["Size"]),Letter=drive,VolumeId=v.ToString(),Identity=source.Identity,UniqueId=Convert.ToString(disk["UniqueId"]),Boot=Convert.ToBoolean(disk["IsBoot"])||p.Boot,System=Convert.ToBoolean(disk["IsSystem"])||p.System,Offline=Convert.ToBoolean(disk["IsOffline"]),ReadOnly=Convert.ToBoolean(disk["IsReadOnly"]),Label=source.Label};};
   var d=map(partitions[0]);if(d==null)continue;
   // With two partitions the disk is listed only if LargeUsb.Fits accepts the pair.
   if(partitions.Count==2){d.DataPartition=map(partitions[1]);if(!LargeUsb.Fits(d,d.DataPartition))continue;}
   result.Add(d);
  }
  return result;
 }
 /// <summary>
 /// Throws an IOException with a user-facing message on the first rule the selected USB breaks. It
 /// returns normally only for an acceptable target.
 /// </summary>
 internal static void ValidateUsb(RescueUsb d,IEnumerable<int> protectedDisks)
 {
  if(d==null||d.Number<0||d.Bus!=7||(d.PartitionCount!=1&&d.PartitionCount!=2)||d.Boot||d.System||d.Offline||d.ReadOnly)
   throw new IOException("Choose an online, writable USB with one existing partition or a toolkit boot/data layout. Boot/system disks are blocked.");
  // 4L<<30 is 4,294,967,296 bytes (4 GiB).
  if(d.Size<4L<<30)throw new IOException("Use a USB drive of at least 4 GiB.");
  // A partition style of 1 means MBR, which is limited to 2 TiB (2,199,023,255,552 bytes), so such
  // disks must already be GPT (style 2).
  if(d.PartitionStyle==1&&d.Size>2199023255552L)throw new IOException("USB drives above 2 TiB need a GPT layout. Prepare GPT in Windows Disk Management first.");
  // The data partition must match the partition count. A one-partition disk must carry no data
  // partition, and a two-partition disk must pass LargeUsb.Fits.
  if(d.PartitionCount==1&&d.DataPartition!=null||(d.PartitionCount==2&&!LargeUsb.Fits(d,d.DataPartition)))throw new IOException("Only a single partition or the toolkit 8 GiB boot/data layout is supported.");
  // The partition must be at least 512 MiB, start at or after byte 512, and lie entirely inside
  // the disk. Subtracting from Size avoids an overflowing Offset+Size sum.
  if((d.PartitionStyle!=1&&d.PartitionStyle!=2)||d.PartitionNumber<1||d.PartitionOffset<512||d.PartitionSize<512L<<20||d.PartitionOffset>d.Size||d.PartitionSize>d.Size-d.PartitionOffset)
   throw new IOException("The USB partition layout is unsupported or incomplete. Use a USB stick with one valid MBR or GPT partition.");
  // The letter must look like "E:" and the volume ID like "\\?\Volume{GUID}\". Without both, later
  // rechecks could not tell whether the same volume is still attached.
  if(!Regex.IsMatch(d.Letter??"","^[D-Z]:$")||!Regex.IsMatch(d.VolumeId??"",@"^\\\\\?\\Volume\{[0-9A-Fa-f-]{36}\}\\$")||String.IsNullOrWhiteSpace(d.Identity)||String.IsNullOrWhiteSpace(d.UniqueId))
   throw new IOException("The USB has no reliable device/volume identity. Refresh the device list.");
  // Disks that LargeUsb reports as needing a split are passed to LargeUsb.Plan before the
  // data-partition checks below.
  if(LargeUsb.NeedsSplit(d))LargeUsb.Plan(d);
  if(d.DataPartition!=null){var f=d.DataPartition;if(f.DataPartition!=null||f.Boot||f.System||f.Offline||f.ReadOnly||f.PartitionOffset>d.Size||f.PartitionSize>d.Size-f.PartitionOffset||!Regex.IsMatch(f.Letter??"","^[D-Z]:$")||!Regex.IsMatch(f.VolumeId??"",@"^\\\\\?\\Volume\{[0-9A-Fa-f-]{36}\}\\$")||String.IsNullOrWhiteSpace(f.Identity)||String.IsNullOrWhiteSpace(f.UniqueId))throw new IOException("The data partition identity is invalid or protected.");}
  // The protected-disk check comes last, so layout and identity errors are reported first.
  if(protectedDisks.Contains(d.Number))throw new IOException("This USB holds Windows, MELRORIA, the ADK or build files. Choose a separate USB stick.");
 }
 /// <summary>
 /// Two entries count as the same USB only if all identity and layout fields match, including the
 /// nested data partition. Ready, FileSystem, Label and the boot/system flags are not compared, so
 /// a freshly formatted volume still matches its earlier selection.
 /// </summary>
 internal static bool SameUsb(RescueUsb a,RescueUsb b)
 {
  return a!=null&&b!=null&&a.Number==b.Number&&a.Size==b.Size&&a.Identity==b.Identity&&a.UniqueId==b.UniqueId&&a.VolumeId==b.VolumeId&&a.Letter==b.Letter&&a.PartitionNumber==b.PartitionNumber&&a.PartitionStyle==b.PartitionStyle&&a.PartitionOffset==b.PartitionOffset&&a.PartitionSize==b.PartitionSize&&a.PartitionCount==b.PartitionCount&&((a.DataPartition==null&&b.DataPartition==null)||(a.DataPartition!=null&&b.DataPartition!=null&&SameUsb(a.DataPartition,b.DataPartition)));
 }
 /// <summary>
 /// Re-enumerates the USB disks and returns the fresh entry for the selected disk number. It throws
 /// if the disk's identity or layout changed, if its UniqueId is not unique, if it fails
 /// ValidateUsb, or if its letters no longer resolve only to that disk.
 /// </summary>
 static RescueUsb Recheck(RescueUsb selected,RescueBuild build,string app)
 {
  var current=UsbDevices();
  var match=current.SingleOrDefault(x=>x.Number==selected.Number);
  if(!SameUsb(selected,match)||current.Count(x=>x.UniqueId==selected.UniqueId)!=1)throw new IOException("USB identity or drive letter changed. Refresh and select it again.");
  // A USB is protected when it shares a physical disk with the Windows system directory, the app
  // folder, the build folder or the kit root.
  var protectedDisks=new HashSet<int>();foreach(var p in new[]{Environment.SystemDirectory,app,build.Folder,build.Kit.Root})protectedDisks.UnionWith(Safety.PhysicalDisks(p));
  // Each mounted letter must map to exactly this one disk number. This catches a letter that was
  // reassigned to a different device after selection.
  ValidateUsb(match,protectedDisks);if(!Safety.PhysicalDisks(match.Letter+"\\").SetEquals(new[]{match.Number})||(match.DataPartition!=null&&!Safety.PhysicalDisks(match.DataPartition.Letter+"\\").SetEquals(new[]{match.Number})))throw new IOException("The USB volume mapping changed.");
  return match;
 }
 /// <summary>
 /// Recheck runs first, so the confirmation text always describes the device as it is now attached.
 /// </summary>
 public static string ReviewUsb(RescueUsb selected,RescueBuild build,string app)
 {
  if(build==null)throw new IOException("Build the rescue image first.");var target=Recheck(selected,build,app);return "Create a rescue USB on "+target.Letter+"\n"+target.Label+"\n"+target.Description+"\nDevice identity: "+target.UniqueId+"\nDo not select the drive you need to recover.";
 }
 /// <summary>
 /// Wraps a command in a batch file that first calls the kit environment script and stops with exit
 /// code 1 if that fails. It then returns the command's own errorlevel. Delayed expansion is off so
 /// '!' in arguments stays literal.
 /// </summary>
 internal static string Script(RescueKit kit,string command){return "@echo off\r\nsetlocal DisableDelayedExpansion\r\ncall \""+SafeShellPath(kit.EnvironmentScript)+"\"\r\nif errorlevel 1 exit /b 1\r\n"+command+"\r\nexit /b %errorlevel%\r\n";}
 /// <summary>
 /// Runs a tool and streams each output line to the log and to progress. A non-zero exit code
 /// becomes a RescueCommandException.
 /// </summary>
 internal static void Run(string exe,string args,string cwd,StreamWriter log,Action<string> progress)
 {
  // TEMP, TMP and DISM's scratch folder all point into cwd\scratch, keeping temporary data on the
  // build volume.
  string tempRoot=Path.Combine(cwd,"scratch");Safety.RejectReparsePoints(tempRoot);Directory.CreateDirectory(tempRoot);
  if(String.Equals(Path.GetFileName(exe),"dism.exe",StringComparison.OrdinalIgnoreCase))args+=" /ScratchDir:"+Format.Quote(tempRoot)+" /LogPath:"+Format.Quote(Path.Combine(cwd,"dism.log"));
  progress(Path.GetFileName(exe)+" "+args);log.WriteLine(exe+" "+args);log.Flush();
  using(var p=new Process{StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=cwd,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true}})
  {
   // Standard input is closed right after start, so a tool that prompts reads end-of-input instead
   // of waiting forever.
   p.StartInfo.EnvironmentVariables["TEMP"]=tempRoot;p.StartInfo.EnvironmentVariables["TMP"]=tempRoot;p.Start();p.StandardInput.Close();
   var sync=new object();Exception logError=null;
   // stdout and stderr are drained on separate tasks so that neither redirected pipe fills and
   // blocks the child. A log write failure is stored rather than thrown so draining can continue.
   Action<StreamReader> drain=reader=>{string line;while((line=reader.ReadLine())!=null){try{lock(sync){log.WriteLine(line);log.Flush();}progress(line);}catch(Exception ex){lock(sync)logError=ex;}}};
   // Both drain tasks are awaited after exit so that every output line is logged before the exit
   // code is judged.
   var stdout=Task.Run(()=>drain(p.StandardOutput));var stderr=Task.Run(()=>drain(p.StandardError));p.WaitForExit();Task.WaitAll(stdout,stderr);
   // The cast assumes the log writer is backed by a FileStream; the file name goes into the
   // exception so the user can find the log.
   if(p.ExitCode!=0)throw new RescueCommandException(exe,args,p.ExitCode,((FileStream)log.BaseStream).Name);
   // A log failure is reported only when the tool itself succeeded, because a failed exit code
   // takes precedence.
   if(logError!=null)throw new IOException("The command completed but its log could not be saved.",logError);
  }
 }
 /// <summary>
 /// Each call writes a new uniquely named step-*.cmd into the build folder and runs it with /d,
 /// which skips AutoRun commands. With /s and the doubled quotes, cmd removes only the outer pair.
 /// </summary>
 internal static void Batch(RescueKit kit,string command,string folder,StreamWriter log,Action<string> progress)
 {string file=Path.Combine(folder,"step-"+Guid.NewGuid().ToString("N")+".cmd");File.WriteAllText(file,Script(kit,command),Encoding.Default);Run(Path.Combine(Environment.SystemDirectory,"cmd.exe"),"/d /s /c \"\""+SafeShellPath(file)+"\"\"",folder,log,progress);}
 /// <summary>
 /// Copies a tree recursively without overwriting; File.Copy throws if a destination file exists.
 /// Reparse points are rejected for each directory (on the recursive call) and for each file.
 /// </summary>
 internal static void CopyFolder(string source,string destination){Safety.RejectReparsePoints(source);Directory.CreateDirectory(destination);foreach(var f in Directory.GetFiles(source)){Safety.RejectReparsePoints(f);File.Copy(f,Path.Combine(destination,Path.GetFileName(f)),false);}foreach(var d in Directory.GetDirectories(source))CopyFolder(d,Path.Combine(destination,Path.GetFileName(d)));}
 /// <summary>
 /// Text for startnet.cmd. After the launcher exits a command prompt opens, and leaving that prompt
 /// loops back to start the launcher again.
 /// </summary>
 internal static string Startup(){return "@echo off\r\nwpeinit\r\ncd /d %SystemDrive%\\MBDR\r\n:again\r\nZALDAVO.BootLauncher.exe\r\necho MB Rescue closed. Type exit to return to it, or wpeutil reboot to restart.\r\ncmd.exe\r\ngoto again\r\n";}

 /// <summary>
 /// The memory test is included by default.
 /// </summary>
 public static RescueBuild Build(string kitRoot,string parent,string app,bool boot2023,CancellationToken token,Action<string> progress)
 {
  return Build(kitRoot,parent,app,boot2023,true,token,progress);
 }
 /// <summary>
 /// Returns a finished build whose ISO and BUILD-READY.txt exist. On failure it throws an
 /// IOException naming the build folder, or rethrows cancellation.
 /// </summary>
 public static RescueBuild Build(string kitRoot,string parent,string app,bool boot2023,bool includeMemtest,CancellationToken token,Action<string> progress)
 {
  var kit=RescueKit.Find(kitRoot);parent=SafeShellPath(parent);app=SafeShellPath(app);
  if(!Safety.IsAdministrator)throw new IOException("Creating WinPE requires administrator access.");
  // The 100-character limit keeps the nested winpe\mount paths that DISM uses short.
  if(!Directory.Exists(parent)||parent.Length>100)throw new IOException("Choose an existing local build folder with a path shorter than 100 characters.");
  // 8L<<30 is 8 GiB free, required on an NTFS volume.
  var folderDrive=new DriveInfo(Safety.VolumeRoot(parent));if(folderDrive.DriveFormat!="NTFS"||folderDrive.AvailableFreeSpace<8L<<30)throw new IOException("The build folder needs an NTFS drive with at least 8 GiB free.");
  foreach(var item in new[]{Path.Combine(app,"ZALDAVO.Rescue.exe"),Path.Combine(app,"SelsaFen.dll"),Path.Combine(app,"ZALDAVO.BootLauncher.exe"),Path.Combine(app,@"PasswordRecovery\ZALDAVO.PasswordRecovery.exe"),Path.Combine(app,@"PasswordRecovery\offreg.dll"),Path.Combine(app,@"engine\photorec_win.exe"),Path.Combine(app,@"engine\MB.FileManager.exe")})
   if(!File.Exists(item))throw new IOException("Rescue components are missing. Extract the complete MELRORIA ZIP.");
  var drivers=StorageDrivers.Validate(app);
  if(includeMemtest){MemtestMedia.ValidateBundle(app);SignedBootMenu.ValidateBundle(app);SignedMemtest.Ensure(token,progress);}
  token.ThrowIfCancellationRequested();
  // When CleanWinPe.Preferred says so, the whole build is delegated before any folder is created
  // here.
  if(CleanWinPe.Preferred(kit))return CleanWinPe.Build(kit,parent,app,boot2023,includeMemtest,drivers,token,progress);
  // The folder name combines a timestamp with 8 hex characters from a new GUID, so two builds
  // started in the same second still get separate folders.
  var build=new RescueBuild{Folder=Path.Combine(parent,"MBDR-Rescue-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)),Kit=kit,Boot2023=boot2023};
  Directory.CreateDirectory(build.Folder);build.Work=Path.Combine(build.Folder,"winpe");build.Iso=Path.Combine(build.Folder,"MB-Rescue-x64.iso");build.IncludeMemtest=includeMemtest;
  string mount=Path.Combine(build.Work,"mount"),log=Path.Combine(build.Folder,"build.log");bool mounted=false;bool addingPackages=false;
  using(var w=new StreamWriter(log,false,Encoding.UTF8))
  {
   try
   {
    // The kit copy script creates build.Work containing media\sources\boot.wim; every later step
    // depends on that layout.
    token.ThrowIfCancellationRequested();Batch(kit,"call \""+kit.CopyScript+"\" amd64 \""+build.Work+"\"",build.Folder,w,progress);
    if(includeMemtest){token.ThrowIfCancellationRequested();MemtestMedia.Stage(app,Path.Combine(build.Work,"media"),build.Folder);progress("Legacy Memtest86+ files added; signed UEFI USB menu will be installed after ISO creation.");}
    // addingPackages is true only while the package loop below runs; it marks the window in which a
    // package failure may switch to the clean WinPE build.
    token.ThrowIfCancellationRequested();Run(kit.Dism,"/Mount-Image /ImageFile:"+Format.Quote(Path.Combine(build.Work,@"media\sources\boot.wim"))+" /Index:1 /MountDir:"+Format.Quote(mount),build.Folder,w,progress);mounted=true;addingPackages=true;
    // Each package adds two cabs in order: the neutral package, then its en-us language pack.
    foreach(var id in RescueKit.Packages)
    {
     foreach(var cab in new[]{Path.Combine(kit.OCs,id+".cab"),Path.Combine(kit.OCs,"en-us",id+"_en-us.cab")})
     {
      token.ThrowIfCancellationRequested();Run(kit.Dism,"/Image:"+Format.Quote(mount)+" /Add-Package /PackagePath:"+Format.Quote(cab),build.Folder,w,progress);
     }
    }
    addingPackages=false;
    progress("Adding "+drivers.Length+" verified storage driver packages for automatic matching at boot…");
    foreach(var driver in drivers){token.ThrowIfCancellationRequested();Run(kit.Dism,"/Image:"+Format.Quote(mount)+" /Add-Driver /Driver:"+Format.Quote(driver),build.Folder,w,progress);}
    token.ThrowIfCancellationRequested();
    // The app files go to \MBDR inside the image, the folder that startnet.cmd switches to on
    // boot.
    string imageApp=Path.Combine(mount,"MBDR");Directory.CreateDirectory(imageApp);
    File.Copy(Path.Combine(app,"ZALDAVO.Rescue.exe"),Path.Combine(imageApp,"ZALDAVO.Rescue.exe"));File.Copy(Path.Combine(app,"ZALDAVO.BootLauncher.exe"),Path.Combine(imageApp,"ZALDAVO.BootLauncher.exe"));File.Copy(Path.Combine(app,"SelsaFen.dll"),Path.Combine(imageApp,"SelsaFen.dll"));
    CopyFolder(Path.Combine(app,"PasswordRecovery"),Path.Combine(imageApp,"PasswordRecovery"));CopyFolder(Path.Combine(app,"engine"),Path.Combine(imageApp,"engine"));
    File.WriteAllText(Path.Combine(mount,@"Windows\System32\startnet.cmd"),Startup(),Encoding.ASCII);
    File.WriteAllText(Path.Combine(imageApp,"RESCUE-README.txt"),"MBDR Rescue uses the MBDR recovery engine. Scan to a separate NTFS/exFAT drive, then save selected files. X: is temporary RAM. BitLocker volumes need your recovery key and must be unlocked before access. Bundled storage drivers are selected automatically by Windows when hardware matches. Additional drivers can be loaded with drvload from the command prompt. No scan or repair starts automatically.\r\n",Encoding.UTF8);
    // Sets a 512 MB scratch space for the booted environment.
    Run(kit.Dism,"/Image:"+Format.Quote(mount)+" /Set-ScratchSpace:512",build.Folder,w,progress);
    // Committing writes all changes into boot.wim. From here on mounted is false, so the catch
    // block will not try to discard.
    token.ThrowIfCancellationRequested();Run(kit.Dism,"/Unmount-Image /MountDir:"+Format.Quote(mount)+" /Commit",build.Folder,w,progress);mounted=false;
    // 4294967295 bytes (2^32-1) is the maximum size of a single file on FAT32, and the USB path
    // writes FAT32.
    string wim=Path.Combine(build.Work,@"media\sources\boot.wim");if(new FileInfo(wim).Length>=4294967295L)throw new IOException("The boot image exceeds FAT32's file limit.");
    token.ThrowIfCancellationRequested();Batch(kit,"call \""+kit.MediaScript+"\" /ISO \""+build.Work+"\" \""+build.Iso+"\""+(boot2023?" /bootex":""),build.Folder,w,progress);
    // An ISO smaller than 16 MiB is treated as a failed build.
    if(!File.Exists(build.Iso)||new FileInfo(build.Iso).Length<16L<<20)throw new IOException("The ISO was not produced correctly.");
    if(includeMemtest)
    {
     // The signed menu is staged into media after the first ISO exists, and RebuildMenuIso then
     // replaces that ISO so it includes the menu.
     SignedBootMenu.Stage(app,SignedMemtest.Cache,Path.Combine(build.Work,"media"),true);build.SignedMenu=true;RebuildMenuIso(build,w,progress);
     progress("Signed UEFI USB menu ready: Data recovery / Password recovery / Memory test / MB File Manager. ISO includes this menu for Rufus USB creation; direct ISO boot shows a tool picker.");
    }
    // The hash is taken of the committed boot.wim. ValidateMedia compares against it before any
    // USB write.
    build.WimHash=Hash(wim);
    File.WriteAllText(Path.Combine(build.Folder,"LOCAL-BUILD.txt"),"MB Rescue created locally by MELRORIA 0.37.0\r\nMicrosoft tools: "+kit.Root+"\r\nOriginal WinPE SHA256: "+Hash(Path.Combine(kit.Root,@"Windows Preinstallation Environment\amd64\en-us\winpe.wim"))+"\r\nDriver manifest SHA256: 560cab87323ac994555042eb7af39858ba325b3af3889c925ff6d542b962d0e9\r\nWindows PE is supplied by your Microsoft installation and retains Microsoft’s terms. This generated image is not an MB Tools redistribution package.\r\n",Encoding.UTF8);
    // OpenBuild parses this file. It requires exactly one "Boot files:" line with one of these two
    // values and one 64-character hash line. The menu line comes from BootChoice.Record.
    File.WriteAllText(Path.Combine(build.Folder,"BUILD-READY.txt"),"ISO: "+build.Iso+"\r\nBoot files: "+(boot2023?"Windows UEFI CA 2023":"Kit default signing")+"\r\nBoot WIM SHA256: "+build.WimHash+"\r\n"+(build.SignedMenu?BootChoice.Record+"\r\n":"")+"Created; boot testing on the target PC is still required.\r\n");
    progress("ISO created: "+build.Iso);return build;
   }
   catch(Exception ex)
   {
    // The full exception is logged before cleanup, so the original failure survives even if the
    // discard step fails too.
    w.WriteLine(ex.ToString());w.Flush();
    if(mounted)
    {
     // Discarding drops all image changes. If the discard fails, a note file tells the user to
     // clean only this mount.
     try{Run(kit.Dism,"/Unmount-Image /MountDir:"+Format.Quote(mount)+" /Discard",build.Folder,w,progress);mounted=false;}
     catch(Exception cleanup){w.WriteLine(cleanup);File.WriteAllText(Path.Combine(build.Folder,"MOUNT-NEEDS-CLEANUP.txt"),"DISM mount could not be discarded: "+mount+"\r\nClose applications using it, then run DISM /Unmount-Image /MountDir:\""+mount+"\" /Discard as administrator. Only clean this mount, never all mounted images.");}
    }
    // Cancellation is honoured only after the mount has been released.
    token.ThrowIfCancellationRequested();
    // The fallback to a clean build applies only to failures during the package loop, and only
    // after the mount was discarded successfully. The failure must also be one that
    // CleanWinPe.CompatibleFailure accepts.
    if(addingPackages && !mounted && CleanWinPe.CompatibleFailure(ex))
    {
     progress("Clean build: Windows component setup returned error 87. Switching automatically to a fresh Windows PE environment. Original log: "+build.Folder);
     return CleanWinPe.Build(kit,parent,app,boot2023,includeMemtest,drivers,token,progress);
    }
    if(ex is OperationCanceledException)throw;
    throw new IOException(ex.Message+"\nBuild files and log: "+build.Folder,ex);
   }
  }
 }
 /// <summary>
 /// Rebuilds the ISO from media with oscdimg, using two boot entries: platform 0 with etfsboot.com
 /// and platform EF with the EFI boot image. The _EX image is used when Boot2023 is set.
 /// </summary>
 internal static void RebuildMenuIso(RescueBuild build,StreamWriter log,Action<string> progress)
 {
  string boot=Path.Combine(build.Work,"bootbins");string media=Path.Combine(build.Work,"media");string oscdimg=Path.Combine(build.Kit.Root,@"Deployment Tools\amd64\Oscdimg\oscdimg.exe");
  string bootData="-bootdata:2#p0,e,b"+Path.Combine(boot,"etfsboot.com")+"#pEF,e,b"+Path.Combine(boot,build.Boot2023?"efisys_EX.bin":"efisys.bin");
  // The new ISO is written to a separate file first, so build.Iso is untouched if oscdimg fails.
  string iso=Path.Combine(build.Folder,"MB-Rescue-menu.iso");Run(oscdimg,"-m -o -u2 -udfver102 -lMBRESCUE "+Format.Quote(bootData)+" "+Format.Quote(media)+" "+Format.Quote(iso),build.Folder,log,progress);
  if(!File.Exists(iso)||new FileInfo(iso).Length<16L<<20)throw new IOException("Menu ISO creation failed.");
  // The old ISO is swapped out only after the size check passes; no backup is kept.
  File.Replace(iso,build.Iso,null);
 }
 /// <summary>
 /// Rebuilds a RescueBuild from a finished folder by reading BUILD-READY.txt. It then calls
 /// ValidateMedia, so a changed boot.wim is rejected at open time.
 /// </summary>
 public static RescueBuild OpenBuild(string folder,string kitRoot)
 {
  folder=SafeShellPath(folder);var kit=RescueKit.Find(kitRoot);var ready=Path.Combine(folder,"BUILD-READY.txt");Safety.RejectReparsePoints(ready);
  if(!File.Exists(ready))throw new IOException("Choose a completed MBDR rescue build folder containing BUILD-READY.txt.");
  var lines=File.ReadAllLines(ready);var hashLines=lines.Where(x=>x.StartsWith("Boot WIM SHA256: ")).ToArray();var bootLines=lines.Where(x=>x.StartsWith("Boot files: ")).ToArray();
  if(hashLines.Length!=1||!Regex.IsMatch(hashLines[0],"^Boot WIM SHA256: [a-f0-9]{64}$")||bootLines.Length!=1||(bootLines[0]!="Boot files: Windows UEFI CA 2023"&&bootLines[0]!="Boot files: Kit default signing"))throw new IOException("This build record is incomplete. Prepare a new rescue image.");
  // "Boot WIM SHA256: " is 17 characters long, so Substring(17) leaves just the hash. If
  // MB-Rescue-x64.iso is absent, the other ISO name is assumed.
  var b=new RescueBuild{Folder=folder,Kit=kit,Work=Path.Combine(folder,"winpe"),Iso=Path.Combine(folder,File.Exists(Path.Combine(folder,"MB-Rescue-x64.iso"))?"MB-Rescue-x64.iso":"MBDR-Rescue-x64.iso"),WimHash=hashLines[0].Substring(17),Boot2023=bootLines[0].EndsWith("2023")};
  // Whether the memory test is included is inferred from files present in media rather than from
  // the record.
  b.IncludeMemtest=Directory.Exists(Path.Combine(b.Work,@"media\ZALDAVO-Tools"))||File.Exists(Path.Combine(b.Work,@"media\EFI\ZALDAVO\memtest64.efi"));
  // The "UEFI USB menu:" line is optional, but if present there must be exactly one, with one of
  // four accepted values.
  var menuLines=lines.Where(x=>x.StartsWith("UEFI USB menu:")).ToArray();if(menuLines.Length>1||(menuLines.Length==1&&menuLines[0]!="UEFI USB menu: signed-menu-v1"&&menuLines[0]!="UEFI USB menu: signed-menu-v3-file-manager"&&menuLines[0]!="UEFI USB menu: signed-menu-v2-password"&&menuLines[0]!="UEFI USB menu: signed-menu-v4-disk-tools"))throw new IOException("Unsupported startup-menu version. Update MELRORIA.");
  b.SignedMenu=menuLines.Length==1;bool legacyMarker=File.Exists(Path.Combine(b.Work,"media","ZALDAVO-UEFI-MENU.txt"))||File.Exists(Path.Combine(b.Work,"media","EFI\\ZALDAVO\\MemTest86\\BOOTX64.efi"));
  // The menu record must agree with the menu files on disk, and a signed menu is accepted only
  // together with the memory test files.
  if(legacyMarker!=b.SignedMenu||(b.SignedMenu&&!b.IncludeMemtest))throw new IOException("The saved image has an incomplete startup-menu record. Prepare it again.");
  ValidateMedia(b);return b;
 }
 /// <summary>
 /// Produces a new build folder containing a copy of the source media plus the signed menu. The
 /// source folder is only read.
 /// </summary>
 public static RescueBuild UpgradeMenu(RescueBuild source,string parent,string app,CancellationToken token,Action<string> progress)
 {
  if(source==null)throw new IOException("Open a completed rescue image first.");
  ValidateMedia(source);
  if(source.SignedMenu)throw new IOException("This image already has the signed startup menu.");
  parent=SafeShellPath(parent);app=SafeShellPath(app);
  SignedBootMenu.ValidateBundle(app);MemtestMedia.ValidateBundle(app);SignedMemtest.Ensure(token,progress);
  // A trailing backslash is added to both paths before comparing. For a source of C:\B1\, the
  // folder C:\B10 is allowed, but C:\B1\sub is rejected.
  string sourceRoot=Path.GetFullPath(source.Folder).TrimEnd('\\')+"\\";if((parent.TrimEnd('\\')+"\\").StartsWith(sourceRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("Choose an upgrade folder outside the original rescue build.");
  // 2L<<30 is 2 GiB of free space.
  if(!Directory.Exists(parent)||new DriveInfo(Safety.VolumeRoot(parent)).AvailableFreeSpace<2L<<30)throw new IOException("Choose a build folder with at least 2 GiB free.");
  string build=Path.Combine(parent,"MBDR-Menu-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(build);
  // WimHash is carried over unchanged, so the ValidateMedia call below only passes if the copied
  // boot.wim hashes the same as the original.
  var upgraded=new RescueBuild{Folder=build,Work=Path.Combine(build,"winpe"),Iso=Path.Combine(build,"MB-Rescue-x64.iso"),Kit=source.Kit,WimHash=source.WimHash,Boot2023=source.Boot2023,IncludeMemtest=true,SignedMenu=true};
  progress("Copying the saved rescue image; the original stays unchanged…");token.ThrowIfCancellationRequested();
  CopyFolder(Path.Combine(source.Work,"media"),Path.Combine(upgraded.Work,"media"));CopyFolder(Path.Combine(source.Work,"bootbins"),Path.Combine(upgraded.Work,"bootbins"));
  // The ISO is copied as is and not rebuilt, so only the USB media gains the menu.
  if(File.Exists(source.Iso)){Safety.RejectReparsePoints(source.Iso);File.Copy(source.Iso,upgraded.Iso);}
  // If the source has no memory test files they are staged now; otherwise any downloaded ISO with
  // this file name in the source folder is copied alongside.
  if(!source.IncludeMemtest)MemtestMedia.Stage(app,Path.Combine(upgraded.Work,"media"),build);
  else{string download=Path.Combine(source.Folder,"Memtest86plus-8.10-x64.iso");if(File.Exists(download)){Safety.RejectReparsePoints(download);File.Copy(download,Path.Combine(build,"Memtest86plus-8.10-x64.iso"));}}
  token.ThrowIfCancellationRequested();SignedBootMenu.Stage(app,SignedMemtest.Cache,Path.Combine(upgraded.Work,"media"),false);
  ValidateMedia(upgraded);
  // Writes the "signed-menu-v1" line, one of the values OpenBuild accepts.
  File.WriteAllText(Path.Combine(build,"BUILD-READY.txt"),"ISO: "+upgraded.Iso+"\r\nBoot files: "+(upgraded.Boot2023?"Windows UEFI CA 2023":"Kit default signing")+"\r\nBoot WIM SHA256: "+upgraded.WimHash+"\r\nUEFI USB menu: signed-menu-v1\r\nUSB menu added. Existing Rescue app and ISO retained; ISO boots recovery directly.\r\n");
  progress("Signed USB menu added to a new copy: "+build);return upgraded;
 }
 /// <summary>
 /// Checks that the media folder still matches the recorded build and returns its total size in
 /// bytes, which WriteUsb compares with the USB capacity.
 /// </summary>
 internal static long ValidateMedia(RescueBuild b)
 {
  string media=Path.Combine(b.Work,"media");Safety.RejectReparsePoints(media);
  foreach(var relative in new[]{@"sources\boot.wim",@"EFI\BOOT\BOOTX64.EFI",@"EFI\Microsoft\Boot\BCD",@"boot\BCD","bootmgr"})
  {
   string path=Path.Combine(media,relative);Safety.RejectReparsePoints(path);
   // Each core boot file must exist and be non-empty.
   if(!File.Exists(path)||new FileInfo(path).Length==0)throw new IOException("The prepared image is missing "+relative+". Prepare it again.");
  }
  if(String.IsNullOrEmpty(b.WimHash)||Hash(Path.Combine(media,@"sources\boot.wim"))!=b.WimHash)throw new IOException("The prepared boot image changed. Rebuild it before writing.");
  if(b.IncludeMemtest)MemtestMedia.ValidateMedia(media);
  if(b.SignedMenu)SignedBootMenu.ValidateMedia(media);
  // Every file must stay under the FAT32 size limit; the checked addition throws on overflow
  // instead of wrapping.
  long total=0;foreach(var file in Directory.GetFiles(media,"*",SearchOption.AllDirectories)){Safety.RejectReparsePoints(file);long length=new FileInfo(file).Length;if(length>=4294967295L)throw new IOException("A boot file exceeds FAT32's file limit: "+file);total=checked(total+length);}
  return total;
 }
 /// <summary>
 /// GPT sticks (style 2) and volumes that were not ready when listed get a FAT32 format before
 /// copying.
 /// </summary>
 internal static bool NeedsVolumeFormat(RescueUsb d){return d.PartitionStyle==2 || !d.Ready;}
 /// <summary>
 /// A non-zero ReturnValue from the storage Format method is reported with its extended status
 /// text.
 /// </summary>
 internal static void CheckFormatResult(uint code,string details)
 {
  if(code!=0)throw new IOException("Windows could not format the confirmed USB (storage error "+code+"). No boot files were copied. Check that it is writable and connected, then refresh the USB list. "+details);
 }
 /// <summary>
 /// Formats exactly one volume, the one whose MSFT_Volume Path equals the target's volume GUID
 /// path, and only while it still has the selected letter.
 /// </summary>
 static void FormatVolume(RescueUsb target,Action recheck,Action<string> progress,string fileSystem="FAT32",string label="MBDR")
 {
  using(var finder=new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Volume"))
  using(var volumes=finder.Get())
  {
   var matches=new List<ManagementObject>();
   try
   {
    foreach(ManagementObject v in volumes)
     if(String.Equals(Convert.ToString(v["Path"]),target.VolumeId,StringComparison.OrdinalIgnoreCase))matches.Add(v);else v.Dispose();
    if(matches.Count!=1||Convert.ToString(matches[0]["DriveLetter"])+":"!=target.Letter)throw new IOException("The confirmed USB volume is no longer available. Refresh and select it again.");
    var volume=matches[0];using(var p=volume.GetMethodParameters("Format"))
    {
     // Full=false requests a quick format, and Force=true requests formatting even if the volume
     // is in use.
     p["FileSystem"]=fileSystem;p["FileSystemLabel"]=label;p["Full"]=false;p["Force"]=true;
     // recheck runs immediately before the Format call, so the device identity is checked as close
     // to the erase as possible.
     recheck();progress("Formatting the confirmed USB volume "+target.Letter+" as "+fileSystem+"…");
     using(var result=volume.InvokeMethod("Format",p,null))CheckFormatResult(Convert.ToUInt32(result["ReturnValue"]),Convert.ToString(result["ExtendedStatus"]));
    }
   }
   finally{foreach(var v in matches)v.Dispose();}
  }
 }
 /// <summary>
 /// Mirrors the media tree onto the target by relative path. recheck runs before each file, and
 /// File.Copy refuses to overwrite existing files.
 /// </summary>
 internal static void CopyMedia(string source,string target,Action recheck,Action<string> progress)
 {Safety.RejectReparsePoints(source);Safety.RejectReparsePoints(target);string root=source.TrimEnd('\\')+"\\";foreach(var file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){recheck();Safety.RejectReparsePoints(file);string dest=Path.Combine(target,file.Substring(root.Length));Safety.RejectReparsePoints(dest);Directory.CreateDirectory(Path.GetDirectoryName(dest));File.Copy(file,dest,false);progress("Copied "+file.Substring(root.Length));}}
 /// <summary>
 /// Compares every source file with its copy on the USB by SHA-256, running recheck before each
 /// file.
 /// </summary>
 internal static void VerifyMedia(string source,string target,Action recheck)
 {string root=source.TrimEnd('\\')+"\\";foreach(var file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){recheck();Safety.RejectReparsePoints(file);string destination=Path.Combine(target,file.Substring(root.Length));Safety.RejectReparsePoints(destination);if(!File.Exists(destination)||Hash(file)!=Hash(destination))throw new IOException("USB verification failed: "+destination);}}
 /// <summary>
 /// The confirmation must read "ERASE " plus the letter, for example "ERASE E:" for drive E:.
 /// </summary>
 public static void WriteUsb(RescueBuild b,RescueUsb selected,string app,string confirmation,Action<string> progress)
 {
  if(b==null||selected==null||confirmation!="ERASE "+selected.Letter)throw new IOException("Confirm erasing the selected USB before creating rescue media.");
  if(!Safety.IsAdministrator)throw new IOException("USB creation requires administrator access.");
  // Media size must fit the boot area minus 64 MiB. For example, 900 MiB of media needs at least
  // 964 MiB of boot partition. A disk needing a split uses LargeUsb.BootSize as the boot area.
  long required=ValidateMedia(b);var target=Recheck(selected,b,app);if(required>(LargeUsb.NeedsSplit(target)?LargeUsb.BootSize:target.PartitionSize)-(64L<<20))throw new IOException("The USB partition is too small for this rescue image. Choose a larger USB.");
  using(var log=new StreamWriter(Path.Combine(b.Folder,"usb-write.log"),true,Encoding.UTF8)){
  log.WriteLine("Confirmed destination: "+target.Label+" | "+target.Identity+" | "+target.VolumeId);log.Flush();
  Action<string> wroteProgress=line=>{log.WriteLine(line);log.Flush();progress(line);};
  // The lambda captures the variable confirmed, not its value, so once it is reassigned after
  // LargeUsb.Prepare, later rechecks compare against the prepared layout.
  var confirmed=selected;Action recheck=()=>Recheck(confirmed,b,app);
  string media=Path.Combine(b.Work,"media");
  try
  {
   if(LargeUsb.NeedsSplit(target)){target=LargeUsb.Prepare(target,b,app,recheck,wroteProgress);confirmed=target;}
   // The data partition is formatted NTFS first. A fresh Recheck then confirms that it is ready
   // and reports NTFS.
   if(target.DataPartition!=null){FormatVolume(target.DataPartition,recheck,wroteProgress,"NTFS","MBDRData");var data=Recheck(confirmed,b,app).DataPartition;if(data==null||!data.Ready||data.FileSystem!="NTFS")throw new IOException("The USB data partition is not ready.");}
   // After a format, the refreshed boot volume must report FAT32 before any files are written.
   if(NeedsVolumeFormat(target)){FormatVolume(target,recheck,wroteProgress);var refreshed=Recheck(confirmed,b,app);if(!refreshed.Ready||refreshed.FileSystem!="FAT32")throw new IOException("Windows formatted the USB but its FAT32 volume is not ready. Refresh and retry. See usb-write.log.");}
   if(target.PartitionStyle==2)
   {
    wroteProgress("Preparing GPT USB for UEFI boot. The existing partition layout is retained.");
    // On GPT only files are copied; the partitions are neither repartitioned nor made active.
    CopyMedia(media,target.Letter+"\\",recheck,wroteProgress);
   }
   else
   {
    // With a signed menu, the loader bytes are read from media before the kit script runs.
    byte[] rescueLoader=b.SignedMenu?SignedBootMenu.CaptureLoader(media):null;
    try
    {
     recheck();
     // The kit media script writes the working folder to the stick, with /bootex when Boot2023 is
     // set.
     Batch(b.Kit,"call \""+b.Kit.MediaScript+"\" /UFD /F \""+b.Work+"\" "+target.Letter+(b.Boot2023?" /bootex":""),b.Folder,log,progress);
    }
    finally{if(rescueLoader!=null)SignedBootMenu.RestoreLoader(media,rescueLoader);}
    // The loader is written back into media in the finally block even if the script fails, and is
    // then copied to the USB.
    if(rescueLoader!=null)SignedBootMenu.CopyLoaderToUsb(media,target.Letter+"\\",recheck);
   }
   // Verification runs on both layouts and is the last step before success is logged.
   VerifyMedia(media,target.Letter+"\\",recheck);
  }
  catch(Exception ex){log.WriteLine(ex);log.Flush();throw new IOException(ex.Message+"\nUSB log: "+Path.Combine(b.Folder,"usb-write.log"),ex);}
  log.WriteLine("All media files verified. Boot on the target PC to test firmware and driver compatibility.");
  progress("USB created and file hashes verified. Test boot it using the PC's boot menu.");}
 }
}
}
