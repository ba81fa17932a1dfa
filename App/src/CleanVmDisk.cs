/*
 * Builds a small FAT32 disk image that sits 1 MiB into the file, and later reads files back out of
 * it. Create writes the partition table, boot sector, FSInfo, two FATs and a root directory
 * holding one marker file whose content is the nonce. The constructor reopens an image, checks its
 * boot sector and derives the FAT and data offsets that Read, Chain and Entries share. Text
 * returns one root file as a string, while Extract copies the whole tree through Walk and Copy,
 * checking chains, names and sizes as it reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Text.RegularExpressions;
namespace AlleZa{internal sealed class CleanVmDisk:IDisposable{internal const long Offset=1048576;readonly FileStream file;readonly uint sectors,fatSize,clusters,root;readonly int clusterBytes;readonly long fatStart,dataStart;
[DllImport("kernel32.dll",SetLastError=true)]static extern bool DeviceIoControl(SafeFileHandle h,uint code,IntPtr input,uint il,IntPtr output,uint ol,out uint returned,IntPtr ov);
/// <summary>
/// Little-endian helpers: Put stores the low n bytes of v at p, and Get rebuilds them, so
/// Put(b,11,512,2) writes 00 02.
/// </summary>
static void Put(byte[]b,int p,uint v,int n){for(int a=0;a<n;a++)b[p+a]=(byte)(v>>(a*8));}static uint Get(byte[]b,int p,int n){uint a=0;for(int c=0;c<n;c++)a|=(uint)b[p+c]<<(c*8);return a;}
/// <summary>
/// The loop searches for a FAT size, in sectors, that covers every 16-sector cluster left after 32
/// reserved sectors and two FATs. For 1 GiB, total is 2095104 and the guesses run 1, 1023, 1022 and
/// settle at 1022, giving 130814 clusters. Fewer than 65525 clusters would not be FAT32. The marker
/// pattern keeps the name within an 8.3 short name.
/// </summary>
internal static void Create(string path,long size,string marker,string nonce){BootMedia.SafeShellPath(path);if(Path.GetExtension(path)!=".img"||size<1073741824||size>17179869184)throw new IOException("Invalid temporary image.");if(!Regex.IsMatch(marker,"^[A-Z]{1,8}\\.TAG$")||!Regex.IsMatch(nonce,"^[a-f0-9]{32}$"))throw new IOException("Invalid image marker.");uint total=(uint)((size-Offset)/512),reserved=1,fat=0;for(;;){fat=(((total-32-2*reserved)/16+2)*4+511)/512;if(fat==reserved)break;reserved=fat;}uint clusters=(total-32-2*reserved)/16;if(clusters<65525)throw new IOException("FAT32 image is too small.");using(var f=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){uint r;
// FSCTL_SET_SPARSE on Windows; elsewhere SetLength leaves the unwritten space sparse by itself.
if(Environment.OSVersion.Platform!=PlatformID.Unix)DeviceIoControl(f.SafeFileHandle,0x900C4,IntPtr.Zero,0,IntPtr.Zero,0,out r,IntPtr.Zero);f.SetLength(size);byte[]mbr=new byte[512];mbr[450]=0x0C;Put(mbr,454,2048,4);Put(mbr,458,total,4);mbr[510]=0x55;mbr[511]=0xAA;f.Write(mbr,0,mbr.Length);byte[]boot=new byte[512];boot[0]=0xEB;boot[1]=0x58;boot[2]=0x90;Encoding.ASCII.GetBytes("MBUTVM  ").CopyTo(boot,3);Put(boot,11,512,2);boot[13]=16;Put(boot,14,32,2);boot[16]=2;boot[21]=0xF8;Put(boot,24,63,2);Put(boot,26,255,2);Put(boot,28,2048,4);Put(boot,32,total,4);Put(boot,36,fat,4);Put(boot,44,2,4);Put(boot,48,1,2);Put(boot,50,6,2);boot[64]=0x80;boot[66]=0x29;Put(boot,67,0x37564D42,4);Encoding.ASCII.GetBytes("MBUTBUILD  ").CopyTo(boot,71);Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot,82);boot[510]=0x55;boot[511]=0xAA;foreach(int s in new int[]{0,6}){f.Position=Offset+s*512;f.Write(boot,0,512);}
// The FSInfo sector is written at sectors 1 and 7. Its free count is clusters-2 because clusters 2
// (root) and 3 (marker) are in use, and its next-free hint is 4.
byte[]fi=new byte[512];Put(fi,0,0x41615252,4);Put(fi,484,0x61417272,4);Put(fi,488,clusters-2,4);Put(fi,492,4,4);Put(fi,508,0xAA550000,4);foreach(int s in new int[]{1,7}){f.Position=Offset+s*512;f.Write(fi,0,512);}
// Entries 0 and 1 are the reserved FAT entries. Entries 2 and 3 end the one-cluster chains of the
// root and the marker file. Both FAT copies get these 16 bytes.
byte[]fatEntries=new byte[16];Put(fatEntries,0,0x0FFFFFF8,4);Put(fatEntries,4,0xFFFFFFFF,4);Put(fatEntries,8,0x0FFFFFFF,4);Put(fatEntries,12,0x0FFFFFFF,4);for(int i=0;i<2;i++){f.Position=Offset+(32+i*(long)fat)*512;f.Write(fatEntries,0,fatEntries.Length);}
// Cluster 3 starts 8192 bytes (16 sectors) after the root cluster. Flush(true) writes the data
// through to disk before the stream closes.
byte[]d=new byte[32];Encoding.ASCII.GetBytes(marker.Split('.')[0].PadRight(8)+"TAG").CopyTo(d,0);d[11]=0x20;Put(d,26,3,2);byte[]nb=Encoding.ASCII.GetBytes(nonce+"\r\n");Put(d,28,(uint)nb.Length,4);long root=Offset+(32+2L*fat)*512;f.Position=root;f.Write(d,0,d.Length);f.Position=root+8192;f.Write(nb,0,nb.Length);f.Flush(true);}}
/// <summary>
/// Zero values at offsets 17 and 22 and exactly two FATs are required for a FAT32 layout. The
/// cluster size must be a power of two of at most 128 sectors. The FAT must hold clusters+2
/// four-byte entries. The stream is disposed on failure because a constructor that throws never
/// reaches Dispose.
/// </summary>
internal CleanVmDisk(string path){BootMedia.SafeShellPath(path);if(Path.GetExtension(path)!=".img")throw new IOException("Only a temporary image file is supported.");file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);try{byte[]b=Read(Offset,512);if(Get(b,11,2)!=512||b[510]!=0x55||b[511]!=0xAA||b[16]!=2||Get(b,17,2)!=0||Get(b,22,2)!=0)throw new IOException("Invalid FAT32 result disk.");int spc=b[13];if(spc==0||spc>128||(spc&(spc-1))!=0)throw new IOException("Invalid cluster size.");sectors=Get(b,32,4);fatSize=Get(b,36,4);uint reserved=Get(b,14,2);root=Get(b,44,4);clusterBytes=spc*512;if(reserved<1||fatSize<1||(long)sectors<=reserved+2L*fatSize||Offset+(long)sectors*512>file.Length)throw new IOException("Invalid result-disk bounds.");clusters=(uint)((sectors-reserved-2L*fatSize)/spc);if(clusters<65525||((long)clusters+2)*4>(long)fatSize*512||root<2||root>=clusters+2)throw new IOException("Invalid result-disk geometry.");fatStart=Offset+(long)reserved*512;dataStart=Offset+(reserved+2L*fatSize)*512;}catch{file.Dispose();throw;}}
/// <summary>
/// Comparing against Length-count avoids overflowing position+count. The loop runs again because
/// Read may return fewer bytes than asked, and 0 means the image ended early.
/// </summary>
byte[]Read(long position,int count){if(position<0||count<0||position>file.Length-count)throw new IOException("Image read outside bounds.");file.Position=position;byte[]b=new byte[count];int o=0;while(o<count){int n=file.Read(b,o,count-o);if(n==0)throw new EndOfStreamException();o+=n;}return b;}
/// <summary>
/// Lazily follows the FAT, masking each entry to 28 bits and stopping at 0x0FFFFFF8 or above. A
/// cluster below 2, past the last one, or already seen throws, so a looping chain ends.
/// </summary>
IEnumerable<uint>Chain(uint first){var seen=new HashSet<uint>();uint c=first;while(c<0x0FFFFFF8){if(c<2||c>=clusters+2||!seen.Add(c))throw new IOException("Invalid or circular result-disk chain.");yield return c;c=Get(Read(fatStart+(long)c*4,4),0,4)&0x0FFFFFFF;}}
internal sealed class Entry{internal string Name;internal uint Cluster,Size;internal bool Directory;}
/// <summary>
/// Long-name pieces (attribute 0x0F) carry 13 UTF-16 characters each, end at 0 or 0xFFFF padding,
/// and are keyed by sequence numbers 1 to 20. The 0x40 flag begins a new name, so it drops stale
/// pieces.
/// </summary>
IEnumerable<Entry>Entries(uint first){var names=new SortedDictionary<int,string>();foreach(uint cluster in Chain(first)){var data=Read(dataStart+((long)cluster-2)*clusterBytes,clusterBytes);for(int p=0;p<data.Length;p+=32){if(data[p]==0)yield break;if(data[p]==0xE5){names.Clear();continue;}if(data[p+11]==0x0F){int seq=data[p]&31;if(seq<1||seq>20){names.Clear();continue;}if((data[p]&0x40)!=0)names.Clear();var sb=new StringBuilder();foreach(int o in new int[]{1,3,5,7,9,14,16,18,20,22,24,28,30}){char ch=(char)Get(data,p+o,2);if(ch==0||ch==0xFFFF)break;sb.Append(ch);}names[seq]=sb.ToString();continue;}
// If no pieces are held, the 8.3 name is rebuilt, so "README  TXT" becomes README.TXT. Volume
// labels and dot entries are skipped. The first cluster joins the high word at 20 with the low
// word at 26.
string name=names.Count>0?string.Concat(names.OrderBy(x=>x.Key).Select(x=>x.Value)):Encoding.ASCII.GetString(data,p,8).TrimEnd()+(Encoding.ASCII.GetString(data,p+8,3).TrimEnd().Length>0?"."+Encoding.ASCII.GetString(data,p+8,3).TrimEnd():"");names.Clear();if((data[p+11]&8)!=0||name=="."||name=="..")continue;if(string.IsNullOrWhiteSpace(name)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.EndsWith(".")||name.EndsWith(" "))throw new IOException("Invalid result file name.");yield return new Entry{Name=name,Cluster=(Get(data,p+20,2)<<16)|Get(data,p+26,2),Size=Get(data,p+28,4),Directory=(data[p+11]&16)!=0};}}}
/// <summary>
/// Looks only in the root, ignoring case. SingleOrDefault throws if two entries match.
/// </summary>
internal Entry Find(string name){return Entries(root).SingleOrDefault(e=>string.Equals(e.Name,name,StringComparison.OrdinalIgnoreCase));}
/// <summary>
/// A zero-size file returns before Chain is called, since its cluster may be 0. A chain that ends
/// before Size bytes are copied throws.
/// </summary>
void Copy(Entry e,Stream output,long limit){if(e.Directory||e.Size>limit)throw new IOException("Unexpected result file size.");long left=e.Size;if(left==0)return;foreach(uint c in Chain(e.Cluster)){int n=(int)Math.Min(left,clusterBytes);byte[]data=Read(dataStart+((long)c-2)*clusterBytes,n);output.Write(data,0,n);left-=n;if(left==0)return;}throw new IOException("Incomplete result file.");}
/// <summary>
/// Bytes FF FE select UTF-16LE; otherwise UTF-8 is used. Decoding keeps U+FEFF, so it is trimmed.
/// </summary>
internal string Text(string name){var e=Find(name);if(e==null)return null;using(var mem=new MemoryStream()){Copy(e,mem,4194304);byte[]b=mem.ToArray();return(b.Length>1&&b[0]==0xFF&&b[1]==0xFE?Encoding.Unicode:Encoding.UTF8).GetString(b).Trim('\uFEFF','\r','\n',' ');}}
internal void Extract(string destination){if(Directory.Exists(destination))throw new IOException("Result folder already exists.");Directory.CreateDirectory(destination);Walk(root,destination,0,new HashSet<uint>());}
/// <summary>
/// Depth above 4 throws, allowing the root plus four levels. The shared seen set blocks re-entering
/// a directory cluster. BOOT.WIM may reach 4294967295 bytes, the FAT32 maximum, while other files
/// stop at 64 MiB.
/// </summary>
void Walk(uint first,string destination,int depth,HashSet<uint>seen){if(depth>4||!seen.Add(first))throw new IOException("Invalid result directory.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in Entries(first)){if(!names.Add(e.Name))throw new IOException("Duplicate result name.");string target=Path.Combine(destination,e.Name);BootMedia.SafeShellPath(target);if(e.Directory){Directory.CreateDirectory(target);Walk(e.Cluster,target,depth+1,seen);}else using(var of=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None))Copy(e,of,e.Name.Equals("BOOT.WIM",StringComparison.OrdinalIgnoreCase)?4294967295L:64L*1024*1024);}}
/// <summary>
/// Entries and Chain read through this stream, so they must finish first.
/// </summary>
public void Dispose(){file.Dispose();}}}
