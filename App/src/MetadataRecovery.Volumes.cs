/*
 * Scans a raw source for FAT, exFAT, NTFS and ext filesystems, including ones known only from a
 * backup boot sector, and validates boot-sector fields into Volume descriptors. FAT and exFAT
 * cluster chains become byte extents, exFAT directory entry sets and NTFS file records are
 * searched directly, and recovered files are streamed through a temporary file into numbered
 * workspace folders, with one index line each. Directory scans fill the shared folders, aliases
 * and ambiguousFolders maps, and Save fills locations. ResolveFolders therefore has to run after
 * the scans to emit the verified paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace AlleZa
{
 public sealed partial class MetadataRecovery
 {
  /// <summary>
  /// Adds a candidate only once and, for NTFS, only when a file record can be found for it.
  /// </summary>
  void AddLostVolume(List<Volume> volumes,Volume candidate)
  {
   // A volume found through both its primary and its backup boot sector gives equal Start, Kind,
   // Length, Cluster and Data, so only the first one is kept.
   if(candidate==null||volumes.Any(v=>v.Start==candidate.Start&&v.Kind==candidate.Kind&&v.Length==candidate.Length&&v.Cluster==candidate.Cluster&&v.Data==candidate.Data)) return;
   if(candidate.Kind=="NTFS"&&!HasNtfsRecord(candidate)) return;
   // Past 128 candidates the whole search stops with an error; the extra candidate is not silently
   // dropped.
   if(volumes.Count>=128) throw new IOException("More than 128 candidate filesystems were found. The record search stopped to avoid an unbounded scan. Review the log.");
   volumes.Add(candidate); log.WriteLine("Additional filesystem: "+candidate.Kind+" starts at byte "+candidate.Start+"; boot at "+candidate.BootAt+". This is a candidate, not a repaired partition.");
  }
  void SearchLostVolumes(List<Volume> volumes)
  {
   // Works in 4 MiB chunks; the final chunk is shorter, and a source under 512 bytes is never
   // read.
   for(long p=0;p<=reader.Length-512;p+=4194304)
   {
    token.ThrowIfCancellationRequested();Measure("lost-filesystems","Searching for lost filesystems",p,reader.Length);
    // The lost-filesystem pass reports only the first 10 percent of overall progress.
    if(progress!=null)progress(10.0*p/reader.Length,"Searching the whole source for lost filesystems");
    byte[] b=reader.Read(p,(int)Math.Min(4194304L,reader.Length-p));
    for(int i=0;i+512<=b.Length;i+=512)
    {
     // Each 512-byte step is also tested for the ext superblock signature (0xEF53 at offset 56),
     // before the boot-signature check, because that superblock carries no 0x55AA marker.
     if(U16(b,i+56)==0xef53)AddLostVolume(volumes,ExtVolume(p+i,null,long.MaxValue));
     if(b[i+510]!=0x55||b[i+511]!=0xaa)continue;
     string oem=Ascii(b,i+3,8);bool ntfs=oem=="NTFS    ",exfat=oem=="EXFAT   ",fat32=Ascii(b,i+82,5)=="FAT32",fat16=Ascii(b,i+54,5)=="FAT16"||Ascii(b,i+54,5)=="FAT12";
     if(!ntfs&&!exfat&&!fat32&&!fat16)continue;token.ThrowIfCancellationRequested();long at=p+i;
     try{
      // exFAT stores bytes per sector as a shift at offset 108, so 9 gives 512 and 12 gives 4096.
      // The other types read it from offset 11, and anything that is not a power of two between
      // 512 and 4096 is skipped.
      int sector=exfat?(b[i+108]>=9&&b[i+108]<=12?1<<b[i+108]:0):U16(b,i+11);if(sector<512||sector>4096||!Power(sector))continue;
      // A backup boot sector is recognised
      // when the hidden-sector (FAT32) or partition-offset (exFAT) field puts the start exactly
      // "copies" sectors earlier. For example, 2048 hidden sectors of 512 bytes with a FAT32
      // backup at sector 6 gives declared 1048576 and at 1051648.
      long declared=exfat?checked(U64(b,i+64)*sector):U32(b,i+28)*sector;int copies=exfat?12:fat32?U16(b,i+50):0;bool mirror=copies>0&&declared>=0&&declared<at&&at-declared==(long)copies*sector;
      // For a backup, the volume is placed at the declared start while the boot fields are still
      // read from the backup copy at `at`.
      if(mirror)AddLostVolume(volumes,Boot(declared,at,reader.Length-declared));else AddLostVolume(volumes,Boot(at,at,reader.Length-at));
      if(!ntfs)continue;long bootSector=U64(b,i+40);var candidates=new List<Volume>();foreach(long start in new long[]{checked(at-bootSector*sector),checked(at-(bootSector-1)*sector)})
      {if(start<0||start>=at)continue;Volume partition=Boot(start,at,reader.Length-start);if(partition!=null&&partition.Kind=="NTFS"&&HasNtfsRecord(partition))candidates.Add(partition);}
      // A start matching the hidden-sector value wins. Otherwise a single valid start is accepted,
      // and two valid starts are only logged.
      var preferred=candidates.FirstOrDefault(v=>v.Start==declared);if(preferred!=null)AddLostVolume(volumes,preferred);else if(candidates.Count==1)AddLostVolume(volumes,candidates[0]);else if(candidates.Count>1)log.WriteLine("Ambiguous NTFS backup at byte "+at+": multiple possible starts. Skipped rather than guessing data locations.");
     }catch(OverflowException){result.Rejected++;}catch(InvalidDataException){result.Rejected++;}
    }
   }
  }
  /// <summary>
  /// Parses the boot sector at bootAt as a volume starting at start, and returns null on any failed
  /// check or overflow. For FAT, the width comes from the cluster count: fewer than 4085 clusters
  /// is FAT12, fewer than 65525 is FAT16, and anything larger is FAT32.
  /// </summary>
  Volume Boot(long start,long bootAt,long available)
  {
   // The two bytes at 510 read as 0xAA55 are the 0x55, 0xAA boot signature.
   try{byte[] b=reader.Read(bootAt,512);if(U16(b,510)!=0xaa55)return null;var v=new Volume{Start=start,BootAt=bootAt};string oem=Ascii(b,3,8);
   // exFAT requires a sector shift of 9–12, a cluster shift that keeps the two shifts summed at or
   // below 25 (32 MiB clusters), one or two FATs, and bytes 11–63 all zero.
   if(oem=="EXFAT   "){if(b[108]<9||b[108]>12||b[109]>25-b[108]||b[110]<1||b[110]>2||b.Skip(11).Take(53).Any(x=>x!=0))return null;
    v.Kind="exFAT";v.Sector=1<<b[108];v.Cluster=v.Sector<<b[109];v.Length=checked(U64(b,72)*v.Sector);long rel=U32(b,80),len=U32(b,84),heap=U32(b,88);v.Clusters=U32(b,92);v.Bits=32;v.Root=U32(b,96);
    // When the volume-flags bit 0 is set and there are two FATs, the second FAT is used. For
    // example, FAT offset 2048, length 1024 and 512-byte sectors put Fat at start+1,572,864. The
    // cluster heap must also fit inside the volume length.
    if(rel<24||len==0||v.Clusters<1||v.Clusters>4294967285L||len*v.Sector<(v.Clusters+2)*4||heap<rel+len*b[110])return null;v.Fat=start+(rel+((U16(b,106)&1)!=0&&b[110]==2?len:0))*v.Sector;v.Data=start+heap*v.Sector;if(v.Data-start+v.Clusters*v.Cluster>v.Length)return null;
    // This checks the exFAT boot-region checksum: a rotate-right-and-add over the first 11
    // sectors, skipping bytes 106, 107 and 112, which must equal every 4-byte word of the twelfth
    // sector.
    if(bootAt>reader.Length-12L*v.Sector)return null;byte[] tail=reader.Read(bootAt,12*v.Sector);uint sum=0;for(int k=0;k<11*v.Sector;k++)if(k!=106&&k!=107&&k!=112)sum=(uint)((sum&1)!=0?0x80000000:0)+(sum>>1)+tail[k];for(int k=11*v.Sector;k<tail.Length;k+=4)if(U32(tail,k)!=sum)return null;
    }
   else{v.Sector=U16(b,11);int spc=b[13];if(!Power(v.Sector)||v.Sector<512||v.Sector>4096||!Power(spc)||spc>128)return null;v.Cluster=v.Sector*spc;if(oem=="NTFS    "){v.Kind="NTFS";v.Length=checked(U64(b,40)*v.Sector);v.Clusters=v.Length/v.Cluster;int rec=(sbyte)b[64];v.RecordSize=rec<0&&rec>=-16?1<<-rec:rec>0?rec*v.Cluster:0;if(v.RecordSize<512||v.RecordSize>65536||!Power(v.RecordSize)||U64(b,48)>=v.Clusters||U64(b,56)>=v.Clusters)return null;}
      else{long total=U16(b,19);if(total==0)total=U32(b,32);long reserved=U16(b,14),copies=b[16],fatSectors=U16(b,22),rootEntries=U16(b,17);if(fatSectors==0)fatSectors=U32(b,36);if(reserved<1||copies<1||copies>2||fatSectors<1||total<1)return null;long rootSectors=(rootEntries*32+v.Sector-1)/v.Sector,data=reserved+copies*fatSectors+rootSectors;v.Clusters=(total-data)/spc;if(v.Clusters<1||v.Clusters>268435445)return null;v.Bits=v.Clusters<4085?12:v.Clusters<65525?16:32;v.Kind="FAT"+v.Bits;if(v.Bits==32){if(rootEntries!=0||U16(b,22)!=0||U16(b,42)!=0)return null;}if(v.Bits!=32){if(rootEntries==0||U16(b,22)==0)return null;}if(fatSectors*v.Sector<((v.Clusters+2)*v.Bits+7)/8)return null;v.Length=checked(total*v.Sector);v.Fat=start+reserved*v.Sector;if(copies==2){if(v.Bits!=32||(U16(b,40)&0x80)==0)v.MirrorFat=v.Fat+fatSectors*v.Sector;}if(v.Bits==32&&(U16(b,40)&0x80)!=0){int active=U16(b,40)&15;if(active>=copies)return null;v.Fat+=active*fatSectors*v.Sector;}v.Data=start+data*v.Sector;v.Root=v.Bits!=32?start+((reserved+copies*fatSectors)*v.Sector):U32(b,44);v.RootLength=rootEntries*32;}}
   // Whatever the type, the volume must be at least 512 bytes, fit in the bytes available after
   // its start, and end inside the source.
   if(v.Length<512||v.Length>available||v.Start>reader.Length-v.Length)return null;return v;}catch(OverflowException){return null;}catch(InvalidDataException){return null;}
  }
  /// <summary>
  /// Data clusters are numbered from 2, so cluster 5 with 4096-byte clusters lies at Data+12288.
  /// Numbers beyond the count, or in the reserved FAT range, throw InvalidDataException.
  /// </summary>
  long ClusterAt(Volume v,long cluster){if(cluster<2||cluster>=v.Clusters+2||(v.Kind!="exFAT"&&cluster>=(v.Bits==12?0xff0:v.Bits==16?0xfff0:0xffffff0)))throw new InvalidDataException();return checked(v.Data+(cluster-2)*v.Cluster);}
  long Next(Volume v,long cluster){return NextAt(v,cluster,v.Fat);}
  /// <summary>
  /// FAT12 entries take 1.5 bytes. Cluster 3 is read at FAT offset 4, and because it is odd the
  /// value is shifted right by 4; even clusters keep the low 12 bits. FAT32 masks off the top four
  /// bits, while exFAT uses all 32.
  /// </summary>
  long NextAt(Volume v,long cluster,long fat){ClusterAt(v,cluster);if(v.Bits==12){byte[] b=reader.Read(fat+cluster+cluster/2,2);return (cluster&1)==0?U16(b,0)&0xfff:U16(b,0)>>4;}byte[] c=reader.Read(fat+cluster*(v.Bits/8),v.Bits/8);return v.Bits==16?U16(c,0):v.Kind=="exFAT"?U32(c,0):U32(c,0)&0xfffffff;}
  /// <summary>
  /// These are the end-of-chain thresholds for each entry width.
  /// </summary>
  bool Eof(Volume v,long cluster){return cluster>=(v.Bits==12?0xff8:v.Bits==16?0xfff8:v.Kind=="exFAT"?0xfffffff8:0xffffff8);}
  List<Extent> Chain(Volume v,long cluster,long length,bool contiguous){return ChainAt(v,cluster,length,contiguous,v.Fat,false);}
  /// <summary>
  /// Returns the byte extents covering length bytes from a first cluster, or null if the chain is
  /// invalid or too short.
  /// </summary>
  List<Extent> ChainAt(Volume v,long cluster,long length,bool contiguous,long fat,bool requireEnd)
  {
   // Contiguous files (the exFAT no-FAT-chain case) are a single extent, which must end inside the
   // cluster heap.
   var list=new List<Extent>();if(length<0||length>v.Length)return null;if(length==0)return list;if(contiguous){long start=ClusterAt(v,cluster);if(length>v.Data+v.Clusters*v.Cluster-start)return null;list.Add(new Extent{Offset=start,Length=length});return list;}
   // Adjacent clusters merge into one extent. A repeated cluster or more than 1,048,576 clusters
   // gives null. For example, 10000 bytes with 4096-byte clusters gives parts of 4096, 4096 and
   // 1808 bytes.
   long left=length;var seen=new HashSet<long>();while(left>0){token.ThrowIfCancellationRequested();if(seen.Count>=1048576||!seen.Add(cluster))return null;long offset=ClusterAt(v,cluster),add=Math.Min(left,v.Cluster);if(list.Count>0&&list[list.Count-1].Offset+list[list.Count-1].Length==offset)list[list.Count-1].Length+=add;else list.Add(new Extent{Offset=offset,Length=add});left-=add;if(left==0)break;cluster=NextAt(v,cluster,fat);if(cluster<2||Eof(v,cluster))return null;}
   // With requireEnd, the FAT entry after the last used cluster must be an end-of-chain mark.
   if(requireEnd&&!Eof(v,NextAt(v,cluster,fat)))return null;return list;
  }
  /// <summary>Namespaces folder keys by filesystem so separate partitions cannot share one key.</summary>
  string FolderKey(Volume v,ulong clusterOrReference){return v.Kind+":"+v.Start+":"+clusterOrReference;}
  string Prefix(Volume v){return v.Kind+"-volume-"+v.Start;}
  /// <summary>
  /// When two different registrations arrive for one key, the key is marked ambiguous for good; a
  /// registration identical to the existing one changes nothing.
  /// </summary>
  void RegisterFolder(string key,FolderNode node)
  {
   if(ambiguousFolders.Contains(key))return;FolderNode existing;
   if(folders.TryGetValue(key,out existing)){if(existing.Name!=node.Name||existing.Parent!=node.Parent||existing.Root!=node.Root){folders.Remove(key);ambiguousFolders.Add(key);return;}}
   folders[key]=node;
  }
  /// <summary>Emits only fully verified paths; ambiguous parents and missing ancestors never produce directories.</summary>
  void ResolveFolders()
  {
   // For each saved file, the parent chain is followed up toward a root folder node.
   foreach(var item in locations)
   {
    var parts=new List<string>();var ancestors=new HashSet<string>();string current=item.Parent;bool complete=false;
    // The walk stops after 128 ancestors or on a repeated key, so loops end it.
    while(current!=null&&ancestors.Count<128&&ancestors.Add(current))
    {
     // An alias maps a directory's later cluster to the key of its first cluster, which is where
     // the folder node is registered.
     if(ambiguousFolders.Contains(current))break;string alternate;if(aliases.TryGetValue(current,out alternate)){if(ambiguousFolders.Contains(alternate))break;current=alternate;}FolderNode node;
     if(!folders.TryGetValue(current,out node))break;
     // A path counts only when it reaches a root node. Missing nodes or bad names discard it.
     if(node.Root){complete=true;break;}if(!NameOK(node.Name))break;parts.Add(SafeName(node.Name));current=node.Parent;
    }
    // The index line holds the directory, the relative path and the volume-prefixed path, both
    // Base64 of UTF-8, plus state and method.
    if(!complete)continue;parts.Reverse();parts.Add(SafeName(item.Name));string volumePath=item.Prefix+"\\"+string.Join("\\",parts);
    index.WriteLine(item.Directory+"\t"+Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\\",parts)))+"\t"+item.State+"\t"+Convert.ToBase64String(Encoding.UTF8.GetBytes(volumePath))+"\t"+item.Method);
   }
  }
  /// <summary>
  /// Maps every cluster of a directory to the directory's first-cluster key, because an entry's
  /// parent key is the cluster it was found in.
  /// </summary>
  void RegisterClusters(Volume v,long first,List<Extent> runs)
  {
   if(runs==null)return;string key=FolderKey(v,(ulong)first);int visited=0;
   // At most 65536 clusters are visited, counted across all runs together.
   foreach(Extent e in runs) for(long c=e.Offset;c<e.Offset+e.Length&&visited<65536;visited++,c+=v.Cluster)
   {
    // Byte offsets turn back into cluster numbers, the inverse of ClusterAt.
    string child=FolderKey(v,(ulong)((c-v.Data)/v.Cluster+2));string old;
    // A cluster claimed by two directories becomes ambiguous and loses its alias.
    if(aliases.TryGetValue(child,out old)&&old!=key){ambiguousFolders.Add(child);aliases.Remove(child);}else if(!ambiguousFolders.Contains(child))aliases[child]=key;
   }
  }
  void Save(string name,string location,string state,long length,List<Extent> extents,byte[] resident,string key,string parent=null,string prefix=null,string method="File records",int compressionUnit=0)
  {
   // Rejected names, unwanted names and keys already saved are skipped silently.
   if(!NameOK(name)||!Wanted(name)||!seen.Add(key))return;
   // Unless the data is resident, the extents must cover the full length.
   if(length<0||length>reader.Length||(resident==null&&(extents==null||extents.Sum(e=>e.Length)<length))){result.Rejected++;return;}
   token.ThrowIfCancellationRequested();Safety.RejectReparsePoints(folder);
   // The destination must have the file length plus 256 MiB free.
   if(new DriveInfo(Safety.VolumeRoot(folder)).AvailableFreeSpace<length+256L*1024*1024)throw new IOException("The scan workspace cannot hold the next file. Choose a larger destination.");
   // Paths stay within 240 characters, so a 60-character directory leaves 179 for the name.
   string directory=Path.Combine(folder,"named."+(++nextId));Directory.CreateDirectory(directory);string safeName=SafeName(name);int maxName=240-directory.Length-1;
   if(maxName<24)throw new IOException("Choose a shorter workspace folder path, for example C:\\Recovery.");
   // Truncation keeps up to 16 characters of the extension.
   if(safeName.Length>maxName){string extension=Path.GetExtension(safeName);if(extension.Length>16)extension=extension.Substring(0,16);safeName=safeName.Substring(0,maxName-extension.Length)+extension;}
   // Data goes first to a uniquely named .partial file, and only a complete copy is moved into
   // place.
   string path=Path.Combine(directory,safeName),temporary=Path.Combine(folder,".record-"+Guid.NewGuid().ToString("N")+".partial");
   bool hasData=false;
   try
   {
    using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024))
    {
     // Zero extents are written as zeros without reading the source, and they do not count toward
     // hasData.
     if(resident!=null){hasData=ContentInspector.HasData(resident,resident.Length);output.Write(resident,0,resident.Length);}
     else if(compressionUnit!=0){hasData=WriteCompressed(output,extents,length,compressionUnit);}
     else{long left=length;foreach(var e in extents){long done=0,total=Math.Min(left,e.Length);while(done<total){token.ThrowIfCancellationRequested();int n=(int)Math.Min(1024*1024,total-done);var b=e.Zero?new byte[n]:reader.Read(e.Offset+done,n);if(!hasData&&!e.Zero)hasData=ContentInspector.HasData(b,n);output.Write(b,0,n);done+=n;}left-=total;if(left==0)break;}}
     // Flush(true) pushes the data to disk before the move.
     output.Flush(true);
    }
    token.ThrowIfCancellationRequested();File.Move(temporary,path);result.Files++;
    // A non-empty copy with no content detected gets the all-zero state, which is what the index
    // records.
    if(length>0&&!hasData){state="All-zero contents · no original media content is present in this copy";result.AllZeroFiles++;}
    // Single-extent, uncompressed saves are remembered by offset and length in savedContiguous.
    if(compressionUnit==0&&extents!=null&&extents.Count==1&&!extents[0].Zero)savedContiguous.Add(extents[0].Offset+":"+length);
    // The fourth column is empty here; ResolveFolders writes a separate line for the volume path.
    index.WriteLine(Path.GetFileName(directory)+"\t"+Convert.ToBase64String(Encoding.UTF8.GetBytes(location))+"\t"+state+"\t\t"+method);
    // A file joins path resolution only when a parent key is given.
    if(parent!=null)locations.Add(new FileLocation{Directory=Path.GetFileName(directory),Name=name,Parent=parent,Prefix=prefix,Location=location,State=state,Method=method});
   }
   finally { if(File.Exists(temporary))File.Delete(temporary); }
  }
  void ScanExfat(Volume v)
  {
   // Every cluster of the root directory's chain (up to 65536) is aliased to the root node.
   string rootKey=FolderKey(v,(ulong)v.Root);folders[rootKey]=new FolderNode{Root=true};
   long current=v.Root;var rootVisited=new HashSet<long>();while(current>=2&&current<v.Clusters+2&&rootVisited.Count<65536&&rootVisited.Add(current)){aliases[FolderKey(v,(ulong)current)]=rootKey;current=Next(v,current);if(Eof(v,current))break;}
   long area=v.Data+v.Clusters*v.Cluster;for(long p=v.Data;p<area;p+=4194304)
   {
    // Each chunk is read with up to 8192 extra bytes, so an entry set starting near the chunk end
    // is still whole.
    Update(p-v.Start,"Searching exFAT file records");int n=(int)Math.Min(4194304L,area-p);byte[] b=reader.Read(p,(int)Math.Min(n+8192L,area-p));
    for(int o=0;o<n;o+=32)
    {
     // 0x85 marks a file entry in use and 0x05 a deleted one. Sets of 2 to 18 secondary entries
     // are accepted.
     if(b[o]!=0x85&&b[o]!=0x05)continue;int secondary=b[o+1],bytes=(secondary+1)*32;if(secondary<2||secondary>18||o+bytes>b.Length)continue;bool deleted=b[o]==0x05;int s=o+32;
     // The stream-extension entry must match the file entry's in-use state, have
     // AllocationPossible set and its reserved flag bits clear.
     if((b[s]&0x7f)!=0x40||((b[s]&0x80)==0)!=deleted||(b[s+1]&0xfc)!=0||(b[s+1]&1)==0)continue;
     // Name entries hold 15 characters each, so a 20-character name needs secondary count 3.
     bool directory=(U16(b,o+4)&0x10)!=0;int nameLength=b[s+3];if(nameLength==0||secondary!=1+(nameLength+14)/15)continue;
     // For deleted sets, the in-use bit is restored on every entry type before summing, so the set
     // checksum still matches; bytes 2–3 hold the checksum itself.
     ushort expected=0;for(int q=0;q<bytes;q++)if(q!=2&&q!=3){byte x=b[o+q];if(deleted&&q%32==0)x|=0x80;expected=(ushort)(((expected&1)!=0?0x8000:0)+(expected>>1)+x);}if(expected!=U16(b,o+2)){result.Rejected++;continue;}
     // Name entries (0x41) must share the set's deleted state.
     var name=new StringBuilder();bool ok=true;for(int q=2;q<=secondary;q++){int e=o+q*32;if((b[e]&0x7f)!=0x41||((b[e]&0x80)==0)!=deleted){ok=false;break;}name.Append(Encoding.Unicode.GetString(b,e+2,Math.Min(15,nameLength-name.Length)*2));}if(!ok||!NameOK(name.ToString()))continue;
     // Files whose valid data length differs from their length are counted as unsupported. Flag
     // bit 1 selects a contiguous chain.
     try{long length=U64(b,s+24),valid=U64(b,s+8),first=U32(b,s+20);if(valid!=length){result.Unsupported++;continue;}var runs=Chain(v,first,length,(b[s+1]&2)!=0);string parent=FolderKey(v,(ulong)((p+o-v.Data)/v.Cluster+2));
      // The root is never registered again, and only directories whose chain is valid supply
      // aliases.
      if(directory){if(first!=v.Root&&first>=2&&first<v.Clusters+2&&runs!=null){RegisterFolder(FolderKey(v,(ulong)first),new FolderNode{Name=name.ToString(),Parent=parent});RegisterClusters(v,first,runs);}}
      else Save(name.ToString(),"exFAT / "+name+" (folder unknown)",(deleted?"Deleted record":"Surviving record")+" · check contents",length,runs,null,"ex:"+v.Start+":"+first+":"+name+":"+length,parent,Prefix(v));
     }catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}
    }
   }
  }
  void ScanNtfs(Volume v)
  {
   // All per-volume NTFS state is reset before each volume.
   ntLogStreams.Clear();survivingNtIds.Clear();unnamedNtRecords.Clear();journalStreams.Clear();journalHints.Clear();ntLocationReferences.Clear();unnamedReferences.Clear();ambiguousUnnamed.Clear();unnamedLimitReported=false;
   var ids=new Dictionary<ulong,long>();var linkVisited=new HashSet<ulong>();var linked=new List<long>();
   for(long p=v.Start;p<v.Start+v.Length;p+=4194304)
   {
    // Each chunk is read with an extra record's worth of bytes, so a record crossing the chunk end
    // is complete.
    Update(p-v.Start,"Searching NTFS file records");int n=(int)Math.Min(4194304L,v.Start+v.Length-p);byte[] b=reader.Read(p,(int)Math.Min(n+v.RecordSize,v.Start+v.Length-p));
    // Records are looked for at every 512-byte step and copied out, since record size may differ
    // from the step.
    for(int o=0;o+v.RecordSize<=b.Length&&o<n;o+=512) if(b[o]==(byte)'F'&&b[o+1]==(byte)'I'&&b[o+2]==(byte)'L'&&b[o+3]==(byte)'E'){byte[] r=new byte[v.RecordSize];Buffer.BlockCopy(b,o,r,0,r.Length);
     // When record parsing throws InvalidDataException, salvage is tried before counting the
     // record as rejected.
     try{if(!IndexLinkedRecord(v,r,p+o,ids,linkVisited,linked))NtfsRecord(v,r,p+o,null,null,true);}catch(InvalidDataException){try{if(!SalvageNtRecord(v,r,p+o))result.Rejected++;}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}}catch(OverflowException){result.Rejected++;}
    }
   }
   // Linked records are recovered only after all records are indexed, so the ids map is complete.
   foreach(long offset in linked){token.ThrowIfCancellationRequested();try{RecoverLinkedRecord(v,offset,ids,linkVisited);}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}}
   FinishNtfsSalvage(v);FinishNtLog(v);
  }
 }
}
