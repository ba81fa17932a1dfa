/*
 * Finds filesystems anywhere in a raw source, walks their cluster chains, and copies out the files
 * whose records it finds. SearchLostVolumes scans every 512-byte slot and passes boot-sector hits
 * to Boot, which checks the on-disk fields and turns them into a Volume. ScanExfat and ScanNtfs
 * then read the volume's records, following chains through ClusterAt, NextAt and ChainAt, and send
 * each file to Save. Save writes the data and an index line, and keeps file locations so that
 * ResolveFolders can later rebuild paths from the folders, aliases and ambiguousFolders tables
 * filled during the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlleZa {
    public sealed partial class MetadataRecovery {
        /// <summary>
        /// A candidate is dropped when it is null or matches an existing entry on start, kind,
        /// length, cluster size and data offset, so one volume seen through both its primary and
        /// backup boot sector is added only once.
        /// </summary>
        private void AddLostVolume(List<Volume> volumes, Volume candidate){
            if(candidate==null||volumes.Any(v=>v.Start==candidate.Start&&v.Kind==candidate.Kind&&v.Length==candidate.Length&&v.Cluster==candidate.Cluster&&v.Data==candidate.Data))return;
            if(candidate.Kind=="NTFS"&&!HasNtfsRecord(candidate))return;
            // The cap is checked only after the duplicate and NTFS checks, so only new, accepted
            // candidates count towards it.
            if(volumes.Count>=128)throw new IOException("More than 128 candidate filesystems were found. The record search stopped to avoid an unbounded scan. Review the log.");
            volumes.Add(candidate);
            log.WriteLine("Additional filesystem: "+candidate.Kind+" starts at byte "+candidate.Start+"; boot at "+candidate.BootAt+". This is a candidate, not a repaired partition.");
        }
        private void SearchLostVolumes(List<Volume> volumes){
            // Chunks are 4 MiB, a multiple of 512, so every slot examined stays aligned to 512
            // bytes from the start of the source.
            long chunkSize=4L<<20;
            for(long start=0;start<=reader.Length-512;start+=chunkSize){
                token.ThrowIfCancellationRequested();Measure("lost-filesystems","Searching for lost filesystems",start,reader.Length);
                if(progress!=null)progress(10.0*start/reader.Length,"Searching the whole source for lost filesystems");
                var chunk=reader.Read(start,(int)Math.Min(chunkSize,reader.Length-start));
                for(int o=0;o+512<=chunk.Length;o+=512){
                    // A value at offset 56 is enough to ask ExtVolume for a candidate, and this
                    // runs before the trailer check below, so these slots need no 0x55 0xAA
                    // trailer.
                    if(U16(chunk,o+56)==0xef53)AddLostVolume(volumes,ExtVolume(start+o));
                    if(chunk[o+510]!=0x55||chunk[o+511]!=0xaa)continue;
                    string fs=Ascii(chunk,o+3,8);bool ntfs=fs=="NTFS    ",exfat=fs=="EXFAT   ";
                    bool fat32=Ascii(chunk,o+82,5)=="FAT32",fat16=Ascii(chunk,o+54,5)=="FAT16"||Ascii(chunk,o+54,5)=="FAT12";
                    if(!ntfs&&!exfat&&!fat32&&!fat16)continue;token.ThrowIfCancellationRequested();
                    long bootAt=start+o;
                    try{
                        // For exFAT the byte at 108 is a power-of-two shift, so 9 gives 512 and 12
                        // gives 4096, and anything outside that range yields 0. The other formats
                        // store bytes per sector directly at offset 11.
                        int sector=exfat?(chunk[o+108]>=9&&chunk[o+108]<=12?1<<chunk[o+108]:0):U16(chunk,o+11);
                        if(sector<512||sector>4096||!Power(sector))continue;
                        // This is the volume start the boot sector declares: a sector count at 64
                        // (exFAT) or 28 (others), times the sector size.
                        long declared=exfat?checked(U64(chunk,o+64)*sector):U32(chunk,o+28)*sector;
                        int backup=exfat?12:(fat32?U16(chunk,o+50):0);
                        // The hit is treated as a backup copy when it lies exactly backup sectors
                        // after the declared start. For example, with 512-byte sectors, a FAT32
                        // backup field of 6 and a declared start of 1048576, a hit at 1051648 is
                        // 3072 bytes later, which is 6 times 512, so the volume is placed at
                        // 1048576 rather than at the hit.
                        bool backupFits=backup>0&&declared>=0&&declared<bootAt&&bootAt-declared==(long)backup*sector;
                        if(backupFits)AddLostVolume(volumes,Boot(declared,bootAt,reader.Length-declared));
                        else AddLostVolume(volumes,Boot(bootAt,bootAt,reader.Length-bootAt));
                        if(ntfs){
                        // NTFS has no backup field here, so the line above has already added a
                        // volume starting at the hit itself. The total sector count at 40 then
                        // gives two possible starts, assuming the hit is a trailing backup:
                        // exactly that many sectors back, or one sector fewer.
                        long backupStart=U64(chunk,o+40);var matches=new List<Volume>();
                        foreach(long candidateStart in new[]{checked(bootAt-backupStart*sector),checked(bootAt-(backupStart-1)*sector)}){
                            if(candidateStart<0||candidateStart>=bootAt)continue;
                            var candidate=Boot(candidateStart,bootAt,reader.Length-candidateStart);
                            if(candidate!=null&&candidate.Kind=="NTFS"&&HasNtfsRecord(candidate))matches.Add(candidate);
                        }
                        // A match whose start equals the declared start wins. Otherwise a single
                        // match is used, and two unmatched possibilities are only logged.
                        var exactBackup=matches.FirstOrDefault(v=>v.Start==declared)??(matches.Count==1?matches[0]:null);
                        if(exactBackup!=null)AddLostVolume(volumes,exactBackup);
                        else if(matches.Count>1)log.WriteLine("Ambiguous NTFS backup at byte "+bootAt+": multiple possible starts. Skipped rather than guessing data locations.");
                        }
                    }catch(OverflowException){result.Rejected++;}catch(InvalidDataException){result.Rejected++;}
                }
            }
        }

        private Volume Boot(long start,long bootAt,long available){
            // The Volume keeps both the chosen start and the offset the boot sector was read from.
            // All fields below are read from that single sector.
            try{byte[] p=reader.Read(bootAt,512);if(U16(p,510)!=0xAA55)return null;Volume v=new Volume{Start=start,BootAt=bootAt};
            string first=Ascii(p,3,8);
            if(first=="EXFAT   "){
                // Rejects exFAT sectors whose cluster shift would push the cluster size above 2^25
                // bytes, whose FAT count is not 1 or 2, or whose bytes 11 to 63 are not all zero.
                if(p[108]<9||p[108]>12||p[109]>25-p[108]||p[110]<1||p[110]>2||p.Skip(11).Take(53).Any(x=>x!=0))return null;
                v.Kind="exFAT";v.Sector=1<<p[108];v.Cluster=v.Sector<<p[109];v.Length=checked(U64(p,72)*v.Sector);
                long fat=U32(p,80),len=U32(p,84),heap=U32(p,88);v.Clusters=U32(p,92);v.Bits=32;v.Root=U32(p,96);
                // The FAT must hold 4 bytes for each cluster plus 2 reserved entries, and the
                // cluster heap must begin after every FAT copy.
                if(fat<24||len==0||v.Clusters<1||v.Clusters>4294967285||len*v.Sector<(v.Clusters+2)*4||heap<fat+len*p[110])return null;
                // When bit 0 of the flags at 106 is set and there are two FATs, the second copy,
                // one FAT length further on, is the one read.
                v.Fat=start+(fat+((U16(p,106)&1)!=0&&p[110]==2?len:0))*v.Sector;v.Data=start+heap*v.Sector;
                if(v.Data-start+v.Clusters*v.Cluster>v.Length)return null;
                if(bootAt>reader.Length-12L*v.Sector)return null;
                byte[] c=reader.Read(bootAt,12*v.Sector);uint sum=0;
                // Checksums the first 11 sectors while skipping bytes 106, 107 and 112. Every
                // 4-byte word of the twelfth sector must repeat the result: with 512-byte sectors,
                // that is 128 words in bytes 5632 to 6143.
                for(int x=0;x<11*v.Sector;x++)if(x!=106&&x!=107&&x!=112)sum=((sum&1)!=0?0x80000000u:0)+(sum>>1)+c[x];
                for(int x=11*v.Sector;x<c.Length;x+=4)if(U32(c,x)!=sum)return null;
            } else {
                v.Sector=U16(p,11);int spc=p[13];if(!Power(v.Sector)||v.Sector<512||v.Sector>4096||!Power(spc)||spc>128)return null;
                v.Cluster=v.Sector*spc;
                if(first=="NTFS    "){
                    v.Kind="NTFS";v.Length=checked(U64(p,40)*v.Sector);v.Clusters=v.Length/v.Cluster;
                    // A negative byte gives the record size as 2^-raw, so -10 gives 1024. A
                    // positive byte counts clusters.
                    int raw=(sbyte)p[64];v.RecordSize=raw<0&&raw>=-16?1<<-raw:raw>0?raw*v.Cluster:0;
                    // The cluster numbers at 48 and 56 must lie inside the volume, which keeps
                    // later record lookups within its bounds.
                    if(v.RecordSize<512||v.RecordSize>65536||!Power(v.RecordSize)||U64(p,48)>=v.Clusters||U64(p,56)>=v.Clusters)return null;
                } else {
                    // The 16-bit total sector count is used when nonzero; otherwise the 32-bit one
                    // at 32 is.
                    long total=U16(p,19);if(total==0)total=U32(p,32);long res=U16(p,14),copies=p[16],fatSectors=U16(p,22),root=U16(p,17);
                    if(fatSectors==0)fatSectors=U32(p,36);if(res<1||copies<1||copies>2||fatSectors<1||total<1)return null;
                    // Root-directory entries are 32 bytes each, rounded up to whole sectors: 512
                    // entries with 512-byte sectors gives 32 sectors. The data area starts after
                    // the reserved sectors, the FATs and that root area.
                    long rootSectors=(root*32+v.Sector-1)/v.Sector,data=res+copies*fatSectors+rootSectors;v.Clusters=(total-data)/spc;
                    if(v.Clusters<1||v.Clusters>0xFFFFFF5)return null;
                    // The FAT width comes from the cluster count, not from the type label in the
                    // sector: below 4085 clusters is 12-bit, below 65525 is 16-bit, and anything
                    // else is 32-bit.
                    v.Bits=v.Clusters<4085?12:v.Clusters<65525?16:32;v.Kind="FAT"+v.Bits;
                    if(v.Bits==32){
                        if(root!=0||U16(p,22)!=0||U16(p,42)!=0)return null;
                    } else if(root==0||U16(p,22)==0)return null;
                    // The FAT must hold (clusters+2) entries of Bits bits. For example, 3000
                    // clusters at 12 bits need (3002*12+7)/8 = 4503 bytes.
                    if(fatSectors*v.Sector<((v.Clusters+2)*v.Bits+7)/8)return null;
                    v.Length=checked(total*v.Sector);v.Fat=start+res*v.Sector;
                    // A mirror FAT is recorded only when two copies exist and, for FAT32, bit 0x80
                    // of the flags at 40 is clear.
                    if(copies==2&&(v.Bits!=32||(U16(p,40)&0x80)==0))v.MirrorFat=v.Fat+fatSectors*v.Sector;
                    // With that bit set, the low 4 bits choose which FAT copy is active, and it
                    // must be one of the copies present.
                    if(v.Bits==32&&(U16(p,40)&0x80)!=0){int active=U16(p,40)&15;if(active>=copies)return null;
                        v.Fat+=active*fatSectors*v.Sector;}
                    // For FAT12/16, Root is the byte offset of the fixed root area. For FAT32 it
                    // is the root directory's first cluster number.
                    v.Data=start+data*v.Sector;v.Root=v.Bits!=32?start+(res+copies*fatSectors)*v.Sector:U32(p,44);v.RootLength=root*32;
                }
            }
            // Last bounds check: the volume must be at least 512 bytes, fit in the caller's
            // available length, and end inside the source.
            if(v.Length<512||v.Length>available||v.Start>reader.Length-v.Length)return null;return v;
            }catch(OverflowException){return null;}catch(InvalidDataException){return null;}
        }
        /// <summary>
        /// Turns a cluster number into a byte offset after rejecting numbers below 2, beyond the
        /// last cluster, or inside the FAT's reserved range. With Data 1048576, 4096-byte clusters
        /// and cluster 5, the result is 1048576+3*4096 = 1060864.
        /// </summary>
        private long ClusterAt(Volume v,long c){if(c<2||c>=v.Clusters+2||(v.Kind!="exFAT"&&c>=(v.Bits==12?0xff0:v.Bits==16?0xfff0:0xffffff0)))throw new InvalidDataException();return checked(v.Data+(c-2)*v.Cluster);}
        private long Next(Volume v,long c){return NextAt(v,c,v.Fat);}
        private long NextAt(Volume v,long c,long fat){ClusterAt(v,c);
            // FAT12 entries take 1.5 bytes, so entry c starts at byte c+c/2. Even entries keep the
            // low 12 bits, and odd ones shift right by 4: entry 3 reads bytes 4 and 5, then
            // shifts.
            if(v.Bits==12){byte[]e=reader.Read(fat+c+c/2,2);return (c&1)==0?U16(e,0)&0xfff:U16(e,0)>>4;}
            // FAT32 entries drop their top 4 bits, while exFAT entries keep all 32.
            byte[] a=reader.Read(fat+c*(v.Bits/8),v.Bits/8);return v.Bits==16?U16(a,0):v.Kind=="exFAT"?U32(a,0):U32(a,0)&0xfffffff;}
        private bool Eof(Volume v,long c){return c>=(v.Bits==12?0xff8L:v.Bits==16?0xfff8L:v.Kind=="exFAT"?0xfffffff8L:0xffffff8L) ;}
        private List<Extent> Chain(Volume v,long cluster,long length,bool contiguous){return ChainAt(v,cluster,length,contiguous,v.Fat,false);}
        /// <summary>
        /// A negative length or one beyond the volume gives null, and a zero length gives an empty
        /// list without touching the FAT.
        /// </summary>
        private List<Extent> ChainAt(Volume v,long cluster,long length,bool contiguous,long fat,bool requireEnd){var list=new List<Extent>();if(length<0||length>v.Length)return null;if(length==0)return list;
            // Contiguous files skip the FAT. The single extent must end inside the cluster heap.
            if(contiguous){long start=ClusterAt(v,cluster);if(length>v.Data+v.Clusters*v.Cluster-start)return null;list.Add(new Extent{Offset=start,Length=length});return list;}
            // The visited set stops cluster loops and caps a walk at 1048576 clusters.
            long left=length;var visited=new HashSet<long>();while(left>0){token.ThrowIfCancellationRequested();if(visited.Count>=1048576||!visited.Add(cluster))return null;
                long o=ClusterAt(v,cluster),n=Math.Min(left,v.Cluster);
                // Clusters that lie back to back on disk grow the last extent instead of adding
                // another one.
                if(list.Count>0&&list[list.Count-1].Offset+list[list.Count-1].Length==o)list[list.Count-1].Length+=n;
                else list.Add(new Extent{Offset=o,Length=n});left-=n;if(left==0){if(requireEnd&&!Eof(v,NextAt(v,cluster,fat)))return null;break;}
                // While bytes remain, the next entry must be a real cluster, not an end marker or
                // a free or reserved value.
                cluster=NextAt(v,cluster,fat);if(cluster<2||Eof(v,cluster))return null;}return list;}
        private string FolderKey(Volume v,ulong clusterOrReference){return v.Kind+":"+v.Start+":"+clusterOrReference;}
        private string Prefix(Volume v){return v.Kind+"-volume-"+v.Start;}
        /// <summary>
        /// Once a key has two different definitions it stays ambiguous, and any later registration
        /// for it is ignored.
        /// </summary>
        private void RegisterFolder(string key,FolderNode node){if(ambiguousFolders.Contains(key))return;FolderNode old;
            if(folders.TryGetValue(key,out old)&&(old.Name!=node.Name||old.Parent!=node.Parent||old.Root!=node.Root)){folders.Remove(key);ambiguousFolders.Add(key);return;}
            folders[key]=node;}
        private void ResolveFolders(){
            // For each saved file, follows parent keys, resolving them through aliases, until a
            // root folder is reached. This stops after 128 folders, on a repeat, or on an
            // ambiguous, unknown or badly named folder. A file gets a path line only if the walk
            // reaches a root.
            foreach(var item in locations){
                var names=new List<string>();var seenFolders=new HashSet<string>();var parent=item.Parent;bool ok=false;
                while(parent!=null&&seenFolders.Count<128&&seenFolders.Add(parent)){if(ambiguousFolders.Contains(parent))break;
                    string alt;if(aliases.TryGetValue(parent,out alt))parent=alt;if(ambiguousFolders.Contains(parent))break;
                    FolderNode folder;if(!folders.TryGetValue(parent,out folder))break;
                    if(folder.Root){ok=true;break;}if(!NameOK(folder.Name))break;names.Add(SafeName(folder.Name));parent=folder.Parent;}
                if(!ok)continue;names.Reverse();names.Add(SafeName(item.Name));
                var physical=item.Prefix+"\\"+String.Join("\\",names);
                // Fields are the output folder, the Base64 relative path, the state, the Base64
                // physical path and the method.
                index.WriteLine(item.Directory+"\t"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(String.Join("\\",names)))+"\t"+item.State+"\t"+
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(physical))+"\t"+item.Method);}
        }
        /// <summary>
        /// Maps each cluster of a folder's chain to that folder's first-cluster key, up to 65536
        /// clusters, so an entry found in any of its clusters resolves to the folder.
        /// </summary>
        private void RegisterClusters(Volume v,long first,List<Extent> runs){
            if(runs==null)return;string parent=FolderKey(v,(ulong)first);int count=0;string previous;
            foreach(var run in runs)
                for(long o=run.Offset;o<run.Offset+run.Length&&count<65536;count++,o+=v.Cluster){
                    string key=FolderKey(v,(ulong)((o-v.Data)/v.Cluster+2));
                    // A cluster claimed by two different folders is marked ambiguous and loses its
                    // alias.
                    if(aliases.TryGetValue(key,out previous)&&previous!=parent){ambiguousFolders.Add(key);aliases.Remove(key);continue;}
                    if(!ambiguousFolders.Contains(key))aliases[key]=parent;}
        }
        private void Save(string name,string location,string state,long length,List<Extent> extents,byte[] resident,string key,string parent=null,string prefix=null,string method="File records",int compressionUnit=0){
            // The key removes duplicates, so a file reached again through another record or volume
            // is skipped.
            if(!NameOK(name)||!Wanted(name)||!seen.Add(key))return;
            // Data that does not come from a resident buffer must be covered by extents totalling
            // at least the declared length.
            if(length<0||length>reader.Length||(resident==null&&(extents==null||extents.Sum(e=>e.Length)<length))){result.Rejected++;return;}
            token.ThrowIfCancellationRequested();Safety.RejectReparsePoints(folder);
            // Keeps 256 MiB of free space beyond the file's own length.
            if(new DriveInfo(Safety.VolumeRoot(folder)).AvailableFreeSpace<length+268435456L)throw new IOException("The scan workspace cannot hold the next file. Choose a larger destination.");
            string dir=Path.Combine(folder,"named."+(++nextId));Directory.CreateDirectory(dir);string file=SafeName(name);
            // Keeps the whole output path within 240 characters. A 40-character folder path leaves
            // 199 characters for the name.
            int allowedName=240-dir.Length-1;if(allowedName<24)throw new IOException("Choose a shorter workspace folder path, for example C:\\Recovery.");
            if(file.Length>allowedName){string extension=Path.GetExtension(file);if(extension.Length>16)extension=extension.Substring(0,16);
                // Truncation keeps up to 16 characters of the extension.
                file=file.Substring(0,allowedName-extension.Length)+extension;}
            // Data goes to a uniquely named partial file and is moved into place only after the
            // write completes, so an interrupted copy never appears under its real name.
            string output=Path.Combine(dir,file),partial=Path.Combine(folder,".record-"+Guid.NewGuid().ToString("N")+".partial");bool hasData=false;
            try{using(var outFile=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,1048576)){
                if(resident!=null){hasData=ContentInspector.HasData(resident,resident.Length);outFile.Write(resident,0,resident.Length);}
                else if(compressionUnit!=0)hasData=WriteCompressed(outFile,extents,length,compressionUnit);
                else {long left=length;foreach(var e in extents){long pos=0,total=Math.Min(left,e.Length);while(pos<total){token.ThrowIfCancellationRequested();int count=(int)Math.Min(1048576,total-pos);byte[] data=e.Zero?new byte[count]:reader.Read(e.Offset+pos,count);if(!hasData&&!e.Zero)hasData=ContentInspector.HasData(data,count);outFile.Write(data,0,count);pos+=count;}left-=total;if(left==0)break;}}
                // Flush(true) pushes the data to disk before the move.
                outFile.Flush(true);}
                token.ThrowIfCancellationRequested();File.Move(partial,output);result.Files++;
                // A non-empty file whose read bytes were all zero is relabelled, and it is still
                // kept.
                if(length>0&&!hasData){state="All-zero contents · no original media content is present in this copy";result.AllZeroFiles++;}
                // Files saved as a single extent are remembered by offset and length.
                if(compressionUnit==0&&extents!=null&&extents.Count==1&&!extents[0].Zero)savedContiguous.Add(extents[0].Offset+":"+length);
                // The physical-path column stays empty here. ResolveFolders writes a second line
                // when the folder path can be rebuilt.
                index.WriteLine(Path.GetFileName(dir)+"\t"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(location))+"\t"+state+"\t\t"+method);
                if(parent!=null){locations.Add(new FileLocation{Directory=Path.GetFileName(dir),Name=name,Parent=parent,Prefix=prefix,Location=location,State=state,Method=method});}
            }finally{if(File.Exists(partial))File.Delete(partial);}
        }
        private void ScanExfat(Volume v){
            // The root key is registered as a root folder, and every cluster of the root chain is
            // aliased to it below, up to 65536 clusters.
            string root=FolderKey(v,(ulong)v.Root);folders[root]=new FolderNode{Root=true};long d=v.Root;
            var roots=new HashSet<long>();while(d>=2&&d<v.Clusters+2&&roots.Count<0x10000&&roots.Add(d)){aliases[FolderKey(v,(ulong)d)]=root;d=Next(v,d);if(Eof(v,d))break;}
            long end=v.Data+v.Clusters*v.Cluster;
            // Each 4 MiB window is read with 8192 extra bytes so entry sets that cross its end can
            // still be parsed. Only entries starting inside the window are examined.
            for(long o=v.Data;o<end;o+=4L<<20){Update(o-v.Start,"Searching exFAT file records");int n=(int)Math.Min(4L<<20,end-o);byte[] c=reader.Read(o,(int)Math.Min(n+8192,end-o));
                // 0x85 is an in-use file entry and 0x05 the same entry with its in-use bit
                // cleared, which is treated as deleted. Between 2 and 18 secondary entries follow.
                for(int p=0;p<n;p+=32){if(c[p]!=0x85&&c[p]!=0x05)continue;int count=c[p+1],len=(count+1)*32;if(count<2||count>18||p+len>c.Length)continue;
                    // The stream entry must have the matching in-use state, no reserved flag bits
                    // set, and flag bit 0 set.
                    bool deleted=c[p]==0x05;int stream=p+32;if((c[stream]&0x7f)!=0x40||((c[stream]&0x80)==0)!=deleted||(c[stream+1]&0xfc)!=0||(c[stream+1]&1)==0)continue;
                    // Each name entry holds 15 characters, so a 20-character name needs (20+14)/15
                    // = 2 name entries and a count of 3.
                    bool directory=(U16(c,p+4)&0x10)!=0;int nameLength=c[stream+3];if(nameLength==0||count!=1+(nameLength+14)/15)continue;
                    // The set checksum skips bytes 2 and 3. In deleted sets the in-use bit of each
                    // entry's type is restored before summing.
                    ushort checksum=0;for(int i=0;i<len;i++)if(i!=2&&i!=3){byte b=c[p+i];if(deleted&&i%32==0)b|=0x80;checksum=(ushort)(((checksum&1)!=0?0x8000:0)+(checksum>>1)+b);}
                    if(checksum!=U16(c,p+2)){result.Rejected++;continue;}
                    var name=new System.Text.StringBuilder();bool namesOk=true;
                    for(int i=2;i<=count;i++){int q=p+i*32;if((c[q]&0x7f)!=0x41||((c[q]&0x80)==0)!=deleted){namesOk=false;break;}name.Append(System.Text.Encoding.Unicode.GetString(c,q+2,Math.Min(15,nameLength-name.Length)*2));}
                    if(!namesOk||!NameOK(name.ToString()))continue;
                    try{
                        long length=U64(c,stream+24),valid=U64(c,stream+8);long first=U32(c,stream+20);
                        // Files whose valid-data length differs from their full length are counted
                        // as unsupported rather than copied.
                        if(valid!=length){result.Unsupported++;continue;}
                        // Stream flag bit 1 marks a contiguous file. The parent key is the cluster
                        // that holds the entry, which RegisterClusters aliases to its folder.
                        var runs=Chain(v,first,length,(c[stream+1]&2)!=0);string parent=FolderKey(v,(ulong)(((o+p)-v.Data)/v.Cluster+2));
                        // Directories are only registered for path building. Files are saved with
                        // a key made of the volume start, first cluster, name and length.
                        if(directory){if(first!=v.Root&&first>=2&&first<v.Clusters+2&&runs!=null){RegisterFolder(FolderKey(v,(ulong)first),new FolderNode{Name=name.ToString(),Parent=parent});RegisterClusters(v,first,runs);}}
                        else Save(name.ToString(),"exFAT / "+name+" (folder unknown)",(deleted?"Deleted record":"Surviving record")+" · check contents",length,runs,null,"ex:"+v.Start+":"+first+":"+name+":"+length,parent,Prefix(v));
                    }catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}
                }
            }
        }
        /// <summary>
        /// Clears the per-volume NTFS tables so no records carry over from an earlier volume.
        /// </summary>
        private void ScanNtfs(Volume v){ntLogStreams.Clear();survivingNtIds.Clear();unnamedNtRecords.Clear();journalStreams.Clear();journalHints.Clear();ntLocationReferences.Clear();unnamedReferences.Clear();ambiguousUnnamed.Clear();unnamedLimitReported=false;var allLinked=new Dictionary<ulong,long>();var anchors=new HashSet<ulong>();var linked=new List<long>();
            // Each 4 MiB window is read with one extra record so a record starting near its end is
            // read whole.
            for(long o=v.Start;o<v.Start+v.Length;o+=4L<<20){Update(o-v.Start,"Searching NTFS file records");int n=(int)Math.Min(4L<<20,v.Start+v.Length-o);byte[] c=reader.Read(o,(int)Math.Min(n+v.RecordSize,v.Start+v.Length-o));
                // Records are searched on 512-byte steps and must begin with the ASCII bytes FILE.
                for(int p=0;p+v.RecordSize<=c.Length&&p<n;p+=512){if(c[p]!=0x46||c[p+1]!=0x49||c[p+2]!=0x4c||c[p+3]!=0x45)continue;byte[] r=new byte[v.RecordSize];Buffer.BlockCopy(c,p,r,0,r.Length);
                    // Records that IndexLinkedRecord takes are set aside. Records that fail to
                    // parse get a salvage attempt before being counted as rejected.
                    try{if(!IndexLinkedRecord(v,r,o+p,allLinked,anchors,linked))NtfsRecord(v,r,o+p,null,null,true);}
                    catch(InvalidDataException){try{if(!SalvageNtRecord(v,r,o+p))result.Rejected++;}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}}catch(OverflowException){result.Rejected++;}
                }}
            // Linked records are recovered only after the whole volume has been indexed, so all
            // their related records are known by then.
            foreach(var offset in linked){token.ThrowIfCancellationRequested();try{RecoverLinkedRecord(v,offset,allLinked,anchors);}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}}
            FinishNtfsSalvage(v);FinishNtLog(v);
        }
    }
}
