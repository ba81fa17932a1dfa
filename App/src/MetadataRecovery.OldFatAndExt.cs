/*
 * Rebuilds file layouts from on-disk allocation structures. One part scans a FAT16/FAT32 volume
 * for stale copies of its allocation table and keeps chains that several known files agree on. The
 * other part validates and walks ext2/ext3/ext4 metadata. ExtVolume accepts a superblock and
 * builds the ExtInfo. ExtGroups must then fill its group list and sorted reserved ranges before
 * ExtBitmap, ExtPhysical and ExtRuns can test blocks against bitmaps and metadata. Ext parsing
 * raises InvalidDataException on any inconsistency, and long loops poll the shared cancellation
 * token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace AlleZa{
public sealed partial class MetadataRecovery{
/// <summary>
/// Scans up to 64 MiB past the volume start, sector by sector, for stale FAT tables and rebuilds
/// the chains of the recorded oldFatFiles from each candidate. A candidate counts only when at
/// least two files with different start clusters verify on it without overlapping. A file whose
/// chains differ between candidates is dropped.
/// </summary>
void FinishOldFat(Volume v){
 // bytes is the table size including the two reserved entries: a FAT16 volume with 65000 clusters
 // gives (65000+2)*2 = 130004 bytes.
 if(!thorough||oldFatFiles.Count<2||(v.Bits!=16&&v.Bits!=32))return;long bytes=(v.Clusters+2)*(v.Bits/8);
 // a is the last offset at which a whole table can start, capped 64 MiB past the volume start;
 // tables over 16 MiB are not searched at all.
 long a=Math.Min(v.Start+v.Length-bytes,v.Start+64L*1024*1024);if(bytes>16L*1024*1024)return;
 // id is the boot sector's media descriptor byte, and a candidate's first byte must equal it.
 // chains keeps the accepted run list per file, and dupes collects files that were given differing
 // lists.
 byte id=reader.Read(v.BootAt+21,1)[0];var chains=new Dictionary<OldFatFile,List<Extent>>();var dupes=new HashSet<OldFatFile>();int candidates=0,tried=0;long units=0;
 for(long at=v.Start;at<=a;at+=1024*1024){token.ThrowIfCancellationRequested();int chunk=(int)Math.Min(1024*1024,v.Start+v.Length-at);var b=reader.Read(at,chunk);
 // The first two FAT entries are reserved and mostly all-ones; the masks ignore the low nibble of
 // the first entry and the top bits of the second, so random sectors rarely pass.
 for(int i=0;i<=b.Length-8&&at+i<=a;i+=v.Sector){long pos=at+i;bool plausible=v.Bits==16
  ? ((U16(b,i)&0xFFF0)==0xFFF0&&(U16(b,i+2)&0x3FFF)==0x3FFF)
  : ((U32(b,i)&0x0FFFFFF0u)==0x0FFFFFF0u&&(U32(b,i+4)&0x03FFFFFFu)==0x03FFFFFFu);
  // The live table and its mirror are skipped so that only older copies are considered.
  if(pos==v.Fat||pos==v.MirrorFat||!plausible||b[i]!=id)continue;
  // More than 64 candidates abandons the whole search rather than choosing among them.
  if(++candidates>64){log.WriteLine("Old FAT search exceeded its candidate limit; no historical tables selected.");return;}
  byte[] old=reader.Read(pos,(int)bytes);var valid=new Dictionary<OldFatFile,List<Extent>>();
  // Files over 64 MiB are not tried. The budgets are 10000 file trials, four million clusters and
  // the shared oldFatCheckedBytes limit; reaching any of them returns before anything is saved.
  foreach(var file in oldFatFiles){if(file.Length>64L*1024*1024)continue;long count=(file.Length+v.Cluster-1)/v.Cluster;units+=count;if(++tried>10000||units>4000000||oldFatCheckedBytes>MaxProbeBytes-file.Length){log.WriteLine("Old FAT validation budget reached; no historical tables selected for this volume.");return;}token.ThrowIfCancellationRequested();
  List<Extent> runs=null;try{runs=OldFatChain(v,file,old);}catch(InvalidDataException){}catch(OverflowException){}
  // A chain running through the candidate table's own bytes cannot be real, and CheckedOldFat must
  // also accept the chain before it counts.
  if(runs==null||runs.Any(r=>r.Offset<pos+bytes&&r.Offset+r.Length>pos))continue;if(!CheckedOldFat(file,runs))continue;valid[file]=runs;}
  // One verified file, or several sharing a start cluster, is too weak a sign that this is a real
  // table.
  if(valid.Count<2||valid.Keys.Select(x=>x.Cluster).Distinct().Count()<2)continue;
  // The runs of all verified files, sorted by offset, must not overlap; two files claiming the
  // same bytes discard the candidate.
  var all=valid.Values.SelectMany(x=>x).OrderBy(x=>x.Offset).ToList();bool conflict=false;for(int x=1;x<all.Count;x++)if(all[x].Offset<all[x-1].Offset+all[x-1].Length)conflict=true;if(conflict)continue;
  // A later candidate giving a file the same runs changes nothing; different runs mark the file as
  // ambiguous so it is never saved.
  foreach(var item in valid){List<Extent> previous;if(chains.TryGetValue(item.Key,out previous)&&!SameRuns(previous,item.Value))dupes.Add(item.Key);else chains[item.Key]=item.Value;}}}
 // Only files with one consistent chain across all accepted tables are saved, each labelled as a
 // historical FAT chain.
 int before=result.Files;foreach(var item in chains)if(!dupes.Contains(item.Key)){var file=item.Key;Save(file.Name,file.Location,"Historical FAT chain; file checksums passed · verify original version",file.Length,item.Value,null,file.Key,file.Parent,Prefix(v),"Old FAT table",0);}
 result.AdvancedFiles+=result.Files-before;log.WriteLine("Old FAT: "+candidates+" table candidates; "+(result.Files-before)+" checksum-verified files recovered; conflicting chains skipped.");
}
/// <summary>
/// Builds the byte lookup table for the reflected CRC-32C polynomial used by ext4 metadata
/// checksums.
/// </summary>
static uint[] MakeExtCrcTable(){var table=new uint[256];for(uint n=0;n<256;n++){uint c=n;for(int k=0;k<8;k++)c=(c>>1)^((c&1)==0?0:0x82F63B78u);table[n]=c;}return table;}
/// <summary>
/// Table-driven CRC-32C over count bytes from at, continuing from seed with no final inversion, so
/// calls can be chained as the inode seed does.
/// </summary>
static uint ExtCrc(uint seed,byte[] b,int at,int count){for(int i=at;i<at+count;i++)seed=(seed>>8)^extCrcTable[(seed^b[i])&0xFF];return seed;}
/// <summary>
/// Bitwise reflected CRC-16 with polynomial 0xA001, used for the older group descriptor checksum.
/// </summary>
static ushort ExtCrc16(ushort seed,byte[] b,int at,int count){for(int i=at;i<at+count;i++){seed^=b[i];for(int k=0;k<8;k++)seed=(ushort)((seed>>1)^((seed&1)==0?0:0xA001));}return seed;}
/// <summary>
/// The per-inode checksum seed is the filesystem seed extended by the inode number and then its
/// generation, each as four bytes in host byte order.
/// </summary>
static uint ExtInodeSeed(ExtInfo e,uint id,uint generation){return ExtCrc(ExtCrc(e.Seed,BitConverter.GetBytes(id),0,4),BitConverter.GetBytes(generation),0,4);}
/// <summary>
/// Validates a primary or backup superblock at superAt and derives where the filesystem starts. It
/// returns a volume only when every geometry and feature check holds; expectedStart pins the start
/// and available bounds the length.
/// </summary>
Volume ExtVolume(long superAt,long? expectedStart=null,long available=9223372036854775807L){
 if(superAt<0||superAt>reader.Length-1024)return null;
 try{
 byte[] s=reader.Read(superAt,1024);if(U16(s,56)!=0xEF53)return null;uint rev=U32(s,76);uint shift=U32(s,24);
 // Accepts revisions 0 and 1, block sizes 1024, 2048 or 4096, and only a zero value at offset 72.
 if(rev>1||shift>2||U32(s,72)!=0)return null;int cl=1024<<(int)shift;long group=U16(s,90);long blocks=U32(s,20);
 // The first data block must be 1 for 1 KiB blocks and 0 otherwise, and the cluster fields must
 // equal the block fields.
 long per=U32(s,32);if(blocks!=(cl==1024?1:0)||per==0||per>cl*8||U32(s,28)!=shift||(uint)per!=U32(s,36))return null;
 // A primary superblock sits 1024 bytes in; a backup sits at its group's first block. Group 3 with
 // 32768 blocks per group and 4096-byte blocks lies (0+3*32768)*4096 = 402653184 bytes past the
 // start.
 long startBlock=group==0?1024L:checked((blocks+group*per)*cl);long start=checked(superAt-startBlock);
 if(start<0||start%512!=0||(expectedStart.HasValue&&start!=expectedStart.Value))return null;
 uint compat=rev==0?0:U32(s,92),incompat=rev==0?0:U32(s,96),reado=rev==0?0:U32(s,100);
 // Any feature bit outside these masks makes the superblock unusable here.
 if((incompat&~0x0001a3c6u)!=0||(reado&~0x0001b57bu)!=0||(compat&~0x0000163du)!=0)return null;
 // With incompat bit 0x80 the block count gains a high 32-bit half, and the descriptor size is
 // read from the superblock.
 long blockCount=U32(s,4);if((incompat&0x80)!=0)blockCount|=(long)U32(s,336)<<32;
 long filesystemLength=checked(blockCount*(long)cl);
 long inodes=U32(s,0),ipg=U32(s,40);
 int inodeSize=rev==0?128:U16(s,88);int desc=(incompat&0x80)!=0?U16(s,254):32;
 // The group count rounds up: 100000 blocks with first data block 0 and 32768 per group gives 4
 // groups.
 long groups=(blockCount-blocks+per-1)/per;
 // The inode count must fall inside the last group, and the filesystem must fit both the reader
 // and available.
 if(blockCount<=blocks||filesystemLength>available||start>reader.Length-filesystemLength||ipg==0||ipg>cl*8||inodes<11||inodes>groups*ipg||inodes<=(groups-1)*ipg||groups<1||groups>65536||group>=groups||inodeSize<128||!Power(inodeSize)||inodeSize>cl||(desc!=32&&desc!=64))return null;
 ExtInfo info=new ExtInfo{Blocks=blockCount,First=blocks,PerGroup=per,Inodes=inodes,InodesPerGroup=ipg,InodeSize=inodeSize,DescriptorSize=desc,
  Compat=compat,Incompat=incompat,ReadOnly=reado,Checksums=(reado&0x400)!=0,GroupChecksums=(reado&0x10)!=0,FirstInode=rev==0?11u:U32(s,84),
  Super=s,Uuid=s.Skip(104).Take(16).ToArray()};
 if(info.FirstInode<11||info.FirstInode>inodes||((incompat&0x2000)!=0&&!info.Checksums))return null;
 // With metadata checksums, the checksum type byte must be 1 and the CRC-32C of the first 1020
 // bytes must match the stored value.
 if(info.Checksums){if(s[0x175]!=1||ExtCrc(0xFFFFFFFFu,s,0,1020)!=U32(s,1020))return null;}
 info.Seed=(incompat&0x2000)!=0?U32(s,0x270):ExtCrc(0xFFFFFFFFu,info.Uuid,0,16);
 // Descriptors start in the block after the superblock's block: block 2 for a 1 KiB primary, block
 // 1 for larger blocks, superAt+cl for a backup.
 info.DescriptorAt=group==0?start+(blocks+1)*cl:superAt+cl;
 if(info.DescriptorAt>start+filesystemLength-groups*desc)return null;
 Volume v=new Volume{Start=start,Length=filesystemLength,BootAt=superAt,Cluster=cl,Sector=512,Ext=info,
  Kind=(incompat&0xa2c0)!=0||info.Checksums?"EXT4":((compat&4)!=0?"EXT3":"EXT2")};
 // A backup superblock found in a group that should carry none is rejected.
 if(group!=0&&!ExtHasSuper(info,group))return null;
 return v;}
 catch(OverflowException){return null;}
 catch(InvalidDataException){return null;}
}
/// <summary>
/// True when n is a power of p, including n = 1; zero gives false.
/// </summary>
static bool ExtPowerOf(long n,int p){while(n>1&&n%p==0)n/=p;return n==1;}
static bool ExtHasSuper(ExtInfo e,long group){
 if(group==0)return true;
 // With SPARSE_SUPER2 only the two groups named in the superblock carry a backup; otherwise
 // without SPARSE_SUPER every group does, and with it only group 1 and powers of 3, 5 and 7.
 if((e.Compat&0x0200)!=0)return group==U32(e.Super,588)||group==U32(e.Super,592);
 return (e.ReadOnly&1)==0||group==1||ExtPowerOf(group,3)||ExtPowerOf(group,5)||ExtPowerOf(group,7);
}
static void ExtBlockBounds(ExtInfo e,long block,long count){
 // block > Blocks - count expresses block + count > Blocks without overflowing.
 if(block<e.First||count<1||block>e.Blocks-count)throw new InvalidDataException("EXT block outside volume.");
}
/// <summary>
/// Reserved stays unsorted here; ExtGroups sorts it once all ranges are in.
/// </summary>
void ExtReserve(ExtInfo e,long block,long count){ExtBlockBounds(e,block,count);e.Reserved.Add(new Extent{Offset=block,Length=count});}
/// <summary>
/// Reads and checksums every group descriptor and records each group. It reserves bitmaps, inode
/// tables and superblock/descriptor copies so data blocks can later be tested against them, and any
/// overlap between these ranges throws.
/// </summary>
void ExtGroups(Volume v){
 ExtInfo info=v.Ext;long groups=(info.Blocks-info.First+info.PerGroup-1)/info.PerGroup;
 long inodeClusters=(info.InodesPerGroup*info.InodeSize+v.Cluster-1)/v.Cluster;
 long descriptorClusters=(groups*info.DescriptorSize+v.Cluster-1)/v.Cluster;
 for(uint g=0;g<groups;g++){
  token.ThrowIfCancellationRequested();
  byte[] d=reader.Read(info.DescriptorAt+g*info.DescriptorSize,info.DescriptorSize);
  // The stored checksum is taken out and its field zeroed before hashing, since the checksum
  // cannot cover itself.
  ushort stored=U16(d,30);d[30]=0;d[31]=0;
  if(info.Checksums){
   // The CRC chains the UUID, the group number and the descriptor with that 16-bit field zeroed.
   uint crc=ExtCrc(info.Seed,BitConverter.GetBytes(g),0,4);
   if((ushort)ExtCrc(crc,d,0,d.Length)!=stored)throw new InvalidDataException("EXT group descriptor checksum failed.");
  } else if(info.GroupChecksums){
   // legacy GDT_CRC16: the same zeroed field inside a CRC-16 that starts from the UUID.
   ushort crc=ExtCrc16(0xFFFF,info.Uuid,0,16);
   crc=ExtCrc16(crc,BitConverter.GetBytes(g),0,4);
   crc=ExtCrc16(crc,d,0,30);
   if(d.Length>32)crc=ExtCrc16(crc,d,32,d.Length-32);
   if(crc!=stored)throw new InvalidDataException("EXT group descriptor checksum failed.");
  }
  var eg=new ExtGroup{BlockMap=U32(d,0),InodeMap=U32(d,4),Table=U32(d,8),Flags=U16(d,18),
   BlockChecksum=U16(d,24),InodeChecksum=U16(d,26)};
  // 64-byte descriptors carry the high halves of the block numbers and bitmap checksums.
  if(d.Length==64){
   eg.BlockMap|=(long)U32(d,32)<<32;eg.InodeMap|=(long)U32(d,36)<<32;eg.Table|=(long)U32(d,40)<<32;
   eg.BlockChecksum|=(uint)U16(d,56)<<16;eg.InodeChecksum|=(uint)U16(d,58)<<16;
  }
  if((eg.Flags&~7)!=0)throw new InvalidDataException();
  ExtReserve(info,eg.BlockMap,1);ExtReserve(info,eg.InodeMap,1);ExtReserve(info,eg.Table,inodeClusters);
  info.Groups.Add(eg);
  // Groups holding a superblock copy also reserve the descriptor blocks and, with compat 0x10, the
  // extra blocks counted at offset 206.
  if(ExtHasSuper(info,g))ExtReserve(info,info.First+g*info.PerGroup,1+descriptorClusters+((info.Compat&0x10)==0?0:U16(info.Super,206)));
 }
 if((info.Incompat&0x100)!=0)ExtReserve(info,U64(info.Super,360),1);
 // Sorting is required because ExtPhysical binary-searches this list.
 info.Reserved=info.Reserved.OrderBy(x=>x.Offset).ToList();
 for(int i=1;i<info.Reserved.Count;i++)if(info.Reserved[i].Offset<info.Reserved[i-1].Offset+info.Reserved[i-1].Length)throw new InvalidDataException("EXT metadata ranges overlap.");
}
/// <summary>
/// Returns a group's block or inode bitmap, verified when checksums are on. It uses a cache of at
/// most 256 bitmaps evicted oldest-first, and a cache hit does not refresh the entry.
/// </summary>
byte[] ExtBitmap(Volume v,int group,bool inode){
 ExtInfo info=v.Ext;ExtGroup g=info.Groups[group];long key=(long)group*2+(inode?1:0);byte[] cached;
 if(info.Bitmaps.TryGetValue(key,out cached))return cached;
 // Flag 1 marks the inode bitmap and flag 2 the block bitmap as uninitialized; such a bitmap
 // cannot be relied on, so this throws.
 if((g.Flags&(inode?1:2))!=0)throw new InvalidDataException("Uninitialized EXT allocation bitmap.");
 cached=reader.Read(v.Start+(inode?g.InodeMap:g.BlockMap)*v.Cluster,v.Cluster);
 if(info.Checksums){
  // Only the group's own bits are hashed: 8192 inodes per group cover (8192+7)/8 = 1024 bytes.
  uint crc=ExtCrc(info.Seed,cached,0,(int)((inode?info.InodesPerGroup:info.PerGroup)+7)/8);
  uint expected=inode?g.InodeChecksum:g.BlockChecksum;
  // 32-byte descriptors keep only the low 16 bits of the checksum.
  if(((info.DescriptorSize==32)?(crc&0xFFFF):crc)!=expected)throw new InvalidDataException("EXT allocation bitmap checksum failed.");
 }
 if(info.Bitmaps.Count>=256)info.Bitmaps.Remove(info.BitmapOrder.Dequeue());
 info.Bitmaps[key]=cached;info.BitmapOrder.Enqueue(key);return cached;
}
/// <summary>
/// Bits are numbered from the least significant bit of each byte.
/// </summary>
static bool ExtBit(byte[] b,long bit){return (b[bit/8]&(1<<(int)(bit%8)))!=0;}
/// <summary>
/// Accepts count blocks from block only if they lie in the volume and touch no reserved metadata.
/// Each block must also be marked used for a live inode, or free for a deleted one; the range is
/// then appended to physical.
/// </summary>
void ExtPhysical(Volume v,ExtNode node,long block,long count,List<Extent> physical){
 ExtInfo info=v.Ext;ExtBlockBounds(info,block,count);
 // Finds the first reserved range ending after block; only that range can overlap.
 int low=0,high=info.Reserved.Count;while(low<high){int middle=(low+high)/2;if(info.Reserved[middle].Offset+info.Reserved[middle].Length<=block)low=middle+1;else high=middle;}
 if(low<info.Reserved.Count&&info.Reserved[low].Offset<block+count)throw new InvalidDataException("EXT data overlaps filesystem metadata.");
 for(long at=block;at<block+count;){
  token.ThrowIfCancellationRequested();
  // Walks group by group: with First 0 and 32768 blocks per group, 30000 blocks from block 40000
  // check 25536 bits in group 1, then 4464 bits in group 2.
  int group=(int)((at-info.First)/info.PerGroup);long index=(at-info.First)%info.PerGroup;
  long span=Math.Min(count-(at-block),info.PerGroup-index);
  byte[] map=ExtBitmap(v,group,false);
  for(long i=0;i<span;i++)if(ExtBit(map,index+i)==node.Deleted)throw new InvalidDataException("EXT block allocation disagrees with inode; possible reuse.");
  at+=span;
 }
 physical.Add(new Extent{Offset=block,Length=count});
}
/// <summary>
/// Builds a node only for regular files and directories; it returns null for inodes not worth
/// recovering and throws on corrupt ones.
/// </summary>
ExtNode ExtReadInode(Volume v,uint id,byte[] b,bool allocated){
 ExtInfo info=v.Ext;int mode=U16(b,0)&0xF000;bool dir=mode==0x4000;
 if(mode!=0x8000&&!dir)return null;
 bool deleted=!allocated;uint flags=U32(b,32);uint generation=U32(b,100);
 // A deleted inode is tried only in thorough mode, never as a directory, and needs zero links plus
 // a nonzero value at offset 20. A live inode needs links and a zero there.
 if(deleted?(!thorough||dir||U16(b,26)!=0||U32(b,20)==0):(U16(b,26)==0||U32(b,20)!=0))return null;
 if((flags&0x10300C04)!=0){result.Unsupported++;return null;}
 // The extra area size at offset 128 must fit the inode and be a multiple of four.
 int area=b.Length<=128?0:U16(b,128);if(area>b.Length-128||area%4!=0)throw new InvalidDataException();
 if(info.Checksums){
  // The checksum is computed over a copy with its fields zeroed; the high half at 130 exists only
  // when the extra area reaches it.
  byte[] proof=(byte[])b.Clone();uint got=U16(b,124);proof[124]=0;proof[125]=0;
  bool high=area>=4;if(high){got|=(uint)U16(b,130)<<16;proof[130]=0;proof[131]=0;}
  uint crc=ExtCrc(ExtInodeSeed(info,id,generation),proof,0,proof.Length);
  if((high?crc:(crc&0xFFFF))!=got)throw new InvalidDataException("EXT inode checksum failed.");
 }
 long size=U32(b,4);if(!dir||(info.Incompat&0x4000)!=0)size|=(long)U32(b,108)<<32;
 // Directories must be nonempty, whole blocks and at most 64 MiB, and a deleted file must have a
 // size.
 if(size<0||size>v.Length||(deleted&&size==0)||(dir&&(size==0||size>64L*1024*1024||size%v.Cluster!=0)))return null;
 return new ExtNode{Id=id,Bytes=b,Generation=generation,Flags=flags,Length=size,Deleted=deleted,Directory=dir};
}
/// <summary>
/// Walks an extent tree node, appending leaf mappings in logical order to maps and index blocks to
/// physical. Each child is confined to the logical range [lower, upper) bounded by its own index
/// entry and the next one.
/// </summary>
void ExtExtentTree(Volume v,ExtNode node,byte[] b,int depth,long lower,long upper,List<ExtMap> maps,HashSet<long> visited,List<Extent> physical,bool root){
 token.ThrowIfCancellationRequested();
 // header is how many 12-byte entries fit after the 12-byte header: 4 for the 60-byte root, 340
 // for a 4096-byte block.
 int entries=U16(b,2),max=U16(b,4),header=(b.Length-12)/12;
 if(U16(b,0)!=0xF30A||depth<0||depth>5||U16(b,6)!=depth||max==0||max>header||entries>max||(depth>0&&entries==0))throw new InvalidDataException();
 if(!root&&v.Ext.Checksums){
  // The checksum covers the header and all max entry slots, and is stored in the four bytes right
  // after them.
  int tail=12+max*12;
  if(tail>b.Length-4||ExtCrc(ExtInodeSeed(v.Ext,node.Id,node.Generation),b,0,tail)!=U32(b,tail))
   throw new InvalidDataException("EXT extent checksum failed.");
 }
 long next=lower;
 for(int i=0;i<entries;i++){
  int at=12+i*12;long logical=U32(b,at);
  if(logical<next||logical>=upper)throw new InvalidDataException();
  if(depth==0){
   // Lengths above 32768 mark unwritten extents: 32770 means 2 unwritten blocks, while exactly
   // 32768 means 32768 written blocks.
   int length=U16(b,at+4);int count=length>32768?length-32768:length;
   long block=U32(b,at+8)|((long)U16(b,at+6)<<32);
   if(count==0||count>upper-logical||maps.Count>=65536)throw new InvalidDataException();
   maps.Add(new ExtMap{Logical=logical,Block=block,Count=count,Unwritten=length>32768});
   next=logical+count;
  } else {
   long childAt=U32(b,at+4)|((long)U16(b,at+8)<<32);
   // A child's range ends where the next index entry starts, or at the parent's upper bound for
   // the last entry.
   long childEnd=(i+1==entries?upper:U32(b,at+12));
   // visited stops cycles and caps the walk at 8192 tree blocks.
   if(childEnd<=logical||!visited.Add(childAt)||visited.Count>8192)throw new InvalidDataException();
   ExtPhysical(v,node,childAt,1,physical);
   ExtExtentTree(v,node,reader.Read(v.Start+childAt*v.Cluster,v.Cluster),depth-1,logical,childEnd,maps,visited,physical,false);
   next=childEnd;
  }
 }
}
/// <summary>
/// Maps a classic block pointer. At depth 0 it adds one data block; otherwise it checks the
/// indirect block and recurses into its pointers until count blocks are covered. A zero pointer is
/// a hole.
/// </summary>
void ExtPointers(Volume v,ExtNode node,long block,int depth,long logical,long count,List<ExtMap> maps,HashSet<long> visited,List<Extent> physical){
 token.ThrowIfCancellationRequested();
 if(count<=0||block==0)return;
 if(depth==0){if(maps.Count>=1000000)throw new InvalidDataException();maps.Add(new ExtMap{Logical=logical,Block=block,Count=1});return;}
 if(!visited.Add(block)||visited.Count>8192)throw new InvalidDataException();ExtPhysical(v,node,block,1,physical);
 // With 4096-byte blocks a block holds 1024 pointers, so at depth 2 each pointer covers 1024
 // blocks.
 byte[] ptrs=reader.Read(v.Start+block*v.Cluster,v.Cluster);long each=1;for(int k=1;k<depth;k++)each*=v.Cluster/4;
 for(int i=0;i<ptrs.Length&&count>0;i+=4){long span=Math.Min(each,count);ExtPointers(v,node,U32(ptrs,i),depth-1,logical,span,maps,visited,physical);logical+=span;count-=span;}
}
List<Extent> ExtRuns(Volume v,ExtNode node){
 // Builds the logical layout as runs at absolute byte offsets, with zero runs for holes, unwritten
 // extents and the tail; since clusters rounds up, the runs exceed node.Length by less than one
 // block.
 long clusters=(node.Length+v.Cluster-1)/v.Cluster;if(clusters>4000000)throw new InvalidDataException("EXT file exceeds the four-million-block verification limit.");
 var maps=new List<ExtMap>();var visited=new HashSet<long>();var physical=new List<Extent>();
 if((node.Flags&0x00080000)!=0){
  // Raw extent root shape: no space for an identifier bound into the node checksum.
  if((v.Ext.Incompat&0x40)==0)throw new InvalidDataException();
  byte[] root=node.Bytes.Skip(40).Take(60).ToArray();
  ExtExtentTree(v,node,root,U16(root,6),0,1L<<32,maps,visited,physical,true);
 } else {
  long repeats=0;
  // Slots 0-11 are direct and slots 12-14 are single, double and triple indirect. repeats is the
  // first logical block the next slot covers, so with 4096-byte blocks slot 12 starts at 12 and
  // slot 13 at 1036.
  for(int i=0;i<15&&repeats<clusters;i++){
   int depth=i<12?0:i-11;long each=1;for(int k=0;k<depth;k++)each*=v.Cluster/4;
   ExtPointers(v,node,U32(node.Bytes,40+i*4),depth,repeats,Math.Min(each,clusters-repeats),maps,visited,physical);repeats+=each;
  }
  if(repeats<clusters)throw new InvalidDataException();
 }
 var logicalRuns=new List<Extent>();long done=0;long mapped=0;
 foreach(var m in maps){
  // Every mapped block, even past the file's end, is bitmap-checked and counted against the
  // four-million limit.
  if((mapped+=m.Count)>4000000)throw new InvalidDataException();ExtPhysical(v,node,m.Block,m.Count,physical);
  if(m.Logical<done)throw new InvalidDataException();
  // Mappings beyond the file's end are tolerated only as unwritten preallocation.
  if(m.Logical>=clusters){if(!m.Unwritten)throw new InvalidDataException();continue;}
  if(m.Logical>done)logicalRuns.Add(new Extent{Zero=true,Length=(m.Logical-done)*v.Cluster});
  long count=Math.Min(m.Count,clusters-m.Logical);
  var run=new Extent{Zero=m.Unwritten,Offset=v.Start+m.Block*v.Cluster,Length=count*v.Cluster};
  // Adjacent written runs that are physically contiguous are merged into one.
  if(logicalRuns.Count>0&&!run.Zero&&!logicalRuns.Last().Zero&&logicalRuns.Last().Offset+logicalRuns.Last().Length==run.Offset)logicalRuns.Last().Length+=run.Length;else logicalRuns.Add(run);
  done=m.Logical+count;}
 // physical holds tree or indirect blocks together with data blocks, so any block used twice
 // throws.
 var phys=physical.OrderBy(x=>x.Offset).ToList();for(int i=1;i<phys.Count;i++)if(phys[i].Offset<phys[i-1].Offset+phys[i-1].Length)throw new InvalidDataException("EXT repeated/cyclic physical blocks.");
 if(node.Deleted&&maps.Count==0)throw new InvalidDataException();
 if(done<clusters)logicalRuns.Add(new Extent{Zero=true,Length=(clusters-done)*v.Cluster});
 // Directories may not contain holes or unwritten data.
 if(node.Directory&&logicalRuns.Any(x=>x.Zero))throw new InvalidDataException();
 return logicalRuns;
}
}}
