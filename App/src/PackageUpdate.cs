/*
 * Fetches an update release as numbered chunks, joins and verifies them, unpacks an app package
 * under strict path rules, and swaps the unpacked files into the app folder with a way back.
 * ValidateRelease is the gate that Download runs first. Download reuses any chunk or final file
 * already on disk whose size and SHA-256 still match, so an interrupted run can resume. Extract
 * rechecks the archive against the same release record before unpacking and can return per-entry
 * hashes keyed by slash-separated relative paths, the key form Install checks staged files
 * against. Install also takes an earlier hash of the installed executable and refuses to proceed
 * if it has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace AlleZa {
public static class PackageUpdate {
 /// <summary>
 /// Upper bound of 1 GiB, shared by the declared release size, each unpacked entry and the running
 /// total of all unpacked entries.
 /// </summary>
 public const long Maximum=1073741824;
 /// <summary>
 /// The stage folder is named from the first 32 hex characters of the release digest, so the same
 /// release maps to the same folder across runs and its chunks can be reused. When that folder
 /// already holds a plan.json, a fresh stage from UpdateInstaller.NewStage is returned instead and
 /// the existing folder is left as it is.
 /// </summary>
 public static string DownloadStage(VerifiedUpdate update){string folder=Path.Combine(UpdateInstaller.Root,update.Release.sha256.Substring(0,32)); if(File.Exists(Path.Combine(folder,"plan.json")))return UpdateInstaller.NewStage(); UpdateEnvironment.Protect(folder); return folder;}
 /// <summary>
 /// Accepts only lowercase hexadecimal of exactly 64 characters, the text form of a SHA-256 digest;
 /// uppercase or null fails.
 /// </summary>
 internal static bool Digest(string value){return value!=null&&Regex.IsMatch(value,"^[0-9a-f]{64}$");}
 /// <summary>
 /// The file name is fixed by kind, so an unknown kind or any other name is rejected. A release
 /// must be between 1024 bytes and Maximum, carry non-blank notes of at most 3000 characters and
 /// list 1 to 44 parts.
 /// </summary>
 internal static void ValidateRelease(UpdateRelease r){string expected=r.kind=="app"?"MELRORIA-"+r.version+"-app.zip":r.kind=="iso"?"MB-Rescue-"+r.version+".iso":r.kind=="usb"?"MB-Rescue-"+r.version+"-USB-Update.zip":null; if(expected==null||r.file!=expected||r.size<1024||r.size>Maximum||!Digest(r.sha256)||string.IsNullOrWhiteSpace(r.notes)||r.notes.Length>3000||r.parts==null||r.parts.Length==0||r.parts.Length>44)throw new IOException("Invalid package information.");
  // Parts must be listed in order: part 0 of "X.zip" must be named "X.zip.part000" and part 12
  // "X.zip.part012", each at most 24 MiB with its own digest. Summing the part sizes lets the next
  // check catch a list with a missing or extra chunk.
  long total=0; for(int i=0;i<r.parts.Length;i++){UpdatePart p=r.parts[i]; if(p==null||p.file!=r.file+".part"+i.ToString("D3")||p.size<=0||p.size>24L*1024*1024||!Digest(p.sha256))throw new IOException("Invalid package part."); total+=p.size;}
  if(total!=r.size)throw new IOException("Package sizes do not match.");
 }
 /// <summary>
 /// A file counts as present only when both its length and its full hash match; the cheap length
 /// test short-circuits before hashing.
 /// </summary>
 internal static bool Matches(string path,long size,string hash){if(!File.Exists(path))return false; UpdateInstaller.RequireNormalPath(path,true); var i=new FileInfo(path); return i.Length==size&&UpdateTrust.HashFile(path)==hash;}
 /// <summary>
 /// App packages are always saved as payload.zip, while other kinds keep their release file name.
 /// Free space must cover the chunks plus the joined copy with 128 MiB of margin, so a 300 MiB
 /// release needs 728 MiB. A part that already verifies is skipped, and a mismatching one is
 /// deleted before it is downloaded again.
 /// </summary>
 internal static async Task<string> Download(HttpClient http,UpdateRelease r,string folder,IProgress<int> progress,CancellationToken cancel){ValidateRelease(r); string final=Path.Combine(folder,r.kind=="app"?"payload.zip":r.file),temp=final+".part"; if(Matches(final,r.size,r.sha256))return final; if(File.Exists(final))throw new IOException("The download folder contains a different file."); if(new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace<r.size*2+128L*1024*1024)throw new IOException("Not enough free space for this download. Free at least "+(r.size*2+128L*1024*1024)/1048576+" MB and retry."); long completed=0; for(int i=0;i<r.parts.Length;i++){cancel.ThrowIfCancellationRequested(); UpdatePart part=r.parts[i]; string partPath=Path.Combine(folder,part.file),work=partPath+".downloading";
  // Up to three attempts per part (attempt 0, 1, 2), each writing to a .downloading file that is
  // renamed only once verified.
  if(!Matches(partPath,part.size,part.sha256)){if(File.Exists(partPath))File.Delete(partPath); for(int attempt=0;;attempt++){try{
   // Each attempt gets its own five-minute limit linked to the caller's token. A non-200 status or
   // a Content-Length that disagrees with the listed part size fails the attempt before any bytes
   // are written.
   using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel)){timeout.CancelAfter(TimeSpan.FromMinutes(5)); using(var response=await http.GetAsync(UpdateTrust.Site+"/releases/"+part.file,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new IOException("Download service returned "+(int)response.StatusCode+".");long? len=response.Content.Headers.ContentLength;if(len.HasValue&&len.Value!=part.size)throw new IOException("Unexpected download size.");UpdateInstaller.RequireNormalPath(work,false);
     // Disposing the input stream when the timeout fires unblocks a read that would otherwise
     // ignore cancellation. Progress within a part is scaled to an overall percent: with a 48 MiB
     // release, 24 MiB done and the current 24 MiB part at 50%, it reports (24+12)*100/48 = 75. A
     // short copy counts as an interrupted download.
     using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var outFile=new FileStream(work,FileMode.Create,FileAccess.Write,FileShare.None,65536,true)){using(timeout.Token.Register(input.Dispose)){var fileProgress=new InlineProgress(p=>{if(progress!=null)progress.Report((int)(((completed+(part.size*p)/100)*100)/r.size));});long copied=await UpdateClient.CopyBounded(input,outFile,part.size,fileProgress,timeout.Token).ConfigureAwait(false);if(copied!=part.size)throw new IOException("The download was interrupted.");}}
    }
    // Turns a timeout that fired during the copy into an OperationCanceledException, which the
    // catch treats as retryable.
    timeout.Token.ThrowIfCancellationRequested();
   }
   // The work file is checked by size and hash before the rename, so partPath holds only a
   // complete, matching part.
   if(!Matches(work,part.size,part.sha256))throw new IOException("A downloaded part could not be verified.");
   File.Move(work,partPath);break;
  }catch(Exception one){if(File.Exists(work))File.Delete(work);cancel.ThrowIfCancellationRequested();if(attempt>=2||!(one is IOException||one is HttpRequestException||one is OperationCanceledException||one is ObjectDisposedException))throw;}
  // Reached only when the catch above chose to retry. By then the partial work file is gone and
  // caller cancellation has been rethrown. Timeouts and I/O or HTTP errors wait one second here,
  // until the third failed attempt is rethrown.
  await Task.Delay(1000,cancel).ConfigureAwait(false);}}
  // A part's full size is added once it is in place, so the percent reaches 100 only after the
  // last part.
  completed+=part.size; if(progress!=null)progress.Report((int)((completed*100)/r.size)); }
  // Parts are joined in listed order into a .part file, the whole file is checked with
  // UpdateTrust.VerifyFile, and only then is it renamed to the final name. The finally removes the
  // joined file after any failure; after a successful rename it no longer exists.
  try{
   UpdateInstaller.RequireNormalPath(temp,false);using(var joined=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,65536,true))foreach(var part in r.parts){cancel.ThrowIfCancellationRequested();using(var input=new FileStream(Path.Combine(folder,part.file),FileMode.Open,FileAccess.Read,FileShare.Read))await input.CopyToAsync(joined,65536,cancel).ConfigureAwait(false);}     cancel.ThrowIfCancellationRequested(); UpdateTrust.VerifyFile(temp,r); File.Move(temp,final);return final;}finally{if(File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// Names use forward slashes only. Each segment must be non-empty plain characters, not "." or
 /// "..", not ending in a dot or space, and not a Windows device name such as NUL or COM1.TXT. An
 /// empty segment, as in "engine//x" or a trailing "/", fails the pattern, so directory entries are
 /// rejected. Root files must be one of a fixed set of names, and deeper paths must start with one
 /// of the listed folders, matched case-sensitively.
 /// </summary>
 internal static bool Allowed(string name){if(string.IsNullOrEmpty(name)||name.Length>220||name.Contains("\\")||name.Contains(":"))return false; string[] p=name.Split('/'); foreach(string x in p)if(!Regex.IsMatch(x,"^[A-Za-z0-9_+() .-]+$")||x=="."||x==".."||x.EndsWith(".")||x.EndsWith(" ")||Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",RegexOptions.IgnoreCase))return false; if(p.Length==1)return name=="MELRORIA.exe"||name=="ZALDAVO.BootLauncher.exe"||name=="ZALDAVO.Rescue.exe"||name=="LICENSE.txt"||name=="THIRD-PARTY.txt"||name=="SelsaFen.dll"||name=="MB.AppleReader.exe"||name=="AlleZa.SensorProbe.exe"||name=="LibreHardwareMonitorLib.dll";return new[]{"engine","sensors","bootmenu","memtest","PasswordRecovery","source","third-party-source"}.Contains(p[0],StringComparer.Ordinal);}
 /// <summary>
 /// For callers that do not need the per-entry hashes.
 /// </summary>
 internal static string Extract(string archive,string destination,UpdateRelease r){Dictionary<string,string> ignored;return Extract(archive,destination,r,out ignored);}
 /// <summary>
 /// Only format 2 app releases are unpacked. The destination must not exist, so a folder left by an
 /// earlier attempt is never merged into.
 /// </summary>
 internal static string Extract(string archive,string destination,UpdateRelease r,out Dictionary<string,string> hashes){hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(r.format!=2||r.kind!="app")throw new IOException("This download is not an app update.");UpdateInstaller.RequireNormalPath(destination,false);if(Directory.Exists(destination))throw new IOException("The extraction folder is already in use.");
  // The archive is re-hashed, then rewound because hashing consumed the stream. Every entry is
  // checked before anything is written: 2 to 2048 entries, allowed and case-insensitively unique
  // names, sizes within Maximum singly and in total, and no entry whose Unix mode bits mark a
  // symbolic link (0xA000 in the upper 16 bits of the external attributes).
  using(var input=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read)){if(input.Length!=r.size||UpdateTrust.Hash(input)!=r.sha256)throw new IOException("The update package changed.");input.Position=0;using(var z=new ZipArchive(input,ZipArchiveMode.Read)){if(z.Entries.Count<2||z.Entries.Count>2048)throw new IOException("Invalid app package file count.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var e in z.Entries){if(!Allowed(e.FullName)||!seen.Add(e.FullName)||e.Length<0||e.Length>Maximum||(((uint)e.ExternalAttributes>>16)&0xF000)==0xA000)throw new IOException("Unsafe or duplicate package path.");total+=e.Length;if(total>Maximum)throw new IOException("The expanded package is too large.");}
   // The destination is created only after both required executables are known to be present.
   if(!seen.Contains("MELRORIA.exe")||!seen.Contains("ZALDAVO.BootLauncher.exe"))throw new IOException("The app package is incomplete.");Directory.CreateDirectory(destination);
   // CreateNew makes any entry that resolves to an existing file fail instead of overwriting it.
   // The copy is bounded by the declared length and must reach it exactly. The recorded hash comes
   // from reading the entry out of the archive again, not from the written file.
   foreach(var e in z.Entries){string path=Path.Combine(destination,e.FullName.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(path));UpdateInstaller.RequireNormalPath(path,false);using(var entry=e.Open())using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){long copied=UpdateClient.CopyBounded(entry,output,e.Length,null,CancellationToken.None).GetAwaiter().GetResult();if(copied!=e.Length)throw new IOException("An expanded file is incomplete.");}using(var file=e.Open())hashes[e.FullName]=UpdateTrust.Hash(file);}
  }}
  // Only major, minor and build of the unpacked MELRORIA.exe are compared with the release
  // version, so the revision number is ignored.
  var version=AssemblyName.GetAssemblyName(Path.Combine(destination,"MELRORIA.exe")).Version;if(new Version(version.Major,version.Minor,version.Build)!=UpdateTrust.ParseVersion(r.version))throw new IOException("The package version does not match.");return destination;
 }
 /// <summary>
 /// Install swaps files in two passes: first every staged file is copied into backup\new and
 /// re-hashed against the signed list, then each is moved in with File.Replace, which keeps the old
 /// copy under backup\previous. MELRORIA.exe is ordered last so the running app is replaced only
 /// after every other file has landed.
 /// </summary>
 internal static string Install(string expanded,string target,string originalHash,Action<string> launch,Dictionary<string,string> expected){UpdateInstaller.ValidateTarget(target);if(UpdateTrust.HashFile(target)!=originalHash)throw new IOException("The installed app changed.");string app=Path.GetDirectoryName(target),backup=Path.Combine(app,"MELRORIA-update-"+Guid.NewGuid().ToString("N"));var names=Directory.GetFiles(expanded,"*",SearchOption.AllDirectories).Select(p=>p.Substring(expanded.Length+1).Replace('\\','/')).OrderBy(p=>p=="MELRORIA.exe"?1:0).ThenBy(p=>p,StringComparer.Ordinal).ToArray();if(expected==null||names.Length!=expected.Count||names.Any(p=>!expected.ContainsKey(p)))throw new IOException("The staged file list changed.");var journal=new List<FileStream>();var installed=new List<string>();var oldHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);Func<string,string> output=n=>n=="MELRORIA.exe"?target:Path.Combine(app,n.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(backup);
 // Names are relative paths with forward slashes, sorted ordinally with MELRORIA.exe forced last,
 // and must match the expected keys exactly. MELRORIA.exe maps to target itself, and every other
 // name maps under target's folder. If anything here throws, held handles are closed and each
 // installed name is undone newest first. A file that did not exist before is deleted, and any
 // other is put back from backup\previous. Restore errors are collected without stopping the loop,
 // and the resulting IOException names the backup folder.
 try{
  // Each existing live file is opened ReadWrite with FileShare.Read and held until the first pass
  // ends, so other processes cannot write to it while it is hashed and its copy is staged. The
  // hash of MELRORIA.exe must equal originalHash, the same check made at the start.
  foreach(var n in names){if(!Allowed(n))throw new IOException("Unexpected install path.");string live=output(n);UpdateInstaller.RequireNormalPath(live,false);if(Directory.Exists(live))throw new IOException("An app file is occupied by a folder.");if(File.Exists(live)){var f=new FileStream(live,FileMode.Open,FileAccess.ReadWrite,FileShare.Read);journal.Add(f);oldHashes[n]=UpdateTrust.Hash(f);}else{oldHashes[n]=null;}if(n=="MELRORIA.exe"&&oldHashes[n]!=originalHash)throw new IOException("The installed app changed.");string tmp=Path.Combine(backup,"new",n.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(tmp));File.Copy(Path.Combine(expanded,n.Replace('/',Path.DirectorySeparatorChar)),tmp,false);if(UpdateTrust.HashFile(tmp)!=expected[n])throw new IOException("A staged file did not verify against the signed package.");}
  // The held handles are released here because the later replace and move would conflict with
  // them. From this point the live files are no longer locked, which is why the second pass
  // re-hashes each one.
  foreach(var f in journal)f.Dispose();journal.Clear();File.WriteAllText(Path.Combine(backup,"RESTORE.txt"),"If an interrupted update prevents MELRORIA from starting, close all MB tools and copy the contents of previous back over the app folder. Keep this folder until the app works.\r\n",System.Text.Encoding.UTF8);
  // Before a swap, both the staged copy and the live file are checked again. A file absent in the
  // first pass must still be absent, and an existing one must still have the hash recorded then.
  // The name is appended to journal.txt before the swap, so an interruption leaves it listed. The
  // previous MELRORIA.exe is kept under target's own file name, and a name enters installed only
  // after its swap succeeds.
  foreach(var n in names){string live=output(n),tmp=Path.Combine(backup,"new",n.Replace('/',Path.DirectorySeparatorChar)),old=Path.Combine(backup,"previous",n=="MELRORIA.exe"?Path.GetFileName(target):n.Replace('/',Path.DirectorySeparatorChar));UpdateInstaller.RequireNormalPath(live,false);UpdateInstaller.RequireNormalPath(tmp,true);if(UpdateTrust.HashFile(tmp)!=expected[n])throw new IOException("A staged app file changed.");if(oldHashes[n]==null?File.Exists(live):!File.Exists(live)||UpdateTrust.HashFile(live)!=oldHashes[n])throw new IOException("An app file changed while updating.");Directory.CreateDirectory(Path.GetDirectoryName(live));Directory.CreateDirectory(Path.GetDirectoryName(old));File.AppendAllText(Path.Combine(backup,"journal.txt"),n+"\r\n");if(oldHashes[n]==null)File.Move(tmp,live);else File.Replace(tmp,live,old);installed.Add(n);}
  // launch runs inside the try, so an exception from it rolls back every installed file. The
  // returned path is backup\previous, where the replaced files were kept.
  launch(target);File.WriteAllText(Path.Combine(backup,"COMPLETE.txt"),"Update applied and restart requested.");return Path.Combine(backup,"previous");
 }catch(Exception original){foreach(var f in journal)f.Dispose();journal.Clear();var restoreFailures=new List<string>();for(int i=installed.Count-1;i>=0;i--){string n=installed[i],live=output(n),old=Path.Combine(backup,"previous",n=="MELRORIA.exe"?Path.GetFileName(target):n.Replace('/',Path.DirectorySeparatorChar));try{UpdateInstaller.RequireNormalPath(live,true);if(oldHashes[n]==null)File.Delete(live);else File.Replace(old,live,null);}catch(Exception restore){restoreFailures.Add(n+": "+restore.Message);}}if(restoreFailures.Count>0)throw new IOException("Update interrupted. Some files could not be restored. Backups: "+backup+". "+string.Join("; ",restoreFailures),original);throw new IOException("Update could not finish. Changed app files were restored. "+original.Message,original);}finally{foreach(var f in journal)f.Dispose();}
 }
 /// <summary>
 /// Calls the delegate directly on the reporting thread, with no synchronization-context posting as
 /// Progress&lt;T&gt; does, so each percent is computed from completed as it stands at that moment.
 /// </summary>
 private sealed class InlineProgress:IProgress<int>{private readonly Action<int> report; public InlineProgress(Action<int> r){report=r;} public void Report(int p){report(p);}}
}}
