/*
 * Finds the filesystems on a recovery source and starts the file-record scan over each one,
 * logging to records.log and records.tsv in the output folder. Run builds the scanner, then calls
 * Discover, which gathers candidate start offsets from fixed probes, the MBR, GPT and a
 * boot-sector sweep, and confirms each candidate as a volume. Each volume goes to the scanner for
 * its kind. The many collections on the instance are filled during those scans and read afterwards
 * by ResolveFolders, and by AdvancedScan when a thorough scan is requested. Progress is the byte
 * count of finished volumes plus the offset within the current one.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlleZa {
public sealed partial class MetadataRecovery {
 const long MaxProbeBytes = 512L * 1048576;
 readonly RecoveryReader reader; readonly string folder, profile; readonly CancellationToken token;
 /// <summary>
 /// measured stays null unless Run received a callback, so Measure does nothing in that case.
 /// </summary>
 readonly Action<double,string> progress; Action<ScanWork> measured; void Measure(string key,string label,double done=0,double totalWork=0){ if(measured!=null)measured(new ScanWork(key,label,done,totalWork)); }
 StreamWriter log, index;
 readonly HashSet<string> savedContiguous=new HashSet<string>();
 readonly Dictionary<string,FolderNode> folders=new Dictionary<string,FolderNode>();
 readonly Dictionary<string,string> aliases=new Dictionary<string,string>();
 readonly HashSet<string> ambiguousFolders=new HashSet<string>();
 readonly List<FileLocation> locations=new List<FileLocation>();
 readonly HashSet<string> seen=new HashSet<string>();
 readonly RecordScanResult result=new RecordScanResult();
 readonly List<ContentHit> contentHits=new List<ContentHit>();
 readonly List<OrphanRecord> orphanRecords=new List<OrphanRecord>();
 readonly List<long> aviStarts=new List<long>(), aviIndexes=new List<long>(), movieStarts=new List<long>(), movieMetadata=new List<long>();
 readonly Dictionary<string,List<long>> aviChunks=new Dictionary<string,List<long>>();
 readonly List<long> zipLocalStarts=new List<long>();
 readonly List<UpcaseEntry> upcaseEntries=new List<UpcaseEntry>();
 readonly Dictionary<string,ushort[]> upcaseCache=new Dictionary<string,ushort[]>();
 readonly List<long> unnamedNtRecords=new List<long>();
 readonly List<NtAttribute> journalStreams=new List<NtAttribute>();
 readonly Dictionary<ulong,JournalHint> journalHints=new Dictionary<ulong,JournalHint>();
 readonly Dictionary<string,ulong> ntLocationReferences=new Dictionary<string,ulong>();
 readonly Dictionary<ulong,long> unnamedReferences=new Dictionary<ulong,long>();
 readonly HashSet<ulong> ambiguousUnnamed=new HashSet<ulong>();
 readonly List<NtAttribute> ntLogStreams=new List<NtAttribute>();
 readonly HashSet<uint> survivingNtIds=new HashSet<uint>();
 readonly List<OldFatFile> oldFatFiles=new List<OldFatFile>();
 /// <summary>
 /// completed is the summed length of volumes already scanned; total is the summed length of all
 /// volumes, and Run makes it at least 1.
 /// </summary>
 long completed,total; int nextId; bool thorough; long salvageExpanded; int indexedChunks;
 Dictionary<long,OrphanRecord> orphanIndex; int upcaseProbes, upcaseMaps, videoComparisons;
 long aviComparedBytes; bool unnamedLimitReported;
 long transportCoveredUntil, transportWork; int transportAttempts;
 long oldFatCheckedBytes;
 MetadataRecovery(RecoveryReader r,string f,string p,CancellationToken t,Action<double,string> update){reader=r;folder=f;profile=p;token=t;progress=update;}
 static ushort U16(byte[] b,int p){return BitConverter.ToUInt16(b,p);}
 static uint U32(byte[] b,int p){return BitConverter.ToUInt32(b,p);}
 /// <summary>
 /// Values above long.MaxValue throw InvalidDataException instead of wrapping to a negative offset,
 /// and Discover catches that exception.
 /// </summary>
 static long U64(byte[] b,int p){ulong v=BitConverter.ToUInt64(b,p); if(v>long.MaxValue)throw new InvalidDataException(); return (long)v;}
 /// <summary>
 /// True only for positive powers of two: 4096 passes because 4096&amp;4095 is 0, while 0 and 3000
 /// fail.
 /// </summary>
 static bool Power(int n){return n>0&&(n&(n-1))==0;}
 static string Ascii(byte[] b,int p,int n){return Encoding.ASCII.GetString(b,p,n);}
 [System.Runtime.InteropServices.DllImport("ntdll.dll")] static extern int RtlDecompressBuffer(ushort format,byte[] destination,uint destinationLength,byte[] source,uint sourceLength,out uint finalLength);
 static bool NameOK(string name){return !string.IsNullOrWhiteSpace(name)&&name!="."&&name!=".."&&name.Length<=255&&!name.Any(c=>c<32||c=='\\'||c=='/'||c==':'||c=='\uFFFF'||c=='\uFFFD');}
 static string SafeName(string name){
  string s=new string(name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray()).TrimEnd('.',' ');
  // The extension is taken from the untruncated name, so a 200-character name ending ".jpeg"
  // becomes 140 characters plus ".jpeg", 145 in all.
  if(s.Length>160)s=s.Substring(0,140)+Path.GetExtension(s).Substring(0,Math.Min(16,Path.GetExtension(s).Length));
  // Windows device names get a leading underscore, so "CON.txt" becomes "_CON.txt".
  if(Regex.IsMatch(s,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))s="_"+s;
  return s.Length==0?"unnamed":s;
 }
 /// <summary>
 /// Any profile other than "All files", "Photos" or "Videos" uses the document list; a name with no
 /// extension gives "" and matches no list.
 /// </summary>
 bool Wanted(string name){if(profile=="All files")return true;
  string e=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
  string set=profile=="Photos"?"jpg jpeg jpe mpo png tif tiff gif bmp heic heif jp2 cr2 cr3 crw nef nrw arw sr2 srf dng dcr pef orf rw2 raf mrw x3f psd psb":profile=="Videos"?"mp4 mov avi mkv mpg mpeg mts m2ts ts m2t 3gp 3g2 m4v wmv asf flv dv":"pdf doc docx docm xls xlsx xlsm ppt pptx pptm txt rtf csv odt ods odp zip";
  return set.Split(' ').Contains(e);
 }
 public static RecordScanResult Run(RecoverySource source,string folder,string profile,CancellationToken token,Action<double,string> progress,bool thorough=false,Action<ScanWork> measured=null){
  using(var reader=new RecoveryReader(source)){
   var scan=new MetadataRecovery(reader,folder,profile,token,progress); scan.thorough=thorough;
   scan.measured=measured; scan.Measure("discover","Detecting filesystems");
   using(scan.log=new StreamWriter(Path.Combine(folder,"records.log"),false,Encoding.UTF8))
   using(scan.index=new StreamWriter(Path.Combine(folder,"records.tsv"),false,Encoding.UTF8)){
    // AutoFlush keeps both logs complete on disk if cancellation or an exception ends the scan
    // early.
    scan.log.AutoFlush=scan.index.AutoFlush=true; scan.log.WriteLine("File record scan. Source opened read-only. Copies are unverified until inspected.");
    var volumes=scan.Discover(); scan.result.Volumes=volumes.Count;
    // The floor of 1 stops Update from dividing by zero when no volume is found.
    scan.total=Math.Max(1,volumes.Sum(v=>v.Length));
    foreach(var v in volumes){
     token.ThrowIfCancellationRequested(); scan.log.WriteLine(v.Kind+" at byte "+v.Start+", length "+v.Length+", cluster "+v.Cluster+", boot read at "+v.BootAt);
     // A volume with Ext set is handed to the ext scanner; anything not NTFS, exFAT or ext is
     // treated as FAT.
     if(v.Kind=="NTFS")scan.ScanNtfs(v); else if(v.Kind=="exFAT")scan.ScanExfat(v); else if(v.Ext!=null)scan.ScanExt(v); else scan.ScanFat(v);
     scan.completed+=v.Length;
    }
    scan.Measure("folders","Resolving file names and folders");
    scan.ResolveFolders();
    // The finally block records the files added by AdvancedScan even when it ends by cancellation
    // or error.
    if(thorough){int core=scan.result.Files; try{scan.AdvancedScan(volumes);}finally{scan.result.AdvancedFiles+=scan.result.Files-core;}}
    scan.log.WriteLine(scan.result.Summary); return scan.result;
   }
  }
 }
 /// <summary>
 /// In thorough mode the record phase covers 10 to 50 percent, so half of total gives 10+40*0.5=30;
 /// otherwise it covers 0 to 100.
 /// </summary>
 void Update(long offset,string message){token.ThrowIfCancellationRequested(); Measure("records","File-record search",completed+offset,total); if(progress!=null)progress((thorough?10:0)+(thorough?40d:100d)*(completed+offset)/total,message);}
 List<Volume> Discover(){
  // Maps each candidate start offset to its assumed length, beginning with the whole source at
  // offset 0.
  var starts=new Dictionary<long,long>{{0,reader.Length}};
  // Fixed probes at 1 MiB and at sector 63, each assumed to run to the end of the source.
  foreach(long p in new long[]{1L<<20,0x7e00}){if(p+512<=reader.Length)starts[p]=reader.Length-p;}
  var early=reader.Read(0,512);
  // MBR entries are 16 bytes from offset 446, with start LBA at +8 and sector count at +12; LBA
  // 2048 gives byte 1048576. Comparing st with Length-ln avoids overflowing st+ln.
  if(U16(early,510)==0xaa55)for(int i=0;i<4;i++){int o=446+i*16;long st=U32(early,o+8)*512L,ln=U32(early,o+12)*512L;if(st>0&&ln>0&&st<=reader.Length-ln)starts[st]=ln;}
  foreach(int sector in new[]{512,4096}){
   if(reader.Length<sector*3L)continue;
   byte[] h=reader.Read(sector,sector);
   if(Ascii(h,0,8)!="EFI PART")continue;
   // The GPT header gives the entry-array LBA at 72, the entry count at 80 (capped here at 128)
   // and the entry size at 84.
   try{long entries=checked(U64(h,72)*sector);int count=(int)Math.Min(128,U32(h,80));uint size=U32(h,84);
    if(size<128||size>4096||entries<0||entries>reader.Length-count*(long)size)continue;
    // An all-zero type GUID marks an unused entry.
    for(int i=0;i<count;i++){byte[] e=reader.Read(entries+i*size,128);if(e.Take(16).All(x=>x==0))continue;
     // The last LBA is inclusive, hence the +1 before converting to bytes.
     long st=checked(U64(e,32)*sector),en=checked((U64(e,40)+1)*sector);if(st>0&&en>st&&en<=reader.Length)starts[st]=en-st;}
   }catch(OverflowException){}catch(InvalidDataException){}
  }
  // Sweeps the first 16 MiB in 512-byte steps for boot sectors, without replacing starts that are
  // already known.
  int lookAt=(int)Math.Min(reader.Length/512*512,16L<<20);
  byte[] brief=reader.Read(0,lookAt);
  for(int p=0;p+512<=brief.Length;p+=512)if(brief[p+510]==0x55&&brief[p+511]==0xaa)if(Ascii(brief,p+3,8)=="NTFS    "||Ascii(brief,p+3,8)=="EXFAT   "||Ascii(brief,p+54,5)=="FAT16"||Ascii(brief,p+54,5)=="FAT12"||Ascii(brief,p+82,5)=="FAT32"){if(!starts.ContainsKey(p))starts[p]=reader.Length-p;}
  var found=new List<Volume>();
  // Ascending order lets a candidate inside an accepted volume be skipped.
  foreach(var pair in starts.OrderBy(x=>x.Key)){
   token.ThrowIfCancellationRequested();
   if(found.Any(x=>pair.Key>=x.Start&&pair.Key<x.Start+x.Length))continue;
   // An ext superblock sits 1024 bytes into the volume.
   Volume v=Boot(pair.Key,pair.Key,pair.Value)??ExtVolume(pair.Key+1024,pair.Key,pair.Value);
   // Backup boot sectors: a FAT32 copy at sector 6 and an exFAT copy at sector 12, each accepted
   // only for its own kind.
   if(v==null)foreach(int sector in new[]{512,4096}){
    foreach(int slot in new[]{6,12}){
     long at=pair.Key+slot*(long)sector;
     if(at+512>reader.Length)continue;
     var w=Boot(pair.Key,at,pair.Value);
     if(w!=null&&((slot==12&&w.Kind=="exFAT")||(slot==6&&w.Kind=="FAT32"))){v=w;break;}
    }
    if(v!=null)break;
   }
   if(v==null)foreach(int sector in new[]{512,4096}){
    // An NTFS backup boot sector is the last sector of the volume. Because the candidate length
    // may be a guess, HasNtfsRecord must confirm it.
    long ntfsBoot=pair.Key+pair.Value-sector;
    if(ntfsBoot>=pair.Key&&ntfsBoot<=reader.Length-512){var w=Boot(pair.Key,ntfsBoot,pair.Value);if(w!=null&&w.Kind=="NTFS"&&HasNtfsRecord(w)){v=w;break;}}
   }
   // A volume overlapping one already found is dropped.
   if(v!=null&&!found.Any(x=>v.Start<x.Start+x.Length&&x.Start<v.Start+v.Length))found.Add(v);
  }
  if(thorough)SearchLostVolumes(found);
  return found;
 }
 bool HasNtfsRecord(Volume v){
  var b=reader.Read(v.BootAt,512);
  // Boot-sector offsets 48 and 56 hold the cluster numbers of the MFT and its mirror.
  foreach(int slot in new[]{48,56}){
   long at;try{at=checked(v.Start+U64(b,slot)*v.Cluster);}catch(OverflowException){continue;}
   if(at<v.Start||at>v.Start+v.Length-v.RecordSize)continue;
   var r=reader.Read(at,v.RecordSize);
   if(Ascii(r,0,4)!="FILE")continue;
   // a is the update sequence offset, seq its entry count and h the first attribute offset; a
   // 1024-byte record needs seq of 1024/512+1=3.
   int a=U16(r,4),seq=U16(r,6),h=U16(r,20);
   // Record 0 is always ordinary ($MFT). Validate several small fields rather
   // than merely requiring a FILE signature, so a movie or text containing
   // those four letters is unlikely to claim the backup boot sector.
   if(a>=42&&seq==v.RecordSize/512+1&&a+seq*2<=510&&a+seq*2<=h&&h<v.RecordSize&&U32(r,28)==v.RecordSize){
    // The last two bytes of each 512-byte sector must equal the update sequence number stored at
    // a.
    bool fixOK=true;for(int i=1;i<seq;i++)if(U16(r,i*512-2)!=U16(r,a)){fixOK=false;break;}
    if(fixOK)return true;
   }
  }
  return false;
 }
}
}
