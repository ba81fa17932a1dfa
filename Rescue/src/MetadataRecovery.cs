/*
 * Finds the volumes on a recovery source and scans each one with a scanner for its filesystem,
 * writing a text log and a tab-separated index into the output folder. Run builds one instance
 * around a RecoveryReader. Discover gathers candidate partition offsets from fixed alignments, the
 * MBR and GPT tables and a sweep of the first 16 MiB, then checks each candidate against
 * boot-sector or ext-superblock rules. Accepted volumes are scanned in start order, and the
 * completed and total counters drive progress. ResolveFolders runs next, and the thorough option
 * adds a lost-volume search and an advanced scan, all sharing the collections below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlleZa {
 public sealed partial class MetadataRecovery {
  const long MaxProbeBytes=512L*1024*1024;
  [DllImport("ntdll.dll")]
  static extern int RtlDecompressBuffer(ushort format,byte[]destination,uint destinationLength,byte[]source,uint sourceLength,out uint finalLength);
  /// <summary>
  /// Does nothing when no measured callback was supplied, so callers can report phases without
  /// checking for one first.
  /// </summary>
  void Measure(string key,string label,double done=0,double totalWork=0){if(measured!=null)measured(new ScanWork(key,label,done,totalWork));}
  readonly RecoveryReader reader;
  readonly string folder;
  readonly string profile;
  readonly CancellationToken token;
  readonly Action<double,string> progress;
  Action<ScanWork> measured;
  StreamWriter log;StreamWriter index;
  /// <summary>
  /// completed sums the lengths of volumes already scanned, and total sums all volume lengths, with
  /// a minimum of 1 so Update never divides by zero.
  /// </summary>
  long completed;long total;int nextId;
  bool thorough;long salvageExpanded;int indexedChunks;
  Dictionary<long,OrphanRecord> orphanIndex;
  int upcaseProbes,upcaseMaps,videoComparisons;
  long aviComparedBytes;
  bool unnamedLimitReported;
  long transportCoveredUntil,transportWork;int transportAttempts;
  readonly HashSet<string> savedContiguous=new HashSet<string>();
  long oldFatCheckedBytes;
  readonly Dictionary<string,FolderNode> folders=new Dictionary<string,FolderNode>();
  readonly Dictionary<string,string> aliases=new Dictionary<string,string>();
  readonly HashSet<string> ambiguousFolders=new HashSet<string>();
  readonly List<FileLocation> locations=new List<FileLocation>();
  readonly HashSet<string> seen=new HashSet<string>();
  readonly RecordScanResult result=new RecordScanResult();
  readonly List<ContentHit> contentHits=new List<ContentHit>();
  readonly List<OrphanRecord> orphanRecords=new List<OrphanRecord>();
  readonly List<long> aviStarts=new List<long>();
  readonly List<long> aviIndexes=new List<long>();
  readonly List<long> movieStarts=new List<long>();
  readonly List<long> movieMetadata=new List<long>();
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
  MetadataRecovery(RecoveryReader r,string f,string p,CancellationToken t,Action<double,string> update){reader=r;folder=f;profile=p;token=t;progress=update;}
  static ushort U16(byte[] b,int p){return BitConverter.ToUInt16(b,p);}
  static uint U32(byte[] b,int p){return BitConverter.ToUInt32(b,p);}
  /// <summary>
  /// A value above long.MaxValue throws InvalidDataException rather than turning negative, and
  /// Discover catches this to drop a corrupt GPT header.
  /// </summary>
  static long U64(byte[] b,int p){ulong v=BitConverter.ToUInt64(b,p);if(v>long.MaxValue)throw new InvalidDataException();return(long)v;}
  /// <summary>
  /// True only for positive powers of two: 4096&amp;4095 is 0, while 0 and 6 fail.
  /// </summary>
  static bool Power(int n){return n>0&&(n&(n-1))==0;}
  static string Ascii(byte[] b,int p,int n){return Encoding.ASCII.GetString(b,p,n);}
  /// <summary>
  /// Rejects names that cannot be stored on disk: blank, "." or "..", over 255 chars, control
  /// chars, path separators, a colon, or 0xFFFF and 0xFFFD.
  /// </summary>
  static bool NameOK(string name){
   if(String.IsNullOrWhiteSpace(name)||name=="."||name==".."||name.Length>255)return false;
   return !name.Any(c=>c<32||c=='\\'||c=='/'||c==':'||c==0xFFFF||c==0xFFFD);
  }
  /// <summary>
  /// A 200-char name ending ".jpeg" is cut to 140 chars plus ".jpeg" (extension capped at 16
  /// chars). "con.txt" becomes "_con.txt", and a name that trims to nothing becomes "unnamed".
  /// </summary>
  static string SafeName(string name){
   string n=new string(name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray()).TrimEnd('.',' ');
   if(n.Length>160)n=n.Substring(0,140)+Path.GetExtension(n).Substring(0,Math.Min(16,Path.GetExtension(n).Length));
   if(Regex.IsMatch(n,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase))n="_"+n;
   return n.Length==0?"unnamed":n;
  }
  /// <summary>
  /// Matches the lowercased extension, without its dot, against the profile's list. A name with no
  /// extension gives "" and is rejected unless the profile is "All files", and any other profile
  /// name uses the document list.
  /// </summary>
  bool Wanted(string name){
   if(profile=="All files")return true;
   string x=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
   string s=profile=="Photos"?"jpg jpeg jpe mpo png tif tiff gif bmp heic heif jp2 cr2 cr3 crw nef nrw arw sr2 srf dng dcr pef orf rw2 raf mrw x3f psd psb":profile=="Videos"?"mp4 mov avi mkv mpg mpeg mts m2ts ts m2t 3gp 3g2 m4v wmv asf flv dv":"pdf doc docx docm xls xlsx xlsm ppt pptx pptm txt rtf csv odt ods odp zip";
   return s.Split(' ').Contains(x);
  }
  public static RecordScanResult Run(RecoverySource source,string folder,string profile,CancellationToken token,Action<double,string> progress,bool thorough=false,Action<ScanWork> measured=null){
   using(RecoveryReader reader=new RecoveryReader(source)){
    MetadataRecovery m=new MetadataRecovery(reader,folder,profile,token,progress);
    m.thorough=thorough;m.measured=measured;m.Measure("discover","Detecting filesystems");
    using(m.log=new StreamWriter(Path.Combine(folder,"records.log"),false,Encoding.UTF8))
    using(m.index=new StreamWriter(Path.Combine(folder,"records.tsv"),false,Encoding.UTF8)){
     // AutoFlush writes every line straight to disk, so both files stay current if the scan is
     // cancelled or throws.
     m.log.AutoFlush=m.index.AutoFlush=true;
     m.log.WriteLine("File record scan. Source opened read-only. Copies are unverified until inspected.");
     var vols=m.Discover();m.result.Volumes=vols.Count;
     m.total=Math.Max(1,vols.Sum(v=>v.Length));
     // A volume that is not NTFS or exFAT and has no Ext data goes to the FAT scanner. completed
     // advances by the whole volume length after each scan.
     foreach(var v in vols){token.ThrowIfCancellationRequested();m.log.WriteLine(v.Kind+" at byte "+v.Start+", length "+v.Length+", cluster "+v.Cluster+", boot read at "+v.BootAt);if(v.Kind=="NTFS")m.ScanNtfs(v);else if(v.Kind=="exFAT")m.ScanExfat(v);else if(v.Ext!=null)m.ScanExt(v);else m.ScanFat(v);m.completed+=v.Length;}
     m.Measure("folders","Resolving file names and folders");m.ResolveFolders();
     // The finally block counts files added by the advanced scan even when it is cancelled
     // partway.
     if(thorough){int before=m.result.Files;try{m.AdvancedScan(vols);}finally{m.result.AdvancedFiles+=m.result.Files-before;}}
     m.log.WriteLine(m.result.Summary);return m.result;
    }
   }
  }
  /// <summary>
  /// Thorough runs map this phase onto 10–50%, others onto 0–100%. At half of total, a thorough run
  /// reports 10+40*0.5=30.
  /// </summary>
  void Update(long offset,string message){token.ThrowIfCancellationRequested();Measure("records","File-record search",completed+offset,total);if(progress!=null)progress((thorough?10:0)+(thorough?40.0:100.0)*(completed+offset)/total,message);}
  List<Volume> Discover(){
   // Candidate start offset mapped to its length. Offset 0 covers the whole device.
   var c=new Dictionary<long,long>();c[0]=reader.Length;
   // 1 MiB and 63*512 are the usual starts of a first partition.
   foreach(long x in new long[]{1048576,32256})if(x+512<=reader.Length)c[x]=reader.Length-x;
   var b=reader.Read(0,512);
   // Four MBR entries of 16 bytes start at 446. The start LBA is at +8 and the sector count at
   // +12, both in 512-byte sectors.
   if(U16(b,510)==0xAA55)for(int i=0;i<4;i++){int o=446+i*16;long off=U32(b,o+8)*512L,len=U32(b,o+12)*512L;if(off>0&&len>0&&off<=reader.Length-len)c[off]=len;}
   // The GPT header sits at LBA 1, so it is tried at 512 and at 4096 for both sector sizes.
   foreach(int ss in new[]{512,4096}){if(reader.Length<ss*3)continue;var h=reader.Read(ss,ss);
    if(Ascii(h,0,8)!="EFI PART")continue;
    // Reads the array LBA (72), the entry count (capped at 128) and the entry size (128–4096). The
    // header is skipped if the array would run past the device.
    try{long array=checked(U64(h,72)*ss);int count=(int)Math.Min(128u,U32(h,80));uint size=U32(h,84);if(size<128||size>4096||array<0||array>reader.Length-count*(long)size)continue;
     // An all-zero type GUID marks an empty entry. The last LBA at 40 is inclusive, hence the +1.
     for(int i=0;i<count;i++){var e=reader.Read(array+i*size,128);if(e.Take(16).All(x=>x==0))continue;long off=checked(U64(e,32)*ss),end=checked((U64(e,40)+1)*ss);if(off>0&&end>off&&end<=reader.Length)c[off]=end-off;}}
    catch(OverflowException){}catch(InvalidDataException){}}
   // Sweeps up to 16 MiB, rounded down to whole sectors, for boot sectors that carry the 55 AA
   // signature and a filesystem label.
   int prefix=(int)Math.Min(reader.Length/512*512,16777216);var first=reader.Read(0,prefix);
   for(int o=0;o+512<=first.Length;o+=512)if(first[o+510]==0x55&&first[o+511]==0xAA&&(Ascii(first,o+3,8)=="NTFS    "||Ascii(first,o+3,8)=="EXFAT   "||Ascii(first,o+54,5)=="FAT16"||Ascii(first,o+54,5)=="FAT12"||Ascii(first,o+82,5)=="FAT32")&&!c.ContainsKey(o))c[o]=reader.Length-o;
   var parsed=new List<Volume>();
   foreach(var pair in c.OrderBy(x=>x.Key)){
    token.ThrowIfCancellationRequested();
    // Offsets are visited in ascending order, so any candidate that falls inside an already
    // accepted volume is skipped. The check below also rejects a volume that overlaps an accepted
    // one.
    // The sector just after an NTFS volume holds its backup boot sector, which belongs to it.
    if(parsed.Any(v=>pair.Key>=v.Start&&pair.Key<v.Start+v.Length+(v.Kind=="NTFS"?v.Sector:0)))continue;
    // An ext superblock lies 1024 bytes into the volume.
    var found=Boot(pair.Key,pair.Key,pair.Value)??ExtVolume(pair.Key+1024,pair.Key,pair.Value);
    // When the primary boot sector fails, this tries the backup copy: sector 6 for FAT32 and
    // sector 12 for exFAT, with 512- and 4096-byte sectors. A match is only accepted when the kind
    // agrees with the sector number, so a stray sector can't pass as the wrong backup.
    if(found==null)foreach(int ss in new[]{512,4096}){foreach(int sector in new[]{6,12}){long offset=pair.Key+sector*ss;if(offset+512<=reader.Length){var backup=Boot(pair.Key,offset,pair.Value);if(backup!=null&&((sector==12&&backup.Kind=="exFAT")||(sector==6&&backup.Kind=="FAT32"))){found=backup;break;}}}if(found!=null)break;}
    // NTFS keeps its backup boot sector in the volume's last sector. A match here is only taken if
    // HasNtfsRecord finds a valid MFT record through it.
    if(found==null)foreach(int ss in new[]{512,4096}){long backupAt=pair.Key+pair.Value-ss;if(backupAt>=pair.Key&&backupAt<=reader.Length-512){var backup=Boot(pair.Key,backupAt,pair.Value);if(backup!=null&&backup.Kind=="NTFS"&&HasNtfsRecord(backup)){found=backup;break;}}}
    if(found!=null&&!parsed.Any(v=>found.Start<v.Start+v.Length&&v.Start<found.Start+found.Length))parsed.Add(found);}
   if(thorough)SearchLostVolumes(parsed);
   return parsed;
  }
  /// <summary>
  /// Tries the $MFT cluster (48), then the $MFTMirr cluster (56). A record passes if it starts with
  /// "FILE" and the fixup array fits the first sector and the used size. The count must equal
  /// sectors+1 (1024-byte record: 3), the allocated size must equal RecordSize, and each sector's
  /// last two bytes must match the sequence number.
  /// </summary>
  bool HasNtfsRecord(Volume v){var b=reader.Read(v.BootAt,512);foreach(int field in new[]{48,56}){long mft;try{mft=checked(v.Start+U64(b,field)*v.Cluster);}catch(OverflowException){continue;}if(mft<v.Start||mft>v.Start+v.Length-v.RecordSize)continue;var r=reader.Read(mft,v.RecordSize);if(Ascii(r,0,4)!="FILE")continue;int us=U16(r,4),usn=U16(r,6),used=U16(r,20);if(us<42||usn!=v.RecordSize/512+1||us+usn*2>510||us+usn*2>used||used>=v.RecordSize||U32(r,28)!=v.RecordSize)continue;bool valid=true;for(int i=1;i<usn;i++)if(U16(r,i*512-2)!=U16(r,us)){valid=false;break;}if(valid)return true;}return false;}
 }
}
