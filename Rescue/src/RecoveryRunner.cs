/*
 * Lists and labels the files a recovery scan left in its workspace folder, and runs that scan as
 * two stages: an optional file-record search on a background task, then an external content-search
 * engine process. Start validates the source and destination, creates a uniquely named scan folder
 * and saves the session. The caller must then call Poll repeatedly: it starts the engine once the
 * record search ends, watches free space while the engine runs, and, after the engine exits and
 * its output is fully drained, judges the log and sets the final session status. Console output,
 * the progress tracker and the output parser are shared between the drain tasks and the caller,
 * guarded by one lock. Catalog.Read later turns the folder's numbered directories and its
 * records.tsv index into RecoveredFile rows. On Windows, ChildJob ties the engine's lifetime to a
 * job object.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AlleZa
{
    /// <summary>
    /// One row per recovered file. Only Selected raises PropertyChanged; the derived properties are
    /// recomputed on each read from Health, State, Method, Length and the paths.
    /// </summary>
    public sealed class RecoveredFile : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name {get;set;} public string Type {get;set;} public long Length {get;set;} public string Size {get{return Format.Bytes(Length);}} public string Path {get;set;}
        public string Category {get{return FileHealth.Category(Path);}}
        /// <summary>
        /// An empty or null OriginalPath gives the unknown label; GetDirectoryName returns null for
        /// a root such as C:\, which becomes "Root folder".
        /// </summary>
        public string FolderGroup {get{return string.IsNullOrEmpty(OriginalPath)?"Original folder unknown":(System.IO.Path.GetDirectoryName(OriginalPath)??"Root folder");}}
        public string State {get;set;} public string Health {get;set;} public string HealthDetail {get;set;} public string Digest {get;set;} public long CheckedWriteTicks {get;set;} public string DuplicateOf {get;set;}
        /// <summary>
        /// Checks run in a fixed order and the first match wins. A zero-length file whose Health is
        /// "All zeros" reports "All zeros", not "Empty". A "Transport scan" file with Health
        /// "Possible damage" reports "Possible damage". A non-empty deep-scan file with no Health
        /// reports "Not checked".
        /// </summary>
        public string ContentStatus { get {
            if(Health=="All zeros" || (State ?? "").StartsWith(ContentInspector.AllZeroState, StringComparison.Ordinal)) return "All zeros";
            if(Health=="Possible damage" || Health=="Unreadable") return Health;
            if(Length==0) return "Empty";
            if(Method=="Rebuilt archive" || Method=="Video reconstruction") return "Rebuilt · verify";
            if(Method=="Damaged NTFS record" || Method=="Journal metadata" || Method=="NTFS log metadata" || Method=="Old FAT table" || Method=="EXT deleted records") return "Metadata · verify";
            if(Method=="Transport scan") return "Boundary · verify";
            return string.IsNullOrEmpty(Health)?(Length==0?"Empty":"Not checked"):Health;
        } }
        /// <summary>
        /// True only for these seven labels; any other Health text, or "Not checked", counts as no
        /// issue.
        /// </summary>
        public bool HasIssue { get { return new[]{"All zeros","Empty","Possible damage","Unreadable","Rebuilt · verify","Metadata · verify","Boundary · verify"}.Contains(ContentStatus); } }
        /// <summary>
        /// Found through a file system's records, with the name they give, rather than by the
        /// content search or a rebuild from content.
        /// </summary>
        public bool IsRecordBased { get { return Method!="Deep scan" && Method!="Rebuilt archive" && Method!="Video reconstruction" && Method!="Transport scan"; } }
        /// <summary>
        /// State, then the detail and duplicate lines, each added on its own line only when
        /// present. A null State concatenates as an empty string.
        /// </summary>
        public string HealthTip { get{return State+(string.IsNullOrEmpty(HealthDetail)?"":"\n"+HealthDetail)+(DuplicateOf==null?"":"\nSame contents as: "+DuplicateOf);} }
        public string Method {get;set;} public string Location {get;set;} public string OriginalPath {get;set;}
        private bool selected;
        /// <summary>
        /// Raises the event only on a real change, so setting the same value again causes no UI
        /// update.
        /// </summary>
        public bool Selected { get{return selected;} set{ if(selected!=value){selected=value; if(PropertyChanged!=null) PropertyChanged(this,new System.ComponentModel.PropertyChangedEventArgs("Selected"));}} }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
    /// <summary>
    /// Decides whether a file's bytes are all zero. CheckFile's all-zero result starts with
    /// AllZeroState, which ContentStatus matches by prefix.
    /// </summary>
    public static class ContentInspector
    {
        public const string AllZeroState = "All-zero contents";
        /// <summary>
        /// Examines only the first length bytes, eight at a time as one 64-bit word, then the
        /// remainder one byte at a time. For length 13, offset 0 is read as a word; the loop stops
        /// at offset 8 because 8 &gt; 13-8; bytes 8 to 12 are then checked singly. A length of 0
        /// returns false.
        /// </summary>
        public static bool HasData(byte[] bytes, int length)
        {
            int offset=0;
            // The bound offset<=length-8 keeps each eight-byte read inside the first length bytes.
            for(;offset<=length-8;offset+=8) if(BitConverter.ToUInt64(bytes,offset)!=0) return true;
            for(;offset<length;offset++) if(bytes[offset]!=0) return true;
            return false;
        }
        /// <summary>
        /// Checks the path first, then reads 1 MiB chunks and returns at the first chunk holding a
        /// non-zero byte, so data files usually return early. Only all-zero files are read to the
        /// end. Cancellation is checked before each chunk and throws OperationCanceledException.
        /// </summary>
        public static string CheckFile(string path, CancellationToken token)
        {
            Safety.RequireLocalPath(Path.GetFullPath(path)); Safety.RejectReparsePoints(path);
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,FileOptions.SequentialScan))
            {
                // Zero length is reported separately; otherwise the empty read loop would fall
                // through to the all-zero message.
                if(stream.Length==0) return "Empty file (zero length) · original contents not verified";
                var buffer=new byte[1024*1024];
                int read;
                while(true)
                {
                    token.ThrowIfCancellationRequested();
                    read=stream.Read(buffer,0,buffer.Length);
                    if(read==0) break;
                    if(HasData(buffer,read)) return "Contains non-zero data · integrity and playback NOT verified";
                }
                return AllZeroState + " · no original media content is present in this copy";
            }
        }
    }
    /// <summary>
    /// Snapshot of one scan folder: the file rows plus the count and total size of every listed
    /// file.
    /// </summary>
    public sealed class Catalog
    {
        public List<RecoveredFile> Files=new List<RecoveredFile>();
        public long Count, Bytes;
        /// <summary>
        /// Each records.tsv row is a tab-separated directory name, a Base64 UTF-8 location, a
        /// state, an optional Base64 original path and an optional method. Rows without 3 to 5
        /// fields or with bad Base64 are skipped, and a later row for the same directory replaces
        /// an earlier one. When running is true, deep-scan files are labelled as possibly still
        /// being written and no stored health is applied.
        /// </summary>
        public static Catalog Read(string folder, bool running)
        {
            var catalog=new Catalog();
            var sources=new Dictionary<string,string[]>();
            // FileShare.ReadWrite lets the index be read while another handle still has it open
            // for writing.
            string sourceList=Path.Combine(folder,"records.tsv");
            if(File.Exists(sourceList))
                try
                {
                    Safety.RejectReparsePoints(sourceList);
                    using(var list=new FileStream(sourceList,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                    using(var reader=new StreamReader(list))
                    {
                        string row; while((row=reader.ReadLine())!=null)
                        {
                            var parts=row.Split('\t');
                            // A three-field row such as "named.3, location, state" gives
                            // {location, state, null, "File records"}; a blank fourth field also
                            // gives a null original path.
                            if(parts.Length>=3 && parts.Length<=5)
                                try{sources[parts[0]]=new string[]{
                                    System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])),
                                    parts[2],
                                    parts.Length>=4 && parts[3].Length>0 ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])) : null,
                                    parts.Length==5 ? parts[4] : "File records"};}catch(FormatException){}
                        }
                    }
                }catch(IOException){}
            // Matches names such as "recovered.1" or "named.12"; a plain "recovered" or "named.x"
            // is ignored.
            foreach(var directory in Directory.EnumerateDirectories(folder).Where(d=>Regex.IsMatch(Path.GetFileName(d),@"^(recovered|named)\.\d+$")))
            {
                // A reconstructed second partition is a second link back to
                // the same files already listed under its original job.
                if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)continue;
                // Only files directly inside each matched directory are listed; subdirectories are
                // not searched.
                foreach(var file in Directory.EnumerateFiles(directory))
                {
                    // Internal records of a rebuilt layout are never files.
                    if(Path.GetFileName(directory).StartsWith("recovered.")&&Path.GetFileName(file).Equals("report.xml",StringComparison.OrdinalIgnoreCase))continue;
                    try
                    {
                        var info=new FileInfo(file);
                        if((info.Attributes&FileAttributes.ReparsePoint)!=0)continue;
                        // Count and Bytes include every listed file, including those later marked
                        // as duplicates.
                        catalog.Count++; catalog.Bytes+=info.Length;
                        // Named directories take method and state from their index row. Recovered
                        // directories are always "Deep scan" and use the row only for location and
                        // original path.
                        bool named=Path.GetFileName(directory).StartsWith("named.");
                        string[] source; sources.TryGetValue(Path.GetFileName(directory),out source);
                        catalog.Files.Add(new RecoveredFile{Name=info.Name,Type=info.Extension.TrimStart('.').ToUpperInvariant(),Length=info.Length,Path=info.FullName,
                            Method=named ? source==null?"File records":source[3] : "Deep scan",
                            Location=source==null?"Original folder unknown":source[0],
                            OriginalPath=source==null?null:source[2],
                            State=named ? source==null?"File record copy · check contents":source[1] : running?"May still be writing":"Content search · check contents"});
                    }catch(IOException){}
                }
            }
            // Stored check results are applied only after the scan has stopped, because files may
            // still change while it runs.
            if(!running) HealthStore.Apply(folder,catalog.Files);
            // Runs after the certificates are known, so a name share between a
            // digest match and a proof-only match cannot label the intact copy.
            HealthStore.MarkDuplicates(catalog.Files);
            return catalog;
        }
    }
    /// <summary>
    /// On Windows, puts the engine in a job object with the kill-on-close limit, so closing the job
    /// handle ends the engine, whether in Dispose or when this process exits and its handles close.
    /// On Unix it keeps the Process and kills it in Dispose.
    /// </summary>
    sealed class ChildJob : IDisposable
    {
        IntPtr handle; Process child;
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes,string name);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(IntPtr h,int info,IntPtr data,uint size);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr h,IntPtr process);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        public ChildJob(Process process)
        {
            // Off Windows there are no job objects: the engine is killed when this is disposed.
            if(Environment.OSVersion.Platform==PlatformID.Unix){child=process;return;}
            handle=CreateJobObject(IntPtr.Zero,null);
            // The buffer is zeroed so every other limit stays unset. Only the limit flags at
            // offset 16 are written, and information class 9 is the extended limit information.
            IntPtr limits=Marshal.AllocHGlobal(144);
            try
            {
                for(int i=0;i<144;i++)Marshal.WriteByte(limits,i,0);
                Marshal.WriteInt32(limits,16,0x00002000);//JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                // Any failed step throws. The catch closes a half-made job handle before
                // rethrowing, and the finally frees the buffer on every path.
                if(handle==IntPtr.Zero || !SetInformationJobObject(handle,9,limits,144) ||
                    !AssignProcessToJobObject(handle,process.Handle))
                    throw new IOException("Windows could not attach the recovery process safely.");
            }
            catch{if(handle!=IntPtr.Zero)CloseHandle(handle);handle=IntPtr.Zero;throw;}
            finally{Marshal.FreeHGlobal(limits);}
        }
        /// <summary>
        /// Can be called more than once, because each field is cleared after use. Closing the
        /// Windows handle ends a still-running engine through the kill-on-close limit.
        /// </summary>
        public void Dispose(){if(child!=null){try{if(!child.HasExited)child.Kill();}catch(InvalidOperationException){}child=null;}if(handle!=IntPtr.Zero){CloseHandle(handle);handle=IntPtr.Zero;}}
    }
    /// <summary>
    /// Drives one scan at a time but can be reused. Start resets the per-run state, and Poll both
    /// advances the stages and finalises the session.
    /// </summary>
    public sealed class RecoveryRunner : IDisposable
    {
        readonly string appDirectory; Process process; ChildJob job; Task outputTask, errorTask;
        readonly object sync=new object(); string tail="";
        /// <summary>
        /// Progress and Percent are computed from the tracker at the current elapsed time under the
        /// lock, because the drain task updates the tracker from the thread pool.
        /// </summary>
        public ScanProgressView Progress { get{lock(sync)return scanProgress.View(scanClock.Elapsed.TotalSeconds);} }
        ScanProgressTracker scanProgress=new ScanProgressTracker();
        EngineProgressScreen screen=new EngineProgressScreen();
        readonly Stopwatch scanClock=new Stopwatch();
        /// <summary>
        /// Receives progress from both the record search and the engine output parser. It also
        /// replaces Stage with the work label, so the stage text set in Start and StartContentScan
        /// lasts only until the first update.
        /// </summary>
        void Measured(ScanWork work)
        {
            lock(sync){scanProgress.Update(work,scanClock.Elapsed.TotalSeconds);Stage=work.Label;}
        }
        public RecoverySession Session { get; private set; }
        public bool Running { get; private set; }
        public double? Percent { get { lock(sync)return scanProgress.View(scanClock.Elapsed.TotalSeconds).Percent; } }
        public string Tail { get { lock(sync)return tail; } }
        public string Stage { get; private set; }
        string engine, engineSource, engineCommands, recordWarning;
        CancellationTokenSource recordCancellation;
        Task<RecordScanResult> recordTask;
        bool enhanced;
        RecoverySource originalSource;
        string stopReason;
        public RecoveryRunner(string directory){appDirectory=directory;}

        /// <summary>
        /// Builds the engine command string. Most profiles disable everything and then enable the
        /// listed types; "All files" enables everything and then disables a few. An unknown profile
        /// throws, and Start calls this before creating anything.
        /// </summary>
        public static string Commands(string profile)
        {
            string selection;
            switch(profile){
            case "Photos": selection="everything,disable,jpg,enable,png,enable,tif,enable,gif,enable,bmp,enable,mov,enable,crw,enable,mrw,enable,orf,enable,raf,enable,rw2,enable,x3f,enable,psd,enable";break;
            case "Videos": selection="everything,disable,mov,enable,riff,enable,mkv,enable,m2ts,enable,mpg,enable,asf,enable,flv,enable,dv,enable";break;
            case "Documents": selection="everything,disable,pdf,enable,zip,enable,doc,enable,txt,enable,tx?,enable";break;
            case "All files": selection="everything,enable,dbf,disable,dovecot,disable,dsc,disable,dta,disable,ext2,disable,fat,disable,fds,disable,gsm,disable,http,disable,ts,disable,mov/mdat,disable,msa,disable,nes,disable";break;
            default: throw new ArgumentException("Unknown file profile.");
            }
            return "partition_none,0,options,paranoid,keep_corrupted_file_no,fileopt,"+selection+",wholespace,search";
        }
        public void Start(RecoverySource source,string destination,string profile){Start(source,destination,profile,true);}
        public void Start(RecoverySource source,string destination,string profile,bool includeFileRecords)
        {
            Start(source,destination,profile,includeFileRecords,false);
        }
        /// <summary>
        /// Runs in order: refuse a second run, build the commands, resolve the source, require the
        /// engine executable, validate, create the folder and save the session. With file records,
        /// stage 1 runs on a task and Poll later starts the content search; otherwise the engine
        /// starts at once.
        /// </summary>
        public void Start(RecoverySource source,string destination,string profile,bool includeFileRecords,bool thorough)
        {
            if(Running)throw new InvalidOperationException("A recovery is already running.");
            engineCommands=Commands(profile);
            // Image sources pass their file path; disks pass a device name built from the disk
            // number.
            engineSource=source==null||source.IsImage?(source==null?"":source.Path):Format.EngineDevice(source.DiskNumber);
            engine=Path.Combine(appDirectory,"engine","photorec_win.exe");
            if(!File.Exists(engine))throw new IOException("The recovery engine is missing. Extract the complete Contoso Universal Toolkit ZIP, including the engine folder.");
            Safety.Validate(source,destination,appDirectory);
            originalSource=source;
            // A local timestamp plus the first eight hex digits of a new GUID, so two scans
            // started in the same second still get different folders.
            string folder=Path.Combine(Path.GetFullPath(destination),"Scan-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
            Directory.CreateDirectory(folder);
            Session=new RecoverySession{Version="2",
                SourceLabel=source.Label,SourcePath=source.Path,SourceIdentity=source.Identity,SourceIsImage=source.IsImage,SourceDiskNumber=source.DiskNumber,
                StartedUtc=DateTime.UtcNow.ToString("o"),Profile=profile,
                ScanMethod=includeFileRecords?(thorough?"Lost filesystems + file records + rebuilt layouts + video checks + deep content":"File records + deep content"):"Deep content only",
                Status="Running",Message="Recovered files are stored in your workspace. Copying selected files elsewhere is optional.",Folder=folder};
            Session.Save();
            // Clears the stop reason and record warning left by a previous run of this runner.
            enhanced=includeFileRecords;stopReason=null;recordWarning=null;
            scanProgress=new ScanProgressTracker();screen=new EngineProgressScreen();
            scanClock.Restart();
            Measured(new ScanWork("prepare","Preparing scan",0,0));
            Running=true;
            if(enhanced)
            {
                Stage="Stage 1 of 2 · searching file records";
                recordCancellation=new CancellationTokenSource();
                // The percent callback is ignored; record-search progress arrives only through
                // Measured.
                recordTask=Task.Run(()=>MetadataRecovery.Run(source,folder,profile,recordCancellation.Token,
                    delegate(double p,string message){}, thorough, Measured));
            }
            else StartContentScan();
        }
        /// <summary>
        /// Validates again before launching, because stage 1 may have taken a long time. A
        /// validation failure marks the session Failed, saves it and rethrows.
        /// </summary>
        void StartContentScan()
        {
            string folder=Session.Folder; try{Safety.Validate(originalSource,Path.GetDirectoryName(folder),appDirectory);}
            catch(Exception exception){Running=false;Session.Status="Failed";Session.Message=exception.Message;
                                       Session.Save();throw;}
            Stage=enhanced?"Stage 2 of 2 · deep content search":"Deep content search";
            Measured(new ScanWork("engine-start","Starting content search",0,0));
            // The engine logs to engine.log and writes under the scan folder's "recovered" path,
            // reading the source named after /cmd with the profile's commands.
            var startInfo=new ProcessStartInfo(engine,"/log /logname "+Format.Quote(Path.Combine(folder,"engine.log"))+
                " /d "+Format.Quote(Path.Combine(folder,"recovered"))+" /cmd "+Format.Quote(engineSource)+" "+
                engineCommands){WorkingDirectory=folder,UseShellExecute=false,CreateNoWindow=true,
                RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true};
            // The RunAsInvoker compatibility layer has Windows start the engine with the caller's
            // own token instead of prompting for elevation.
            startInfo.EnvironmentVariables["__COMPAT_LAYER"]="RunAsInvoker";
            startInfo.EnvironmentVariables["TERM"]="dumb";
            process=new Process{StartInfo=startInfo};
            try
            {
                process.Start();
                // A tiny child can finish before this parent is attached.  A job
                // added afterward would be useless, while the captured handle
                // still reports its real success status.
                if(!process.HasExited)job=new ChildJob(process);
                // Closing input at once means any read from it by the engine sees end of stream
                // instead of waiting for keys.
                process.StandardInput.Close();
                // Both pipes are drained at the same time so neither fills and blocks the engine;
                // only standard output feeds the progress parser.
                outputTask=Drain(process.StandardOutput,true);errorTask=Drain(process.StandardError,false);
                Running=true;
            }
            catch(Exception exception)
            {
                // On a failed start, kill the engine if it is running, release the job, mark the
                // session Failed and rethrow.
                try{if(process!=null && !process.HasExited)process.Kill();}catch{}
                if(job!=null){job.Dispose();job=null;}
                Running=false;
                Session.Status="Failed";Session.Message=exception.Message;
                Session.Save();throw;
            }
        }
        /// <summary>
        /// Reads until end of stream, appending each chunk to the shared tail. Standard output is
        /// also parsed for progress, and a reading is accepted only if its total does not exceed
        /// the source size. An IOException ends the drain quietly.
        /// </summary>
        async Task Drain(StreamReader reader,bool trackProgress)
        {
            var buffer=new char[4096];
            try
            {
                int read;
                while((read=await reader.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0)
                {
                    bool taken=false;
                    try
                    {
                        // The ref flag makes sure the finally block exits only a lock that was
                        // actually taken.
                        Monitor.Enter(sync,ref taken);
                        tail+=new string(buffer,0,read);
                        // Keeps only the newest 16384 characters: with 16000 held and 1000 added,
                        // the first 616 are dropped.
                        if(tail.Length>16384)tail=tail.Substring(tail.Length-16384);
                        if(trackProgress)
                        {
                            screen.Feed(new string(buffer,0,read));
                            var reading=screen.Reading();
                            if(reading!=null && reading.Total<=originalSource.Size)Measured(reading);
                        }
                    }
                    finally{if(taken)Monitor.Exit(sync);}
                }
            }
            catch(IOException){}
        }
        /// <summary>
        /// Only records the reason and ends the work: it cancels the record search and kills the
        /// engine if one exists. Poll writes the resulting session status.
        /// </summary>
        public void Stop(string reason)
        {
            if(!Running)return;stopReason=reason;
            if(recordCancellation!=null)recordCancellation.Cancel();
            try{if(process!=null && !process.HasExited)process.Kill();}
            catch(InvalidOperationException){}
        }
        /// <summary>
        /// Returns true once nothing is left running and the session is final, and false while work
        /// continues.
        /// </summary>
        public bool Poll()
        {
            if(!Running)return true;
            if(recordTask!=null)
            {
                if(!recordTask.IsCompleted)return false;
                // A faulted record search leaves a warning and appends it to records.log; a
                // cancelled one keeps the warning that Start cleared; a successful one clears it.
                if(recordTask.IsFaulted)
                {
                    recordWarning="File record search was incomplete: "+recordTask.Exception.GetBaseException().Message;
                    try{File.AppendAllText(Path.Combine(Session.Folder,"records.log"),Environment.NewLine+recordWarning);}
                    catch{}
                }
                else if(!recordTask.IsCanceled)recordWarning=null;
                recordTask=null;
                // A stop during stage 1 ends the session here, so the engine never starts.
                if(stopReason!=null)
                {
                    Running=false;Session.Status="Stopped";Session.Message=stopReason;
                    Session.FinishedUtc=DateTime.UtcNow.ToString("o");Session.Save();
                    return true;
                }
                // If StartContentScan fails, its Failed status is replaced here by "Needs
                // attention" and the reason.
                try{StartContentScan();}
                catch(Exception exception)
                {
                    Running=false;Session.Status="Needs attention";Session.Message="Deep scan could not start: "+exception.Message;
                    Session.FinishedUtc=DateTime.UtcNow.ToString("o");Session.Save();return true;
                }
            }
            if(!process.HasExited)
            {
                try
                {
                    Safety.RejectReparsePoints(Session.Folder);
                    // While the engine runs, each poll stops it if the folder's volume has less
                    // than 256 MiB free, or if the check itself fails. Stop only sets the reason;
                    // the status is written after the engine exits.
                    if(new DriveInfo(Safety.VolumeRoot(Session.Folder)).AvailableFreeSpace<256L*1024*1024)
                        Stop("Stopped because the destination is nearly full. Some files may be incomplete.");
                }
                catch(Exception){Stop("The destination became unavailable. Some files may be incomplete.");}
                return false;
            }
            // Waits until both drain tasks finish, so Tail holds all engine output before it is
            // judged.
            if((outputTask!=null && !outputTask.IsCompleted)||(errorTask!=null && !errorTask.IsCompleted))return false;
            Running=false;Session.ExitCode=process.ExitCode;Session.FinishedUtc=DateTime.UtcNow.ToString("o");
            string engineLog="";
            try
            {
                using(var stream=new FileStream(Path.Combine(Session.Folder,"engine.log"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                {
                    // Only the last 2 MiB (2097152 bytes) of the log is read; a shorter log is
                    // read from its start.
                    stream.Position=Math.Max(0,stream.Length-2097152);
                    using(var reader=new StreamReader(stream))
                        engineLog=reader.ReadToEnd();
                }
            }catch{}
            // A run counts as Completed only if there is no stop reason, the exit code is 0, no
            // error phrase appears in the output or log, no leftover session file exists, "Total:"
            // is in the log and the record search left no warning. A stop reason outranks every
            // other outcome.
            bool leftoverSession=File.Exists(Path.Combine(Session.Folder,"photorec.ses"));
            bool syntaxOrDevice=Regex.IsMatch(Tail+engineLog,"syntax error|unable to open|no space left|cannot create|read err|pread.*err",RegexOptions.IgnoreCase);
            if(stopReason!=null){Session.Status="Stopped";Session.Message=stopReason;}
            else if(Session.ExitCode!=0||syntaxOrDevice||leftoverSession||!engineLog.Contains("Total:"))
            {Session.Status="Needs attention";Session.Message="The engine did not confirm a clean completion. Check engine.log; recovered files may be incomplete.";}
            else if(recordWarning!=null){Session.Status="Needs attention";Session.Message=recordWarning+" The deep content scan finished. See records.log and inspect the copies.";}
            else{Session.Status="Completed";Session.Message="Files are already in your workspace. Choose Open recovered files to use them, or optionally copy selected files to another folder. Check their contents; duplicates and incomplete files are possible.";}
            // If the tail or session cannot be written, the status changes only in memory.
            try{File.WriteAllText(Path.Combine(Session.Folder,"console-tail.txt"),Tail);Session.Save();}
            catch{Session.Status="Needs attention";Session.Message+=" Session details could not be saved; check the destination connection and space.";}
            if(job!=null){job.Dispose();job=null;}
            return true;
        }
        /// <summary>
        /// If a scan is still running, it is stopped and waited on for up to 5 seconds each for the
        /// record task, the engine and the drain tasks. One Poll then records the final status;
        /// because a stop reason is set, Poll will not start the content search.
        /// </summary>
        public void Dispose()
        {
            if(Running)
            {
                Stop("Stopped when the app closed. Some files may be incomplete.");
                try{if(recordTask!=null)recordTask.Wait(5000);}catch{}
                try{if(process!=null)process.WaitForExit(5000);}catch{}
                try{Task.WaitAll(new[]{outputTask,errorTask}.Where(t=>t!=null).ToArray(),5000);}catch{}
                Poll();
            }
            if(job!=null)job.Dispose();if(process!=null)process.Dispose();
            // The cancellation source is disposed only when no record task is still running that
            // might read its token.
            if(recordCancellation!=null && (recordTask==null || recordTask.IsCompleted))recordCancellation.Dispose();
        }
    }
    /// <summary>
    /// Holds one file's check result: relative path, status, detail text and digest, with the
    /// length and write time in ticks.
    /// </summary>
    public sealed class HealthResult
    {
        public string RelativePath,Status,Detail,Digest;
        public long Length,WriteTicks;
    }
}
