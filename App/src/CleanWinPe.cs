/*
 * Builds a bootable rescue ISO by servicing a Windows PE image inside a temporary QEMU virtual
 * machine instead of on the host. Build stages the kit media, injects a generated guest script
 * into a bootstrap boot.wim, packs that into an ISO, and creates workspace and return disk images
 * tagged with a random nonce. RunVm boots the machine and polls it over QMP until the guest powers
 * off. The return disk is then extracted, and ValidateResult checks the nonce, status, per-step
 * exit codes (named in the order Guest produced) and driver INF hashes before the serviced
 * boot.wim goes into the final ISO. A named mutex allows only one build at a time, and a
 * fingerprint saved after success lets Preferred report whether this path has already worked with
 * the same kit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace AlleZa{
/// <summary>
/// Keeps the executable, arguments and exit code so callers such as CompatibleFailure can inspect
/// which command failed; the message shows only the file name and the log path.
/// </summary>
sealed class RescueCommandException:IOException{internal readonly string Executable,Arguments;internal readonly int Code;internal RescueCommandException(string exe,string args,int code,string log):base(Path.GetFileName(exe)+" failed (exit "+code+"). See "+log+"."){Executable=exe;Arguments=args;Code=code;}}
static class CleanWinPe{
 /// <summary>
 /// True only for a RescueCommandException whose executable file name is dism.exe
 /// (case-insensitive), whose exit code is 87 and whose arguments contain /Add-Package; any other
 /// exception type, tool or code gives false.
 /// </summary>
 internal static bool CompatibleFailure(Exception ex){var d=ex as RescueCommandException;return d!=null&&d.Code==87&&Path.GetFileName(d.Executable).Equals("dism.exe",StringComparison.OrdinalIgnoreCase)&&d.Arguments.IndexOf("/Add-Package",StringComparison.OrdinalIgnoreCase)>=0;}
 /// <summary>
 /// Joins the OS version string and the BootMedia.Hash values of the kit's DISM and source WIM with
 /// newlines, then returns SHA-256 as 64 lowercase hex characters; changing any of the three gives
 /// a different fingerprint, so an older preferred.txt stops matching.
 /// </summary>
 static string Fingerprint(RescueKit k){var raw=Environment.OSVersion.VersionString+"\n"+BootMedia.Hash(k.Dism)+"\n"+BootMedia.Hash(Original(k));var h=System.Security.Cryptography.SHA256.Create();try{return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-","").ToLowerInvariant();}finally{if(h!=null)h.Dispose();}}
 /// <summary>
 /// Both the fingerprint and Build read the source image from this fixed amd64 en-us path under the
 /// kit root.
 /// </summary>
 static string Original(RescueKit k){return Path.Combine(k.Root,@"Windows Preinstallation Environment\amd64\en-us\winpe.wim");}
 /// <summary>
 /// preferred.txt is written only at the very end of a successful Build, so this is true only when
 /// that file exists and its trimmed text equals the current fingerprint.
 /// </summary>
 internal static bool Preferred(RescueKit k){var p=Path.Combine(CleanVmTools.Root,"preferred.txt");BootMedia.SafeShellPath(p);return File.Exists(p)&&File.ReadAllText(p).Trim()==Fingerprint(k);}
 /// <summary>
 /// Each relative path is pasted into a batch command line, so it is rejected when empty, rooted,
 /// containing an empty, "." or ".." segment, or any cmd metacharacter or colon. Arguments are
 /// packed greedily: the prefix is 27 characters, so three 2500-character arguments give 2527, then
 /// 5027, and the third would reach 7527, which exceeds 6000 and starts a second batch. Empty input
 /// throws.
 /// </summary>
 internal static List<string> DriverBatches(IEnumerable<string> relative){var r=new List<string>();var current="/Image:V:\\mount /Add-Driver";foreach(string d in relative){if(string.IsNullOrEmpty(d)||Path.IsPathRooted(d)||d.Split('\\','/').Any(p=>p==".."||p=="."||p.Length==0)||d.IndexOfAny(new[]{'%','!','"','\r','\n','&','|','<','>','^',':'})>=0)throw new IOException("Unsafe driver path.");var one=" /Driver:\"%SRC%\\StorageDrivers\\"+d+"\"";if(one.Length>5000)throw new IOException("Driver path is too long.");if(current.Length+one.Length>6000){r.Add(current);current="/Image:V:\\mount /Add-Driver";}current+=one;}if(current!="/Image:V:\\mount /Add-Driver")r.Add(current);if(r.Count==0)throw new IOException("No drivers selected.");return r;}
 /// <summary>
 /// The nonce must be exactly 32 lowercase hex characters, which is what Guid "N" formatting
 /// produces. Each package contributes a base and an en-us cab with codes P001, P002, and so on.
 /// Each cab emits a progress line, a run tagged with its code, and a jump to fail on a nonzero
 /// errorlevel.
 /// </summary>
 internal static string Guest(string nonce,string[] relative,out string[] steps){if(!System.Text.RegularExpressions.Regex.IsMatch(nonce,"^[a-f0-9]{32}$"))throw new IOException("Invalid clean-build identity.");var order=new List<string>(){"MOUNT","CHECK"};var cmd=new StringBuilder();int n=0;foreach(string package in RescueKit.Packages){foreach(string cab in new[]{package+".cab",package+"_en-us.cab"}){string code="P"+(++n).ToString("000");order.Add(code);cmd.AppendLine("call :say \"Installing Windows component "+n+"/12: "+package+"\"");cmd.AppendLine("call :run "+code+" /Image:V:\\mount /Add-Package /PackagePath:\"%SRC%\\OC\\"+cab+"\"");cmd.AppendLine("if errorlevel 1 goto fail");}}
 // Driver batches get D001 onward, followed by four fixed step names. ValidateResult later demands
 // exactly this set of names, each with exit code 0.
 var batches=DriverBatches(relative);n=0;foreach(string args in batches){string code="D"+(++n).ToString("000");order.Add(code);cmd.AppendLine("call :say \"Installing storage drivers: batch "+n+"/"+batches.Count+"\"");cmd.AppendLine("call :run "+code+" "+args);cmd.AppendLine("if errorlevel 1 goto fail");}order.AddRange(new[]{"DRIVERS","PACKAGES","SCRATCH","COMMIT"});steps=order.ToArray();
 // Line endings are first collapsed to LF and then expanded to CRLF, so a template with mixed
 // endings never ends up with doubled carriage returns.
 return CleanVmTools.Resource("CleanVmGuest.cmd").Replace("%%NONCE%%",nonce).Replace("%%STEPS%%",cmd.ToString()).Replace("\r\n","\n").Replace("\n","\r\n");}
 /// <summary>
 /// STEPS.TXT lines must be name=integer with no repeated name. For example, expected steps MOUNT,
 /// CHECK and P001 pass with all three at 0. They fail if P001=5, or if an extra X=0 makes the
 /// count 4 instead of 3.
 /// </summary>
 internal static void ValidateResult(string result,string nonce,string[] steps,string[] drivers){if(File.ReadAllText(Path.Combine(result,"RETURN.TAG")).Trim()!=nonce||File.ReadAllText(Path.Combine(result,"STATUS.TXT")).Trim()!="COMPLETED")throw new IOException("The temporary Windows build did not complete. See "+result);var codes=new Dictionary<string,int>(StringComparer.Ordinal);foreach(string line in File.ReadAllLines(Path.Combine(result,"STEPS.TXT"))){var a=line.Split('=');int code;if(a.Length!=2||!int.TryParse(a[1],out code)||codes.ContainsKey(a[0]))throw new IOException("Invalid servicing completion record.");codes.Add(a[0],code);}if(codes.Count!=steps.Length||steps.Any(s=>!codes.ContainsKey(s)||codes[s]!=0))throw new IOException("A Windows component or driver failed to install.");
 // Both sides are sorted hash lists, so file names and order are ignored and only the multiset of
 // BootMedia.Hash values must match. The returned BOOT.WIM must be at least 128 MiB and below
 // 0xFFFFFFFF bytes.
 var installed=Directory.GetFiles(Path.Combine(result,"INF"),"*.inf").Select(BootMedia.Hash).OrderBy(s=>s,StringComparer.Ordinal).ToArray();var expected=drivers.Select(BootMedia.Hash).OrderBy(s=>s,StringComparer.Ordinal).ToArray();if(!installed.SequenceEqual(expected))throw new IOException("Installed driver files do not match the selected collection.");var boot=Path.Combine(result,"BOOT.WIM");if(!File.Exists(boot)||new FileInfo(boot).Length<128L*1024*1024||new FileInfo(boot).Length>=0xFFFFFFFFL)throw new IOException("The returned Windows image is missing or invalid.");}
 /// <summary>
 /// Quotes every argument with Format.Quote and joins the results with single spaces.
 /// </summary>
 static string Arg(params string[] a){return string.Join(" ",a.Select(Format.Quote));}
 /// <summary>
 /// QEMU -drive options use commas as separators, and ",," stands for a literal comma, so paths
 /// containing commas stay intact.
 /// </summary>
 static string Drive(string value){return value.Replace(",",",,");}
 /// <summary>
 /// The machine uses software emulation, 4 GiB of RAM, 4 CPUs, no display and no network, with QMP
 /// on stdio. Because of -no-shutdown, a guest power-off leaves QEMU running in a shutdown state
 /// that the poll loop can detect. UEFI code is mounted read-only, while the variable store is the
 /// writable per-build copy.
 /// </summary>
 internal static string VmArguments(string runtime,string folder){runtime=BootMedia.SafeShellPath(runtime);folder=BootMedia.SafeShellPath(folder);return Arg("-L",Path.Combine(runtime,"share"),"-machine","q35","-accel","tcg","-cpu","max","-m","4096","-smp","4","-display","none","-nic","none","-qmp","stdio","-no-reboot","-no-shutdown","-drive","if=pflash,format=raw,readonly=on,file="+Drive(Path.Combine(runtime,@"share\edk2-x86_64-code.fd")),"-drive","if=pflash,format=raw,file="+Drive(Path.Combine(folder,"vars.fd")),"-device","qemu-xhci","-drive","if=none,id=work,format=raw,file="+Drive(Path.Combine(folder,"workspace.img")),"-device","usb-storage,drive=work,serial=MBUTWORK","-drive","if=none,id=result,format=raw,file="+Drive(Path.Combine(folder,"return.img")),"-device","usb-storage,drive=result,serial=MBUTRETURN","-cdrom",Path.Combine(folder,"bootstrap.iso"),"-boot","d");}
 static void RunVm(string runtime,string folder,string nonce,CancellationToken token,Action<string> progress){
  // The exact command line is saved beside the disks for diagnosis, and the streams returned by
  // LockRuntime are held until the outer finally.
  string args=VmArguments(runtime,folder);File.WriteAllText(Path.Combine(folder,"vm-command.txt"),args);var locks=CleanVmTools.LockRuntime(runtime);
  try{using(var diagnosticLog=new StreamWriter(Path.Combine(folder,"vm-errors.txt"))){using(var p=new Process{StartInfo=new ProcessStartInfo(Path.Combine(runtime,"qemu-system-x86_64.exe"),args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}}){p.Start();
   // Stderr is drained on a separate task and flushed line by line into vm-errors.txt, so QEMU
   // cannot block on a full pipe. The inner finally waits for this task before the writer is
   // disposed.
   Action drain=delegate(){string line;while((line=p.StandardError.ReadLine())!=null){diagnosticLog.WriteLine(line);diagnosticLog.Flush();}};var err=Task.Run(drain);bool stopped=false;
    // Each pass checks for cancellation, enforces a two-hour limit and asks QEMU for its status. A
    // "shutdown" status means the guest powered off, so the loop sends quit and records a clean
    // stop. On any throw, the finally kills QEMU if it is still running.
    try{var qmp=new Qmp(p,token);var watch=Stopwatch.StartNew();string shown="";long nextRefresh=0;while(!p.HasExited){token.ThrowIfCancellationRequested();if(watch.Elapsed.TotalHours>2)throw new IOException("Clean Windows build exceeded two hours. Logs: "+folder);var status=qmp.Call("query-status",null);if(Convert.ToString(status["status"])=="shutdown"){qmp.Call("quit",null);stopped=true;break;}string phase="Starting the temporary Windows environment",detail="";
        // The return disk image is read while the guest is running. Its tag must still equal the
        // nonce, the phase comes from PROGRESS.TXT, and the last percentage in ACTIVE.TXT (such as
        // "42.5%") becomes the detail. Any IOException is ignored, so the default phase is shown
        // for that pass.
        try{using(var returned=new CleanVmDisk(Path.Combine(folder,"return.img"))){if(returned.Text("RETURN.TAG")!=nonce)throw new IOException("Result-disk identity changed.");phase=returned.Text("PROGRESS.TXT")??phase;string active=returned.Text("ACTIVE.TXT")??"";var m=System.Text.RegularExpressions.Regex.Matches(active,@"(\d{1,3}\.\d)%");if(m.Count>0)detail=" · "+m[m.Count-1].Value;}}
        catch(IOException){}
        string current=phase+detail;
        // Progress is reported whenever the text changes, and otherwise at least every 15 seconds,
        // together with the elapsed hh:mm:ss.
        if(current!=shown||watch.ElapsedMilliseconds>=nextRefresh){progress("Clean build: "+current+" · "+watch.Elapsed.ToString(@"hh\:mm\:ss"));shown=current;nextRefresh=watch.ElapsedMilliseconds+15000;}
        // Sleeps two seconds between polls but wakes early and throws when cancellation is
        // requested.
        if(token.WaitHandle.WaitOne(2000))token.ThrowIfCancellationRequested();
       }
       // Leaving the loop without a recorded stop means QEMU exited on its own, which is treated
       // as failure. After quit, the process must close within 10 seconds and exit with code 0.
       if(!stopped)throw new IOException("The temporary Windows build exited unexpectedly. Logs: "+folder);if(!p.WaitForExit(10000))throw new IOException("Temporary machine did not close.");if(p.ExitCode!=0)throw new IOException("Temporary-machine error: "+p.ExitCode);
      }finally{if(!p.HasExited){p.Kill();p.WaitForExit();}err.Wait();}}}
  }finally{foreach(var stream in locks)stream.Dispose();}
 }
 /// <summary>
 /// Requires 16 GiB free on the volume that holds the parent folder before anything is created.
 /// </summary>
 internal static RescueBuild Build(RescueKit kit,string parent,string app,bool modern,bool memory,string[] drivers,CancellationToken token,Action<string> progress){token.ThrowIfCancellationRequested();if(new DriveInfo(Safety.VolumeRoot(parent)).AvailableFreeSpace<17179869184L)throw new IOException("The automatic clean build needs at least 16 GiB free in the build folder.");
  // WaitOne(0) does not wait, so a second concurrent build in the same session fails at once. An
  // abandoned mutex counts as acquired, and it is released only when owned.
  using(var mutex=new System.Threading.Mutex(false,"Local\\MBDR-CleanBuild")){bool owns=false;try{try{owns=mutex.WaitOne(0);}catch(AbandonedMutexException){owns=true;}if(!owns)throw new IOException("Another clean rescue build is already running.");
   // The folder name combines a timestamp with 8 hex characters of a GUID to keep it unique, and
   // the nonce is a fresh GUID in "N" format so it satisfies Guest's pattern.
   progress("Clean build: using a fresh Windows PE environment automatically. This can take 30–60 minutes.");string runtime=CleanVmTools.Ensure(token,progress);var build=new RescueBuild{Kit=kit,Folder=Path.Combine(parent,"MBDR-Rescue-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)),Boot2023=modern,IncludeMemtest=memory};Directory.CreateDirectory(build.Folder);build.Work=Path.Combine(build.Folder,"winpe");build.Iso=Path.Combine(build.Folder,"MB-Rescue-x64.iso");string vm=Path.Combine(build.Folder,"clean-vm"),media=Path.Combine(vm,"media"),mount=Path.Combine(vm,"mount"),nonce=Guid.NewGuid().ToString("N");Directory.CreateDirectory(vm);Directory.CreateDirectory(mount);
   // say writes each message to build.log and to progress; it is also passed to RunVm, so VM
   // progress ends up in the log.
   bool mounted=false;using(var log=new StreamWriter(Path.Combine(build.Folder,"build.log"),false,Encoding.UTF8)){Action<string> say=delegate(string s){log.WriteLine(s);log.Flush();progress(s);};
    try{
     // The kit's copy script creates the working WinPE tree in build.Work, and its media is copied
     // into the VM's bootstrap media.
     BootMedia.Batch(kit,"call \""+kit.CopyScript+"\" amd64 \""+build.Work+"\"",build.Folder,log,progress);token.ThrowIfCancellationRequested();BootMedia.CopyFolder(Path.Combine(build.Work,"media"),media);
     string original=Original(kit);File.Copy(original,Path.Combine(media,"source.wim"));File.WriteAllText(Path.Combine(media,"SOURCE.TAG"),nonce+"\r\n",Encoding.ASCII);
     // Base cabs come from the OCs folder and language cabs from its en-us subfolder, flattened
     // into one OC folder to match the %SRC%\OC paths that Guest writes.
     string oc=Path.Combine(media,"OC");Directory.CreateDirectory(oc);foreach(string package in RescueKit.Packages)foreach(string source in new[]{Path.Combine(kit.OCs,package+".cab"),Path.Combine(kit.OCs,"en-us",package+"_en-us.cab")})File.Copy(source,Path.Combine(oc,Path.GetFileName(source)));
     BootMedia.CopyFolder(Path.Combine(app,"StorageDrivers"),Path.Combine(media,"StorageDrivers"));string payload=Path.Combine(media,"payload");Directory.CreateDirectory(payload);
     File.Copy(Path.Combine(app,"ZALDAVO.Rescue.exe"),Path.Combine(payload,"ZALDAVO.Rescue.exe"));File.Copy(Path.Combine(app,"ZALDAVO.BootLauncher.exe"),Path.Combine(payload,"ZALDAVO.BootLauncher.exe"));File.Copy(Path.Combine(app,"SelsaFen.dll"),Path.Combine(payload,"SelsaFen.dll"));BootMedia.CopyFolder(Path.Combine(app,"PasswordRecovery"),Path.Combine(payload,"PasswordRecovery"));BootMedia.CopyFolder(Path.Combine(app,"engine"),Path.Combine(payload,"engine"));File.WriteAllText(Path.Combine(media,"rescue-startnet.cmd"),BootMedia.Startup(),Encoding.ASCII);
     // Strips the StorageDrivers prefix plus one separator. With app "C:\A", the prefix
     // "C:\A\StorageDrivers" has 19 characters, so Substring(20) turns
     // "C:\A\StorageDrivers\x\y.inf" into "x\y.inf".
     string[] relative=drivers.Select(p=>p.Substring(Path.Combine(app,"StorageDrivers").Length+1)).ToArray();string[] steps;string guest=Guest(nonce,relative,out steps);File.WriteAllText(Path.Combine(vm,"guest.cmd"),guest,Encoding.ASCII);
     // The bootstrap media's own boot.wim is mounted, not source.wim. The mounted flag tells the
     // catch block to discard this mount on failure.
     say("Clean build: preparing a fresh startup image");string wim=Path.Combine(media,@"sources\boot.wim");BootMedia.Run(kit.Dism,"/Mount-Image /ImageFile:"+Format.Quote(wim)+" /Index:1 /MountDir:"+Format.Quote(mount),build.Folder,log,progress);mounted=true;token.ThrowIfCancellationRequested();
     // The replaced startnet.cmd runs wpeinit, then the guest script, then a shutdown; that
     // shutdown is what RunVm's poll loop waits for.
     Directory.CreateDirectory(Path.Combine(mount,"MBVM"));File.WriteAllText(Path.Combine(mount,"MBVM",nonce+".tag"),nonce,Encoding.ASCII);File.WriteAllText(Path.Combine(mount,@"MBVM\guest.cmd"),guest,Encoding.ASCII);File.WriteAllText(Path.Combine(mount,@"Windows\System32\startnet.cmd"),"@echo off\r\nwpeinit\r\ncall X:\\MBVM\\guest.cmd\r\nwpeutil shutdown\r\n",Encoding.ASCII);
     // mounted is cleared only after the commit succeeds, so a later failure does not try to
     // discard an image that is already unmounted.
     BootMedia.Run(kit.Dism,"/Unmount-Image /MountDir:"+Format.Quote(mount)+" /Commit",build.Folder,log,progress);mounted=false;token.ThrowIfCancellationRequested();
     // The boot data defines a BIOS entry from the working tree's etfsboot.com and a UEFI entry
     // from the kit's efisys_noprompt.bin.
     string ocd=Path.Combine(kit.Root,@"Deployment Tools\amd64\Oscdimg"),bootbins=Path.Combine(build.Work,"bootbins"),boot="-bootdata:2#p0,e,b"+Path.Combine(bootbins,"etfsboot.com")+"#pEF,e,b"+Path.Combine(ocd,"efisys_noprompt.bin");
     BootMedia.Run(Path.Combine(ocd,"oscdimg.exe"),"-m -o -u2 -udfver102 -lMBUTBUILD "+Format.Quote(boot)+" "+Format.Quote(media)+" "+Format.Quote(Path.Combine(vm,"bootstrap.iso")),build.Folder,log,progress);
     // Workspace and return disks are 8 GiB and 2 GiB, and each is tagged with the nonce before
     // boot.
     CleanVmDisk.Create(Path.Combine(vm,"workspace.img"),8L*1024*1024*1024,"WORK.TAG",nonce);CleanVmDisk.Create(Path.Combine(vm,"return.img"),2L*1024*1024*1024,"RETURN.TAG",nonce);
     // Each build gets a fresh writable UEFI variable store. The return disk is extracted and
     // validated before any of its files are used.
     File.Copy(Path.Combine(runtime,@"share\edk2-i386-vars.fd"),Path.Combine(vm,"vars.fd"));RunVm(runtime,vm,nonce,token,say);token.ThrowIfCancellationRequested();string result=Path.Combine(vm,"results");using(var returned=new CleanVmDisk(Path.Combine(vm,"return.img")))returned.Extract(result);ValidateResult(result,nonce,steps,drivers);
     // The serviced image replaces the working tree's boot.wim, overwriting the kit's copy.
     string servicedWim=Path.Combine(build.Work,"media",@"sources\boot.wim");File.Copy(Path.Combine(result,"BOOT.WIM"),servicedWim,true);
     BootMedia.Run(kit.Dism,"/Get-WimInfo /WimFile:"+Format.Quote(servicedWim)+" /Index:1",build.Folder,log,progress);token.ThrowIfCancellationRequested();
     if(memory)MemtestMedia.Stage(app,Path.Combine(build.Work,"media"),build.Folder);
     // /bootex is passed only for modern boot files, and the resulting ISO must exist and be at
     // least 16 MiB.
     BootMedia.Batch(kit,"call \""+kit.MediaScript+"\" /ISO \""+build.Work+"\" \""+build.Iso+"\""+(modern?" /bootex":""),build.Folder,log,progress);if(!File.Exists(build.Iso)||new FileInfo(build.Iso).Length<16L*1024*1024)throw new IOException("ISO creation did not produce a valid output.");
     // With memtest included, the signed boot menu is staged and the ISO is rebuilt; the WIM hash
     // is recorded before ValidateMedia runs.
     if(memory){SignedBootMenu.Stage(app,SignedMemtest.Cache,Path.Combine(build.Work,"media"),true);build.SignedMenu=true;BootMedia.RebuildMenuIso(build,log,progress);}build.WimHash=BootMedia.Hash(servicedWim);BootMedia.ValidateMedia(build);
     // preferred.txt is written last, after every check and report has succeeded, so Preferred
     // becomes true only after a complete build.
     File.WriteAllText(Path.Combine(build.Folder,"LOCAL-BUILD.txt"),"MB Rescue created locally by MELRORIA 0.38.0 using an isolated Windows PE build.\r\nMicrosoft tools: "+kit.Root+"\r\nSource WIM SHA256: "+BootMedia.Hash(original)+"\r\nDriver manifest SHA256: 560cab87323ac994555042eb7af39858ba325b3af3889c925ff6d542b962d0e9\r\nAll selected installed driver INFs match their originals. Microsoft Windows PE retains Microsoft's terms. No prebuilt rescue image was downloaded.\r\n");File.WriteAllText(Path.Combine(build.Folder,"BUILD-READY.txt"),"ISO: "+build.Iso+"\r\nBoot files: "+(modern?"Windows UEFI CA 2023":"Kit default signing")+"\r\nBoot WIM SHA256: "+build.WimHash+"\r\n"+(build.SignedMenu?BootChoice.Record+"\r\n":"")+"Build method: clean Windows PE\r\nCreated; boot testing on target hardware is still required.\r\n");File.WriteAllText(Path.Combine(CleanVmTools.Root,"preferred.txt"),Fingerprint(kit));say("ISO created: "+build.Iso);return build;
    }catch(Exception ex){log.WriteLine(ex);log.Flush();if(mounted){try{BootMedia.Run(kit.Dism,"/Unmount-Image /MountDir:"+Format.Quote(mount)+" /Discard",build.Folder,log,progress);}catch(Exception cleanupError){File.WriteAllText(Path.Combine(build.Folder,"MOUNT-NEEDS-CLEANUP.txt"),"Only this bootstrap mount may need cleanup: "+mount+"\r\n"+cleanupError);}}
      // A mount left open is discarded first, and a cleanup failure is written to a note in the
      // build folder. Cancellation is rethrown unchanged, while other errors are wrapped with the
      // folder path and keep the original as the inner exception.
      if(ex is OperationCanceledException)throw;throw new IOException(ex.Message+"\nClean-build files and log: "+build.Folder,ex);}
   }
  }finally{if(owns)mutex.ReleaseMutex();}
 }
 }
 /// <summary>
 /// A line-based QMP client over the process's stdio that keeps at most one outstanding read in
 /// pending.
 /// </summary>
 sealed class Qmp{readonly Process process;readonly CancellationToken token;Task<string> pending;readonly JavaScriptSerializer json=new JavaScriptSerializer();
  /// <summary>
  /// QMP sends a greeting object with a "QMP" key and accepts other commands only after
  /// qmp_capabilities, so both steps run before the instance is used.
  /// </summary>
  internal Qmp(Process p,CancellationToken t){process=p;token=t;if(!Next().ContainsKey("QMP"))throw new IOException("Temporary-machine handshake failed.");Call("qmp_capabilities",null);}
  /// <summary>
  /// Next reuses the pending ReadLineAsync after a wait, so two reads never overlap. It checks for
  /// cancellation every 250 ms, throws after 30 seconds without a line, and treats null as a closed
  /// stream. Call tags each command with a random id and skips events and unrelated replies for up
  /// to 100 lines. An error reply throws, and a missing return yields an empty dictionary.
  /// </summary>
  Dictionary<string,object> Next(){if(pending==null)pending=process.StandardOutput.ReadLineAsync();var watch=Stopwatch.StartNew();while(!pending.Wait(250)){token.ThrowIfCancellationRequested();if(watch.Elapsed.TotalSeconds>30)throw new IOException("The temporary machine stopped responding.");}string line=pending.Result;pending=null;if(line==null)throw new IOException("The temporary machine closed unexpectedly.");return json.Deserialize<Dictionary<string,object>>(line);}    internal Dictionary<string,object> Call(string command,object arguments){string id=Guid.NewGuid().ToString("N");process.StandardInput.WriteLine(json.Serialize(new{execute=command,arguments=arguments??new object(),id=id}));process.StandardInput.Flush();for(int i=0;i<100;i++){var r=Next();if(r.ContainsKey("id")&&Convert.ToString(r["id"])==id){if(r.ContainsKey("error"))throw new IOException("Temporary-machine command failed: "+json.Serialize(r["error"]));return r["return"] as Dictionary<string,object>?? new Dictionary<string,object>();}}throw new IOException("Unexpected temporary-machine response.");}
  }
}
}
