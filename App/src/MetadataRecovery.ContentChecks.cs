/*
 * Recovers files from raw bytes by checking their internal structure: ZIP archives, JPEG and PNG
 * images, and orphaned directory entry sets. RecoverLocalArchives walks candidate local-header
 * offsets in zipLocalStarts and skips any that lie inside a range already in contentHits. For each
 * remaining start it CRC-checks consecutive entries and writes a new central directory through
 * Save. Jpeg, Png and ZipEnd each return a ContentHit or null, and AddHit collects the non-null
 * ones. Every probe shares reader, token and MaxProbeBytes, and archive salvage also charges
 * decompressed bytes to salvageExpanded.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text;
namespace AlleZa { public sealed partial class MetadataRecovery {
 void RecoverLocalArchives(){
  // skipBefore holds the furthest offset any earlier chain reached, so a start inside an
  // already-walked chain is not rebuilt again.
  if(profile=="Photos"||profile=="Videos")return; long skipBefore=-1;int rebuilt=0;
  foreach(var start in zipLocalStarts){
   token.ThrowIfCancellationRequested(); if(start<skipBefore)continue;
   // A ZIP directory has stricter sizing; an equally valid local-header sequence that overlaps one must remain the preferred candidate.
   if(contentHits.Any(h=>start>=h.At&&start<h.At+h.Length))continue;
   // The budget is checked once per candidate here and again per entry below, so a chain can stop
   // partway through.
   if(salvageExpanded>=MaxProbeBytes){log.WriteLine("Archive salvage validation budget reached; later candidates skipped.");break;}
   var entries=new List<SalvageEntry>(); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long p=start; long total=0;
   while(entries.Count<4096&&p<=reader.Length-30&&p-start<64<<20){ token.ThrowIfCancellationRequested(); var h=reader.Read(p,30); if(U32(h,0)!=0x04034b50)break;
    // Each chain is capped at 4096 entries and a 64 MiB span from start.
    int flags=U16(h,6),method=U16(h,8),nlen=U16(h,26),xlen=U16(h,28); long packed=U32(h,18),size=U32(h,22);
    // Version needed must be at most 20, and the only flags allowed are 0x806 (deflate options and
    // UTF-8 names). Encrypted entries and data descriptors therefore end the chain, as does any
    // method other than stored or deflate.
    if(U16(h,4)>20||(flags&~0x806)!=0||(method!=0&&method!=8)||nlen<1||nlen>1024||packed>16<<20||size>32<<20||total+size>64L<<20||salvageExpanded+size>MaxProbeBytes)break;
    // clen is the whole local record: a 30-byte header, then the name, extra field and packed
    // data. A name of 8 and extra of 0 with packed 100 gives 138.
    long clen=30+nlen+xlen+packed; if(clen>reader.Length-p||p-start+clen>64L<<20)break;
    // With flag 0x800 the name is decoded as strict UTF-8, which throws on bad bytes, and
    // otherwise as code page 437. A decode failure ends the chain.
    var namb=reader.Read(p+30,nlen); string name; try{name=(flags&0x800)!=0?new UTF8Encoding(false,true).GetString(namb):Encoding.GetEncoding(437).GetString(namb);}catch(DecoderFallbackException){break;}
    // Names that are absolute, contain backslashes, colons, control characters or dot segments, or
    // repeat an earlier name ignoring case, end the chain.
    if(name.StartsWith("/")||name.Contains("\\")||name.Contains(":")||name.Any(c=>c<32))break; var parts=name.Split('/'); if(parts.Any(z=>z==".."||z==".")||names.Contains(name))break;
    bool ok=false;long n=0;uint crc=0xffffffff;
    // The size is charged before verification, so entries that fail still use up budget.
    salvageExpanded+=size;
    // Reading stops once output exceeds the declared size. The entry is accepted only if the byte
    // count equals size exactly and the final CRC matches the one at header offset 14. Corrupt
    // deflate data leaves ok false.
    try{using(var slice=new SliceStream(reader,p+30+nlen+xlen,packed))using(Stream ds=method==8?(Stream)new System.IO.Compression.DeflateStream(slice,System.IO.Compression.CompressionMode.Decompress,true):slice){var b=new byte[65536];int r;while((r=ds.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();n+=r;if(n>size)break;crc=Crc(crc,b,0,r);}ok=n==size&&(crc^0xffffffff)==U32(h,14);}}catch(InvalidDataException){}
    if(!ok)break; names.Add(name); entries.Add(new SalvageEntry{At=p,Length=clen,Header=h,Name=namb,Text=name}); p+=clen;total+=size;
   }
   skipBefore=Math.Max(skipBefore,p);
   // Chains made only of folder entries carry no content and are not saved.
   if(entries.Count==0||entries.All(e=>e.Text.EndsWith("/")))continue;
   // A package with [Content_Types].xml and _rels/.rels is typed by its main part, and a
   // vbaProject.bin in that folder picks the macro-enabled extension.
   string ext="zip"; if(names.Contains("[Content_Types].xml")&&names.Contains("_rels/.rels")){ if(entries.Any(e=>e.Text=="word/document.xml"))ext=names.Contains("word/vbaProject.bin")?"docm":"docx"; else if(entries.Any(e=>e.Text=="xl/workbook.xml"))ext=names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx"; else if(entries.Any(e=>e.Text=="ppt/presentation.xml"))ext=names.Contains("ppt/vbaProject.bin")?"pptm":"pptx"; }
   using(var ms=new MemoryStream())using(var bw=new BinaryWriter(ms,Encoding.UTF8,true)){
    var offsets=new List<uint>();
    // Each local record is copied verbatim in 64 KiB blocks, and its new offset is recorded for
    // the central directory.
    foreach(var e in entries){offsets.Add((uint)ms.Position); long pos=0; while(pos<e.Length){token.ThrowIfCancellationRequested();int n=(int)Math.Min(65536,e.Length-pos);bw.Write(reader.Read(e.At+pos,n));pos+=n;}}
    uint cd=(uint)ms.Position;
    // After the signature and version made by, header bytes 4 to 27 run from version needed to
    // name length. Four zero fields follow: extra length, comment length, disk start and internal
    // attributes. External attribute 16 marks names ending in a slash as directories.
    for(int i=0;i<entries.Count;i++){var e=entries[i];bw.Write(0x02014b50);bw.Write((ushort)20);bw.Write(e.Header,4,24);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write(e.Text.EndsWith("/")?16u:0u);bw.Write(offsets[i]);bw.Write(e.Name);}
    // The end record has zero disk numbers, the same entry count twice (at most 4096, so it fits a
    // ushort), the directory size and offset, and an empty comment.
    uint cds=(uint)ms.Position-cd;bw.Write(0x06054b50);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)entries.Count);bw.Write((ushort)entries.Count);bw.Write(cds);bw.Write(cd);bw.Write((ushort)0);
    var rebuiltBytes=ms.ToArray(); var note="Rebuilt archive: "+entries.Count+" CRC-checked entries; missing parts may remain. Verify the document before use.";
    // The name carries the hex start offset; for example, start 4096 gives Salvaged-1000.zip.
    Save("Salvaged-"+start.ToString("X")+"."+ext,"Archive entries at byte "+start+" / original folder unknown",note,rebuiltBytes.Length,null,rebuiltBytes,"salvage:"+start,null,null,"Rebuilt archive",0);rebuilt++;
   }
  }
  log.WriteLine("Archive salvage: "+rebuilt+" rebuilt candidates; completeness is unknown. Descriptors, encryption, ZIP64 and non-contiguous entries are unsupported.");
 }
 static uint BE32(byte[]b,int p){return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];}
 /// <summary>
 /// A high word above 0x7fffffff throws, so the result is never negative.
 /// </summary>
 static long BE64(byte[]b,int p){uint hi=BE32(b,p);if(hi>0x7fffffff)throw new InvalidDataException();return ((long)hi<<32)|BE32(b,p+4);}
 /// <summary>
 /// Builds the reflected CRC-32 table for polynomial 0xEDB88320, the checksum used by ZIP and PNG.
 /// </summary>
 static uint[] MakeCrcTable(){var t=new uint[256];for(uint n=0;n<256;n++){uint c=n;for(int k=0;k<8;k++)c=(c&1)!=0?(0xedb88320u^(c>>1)):(c>>1);t[n]=c;}return t;}
 /// <summary>
 /// Callers seed with 0xffffffff and XOR the final value with 0xffffffff.
 /// </summary>
 static uint Crc(uint crc,byte[]b,int p,int n){for(int i=p;i<p+n;i++)crc=CrcTable[(crc^b[i])&0xff]^(crc>>8);return crc;}
 /// <summary>
 /// Walks markers from the start-of-image marker. Inside entropy-coded data it scans to the next
 /// 0xFF, and runs of 0xFF fill bytes are skipped.
 /// </summary>
 ContentHit Jpeg(long at,long limit){long len=Math.Min(Math.Min(limit,MaxProbeBytes),reader.Length-at);if(len<16)return null;var b=new ProbeBytes(reader,at,len);if(b.Byte(0)!=0xff||b.Byte(1)!=0xd8)return null;long p=2;bool sof=false,scan=false,inEntropy=false;
  while(p<len){ token.ThrowIfCancellationRequested(); if(inEntropy){while(p<len&&b.Byte(p)!=0xff){p++;if((p&65535)==0)token.ThrowIfCancellationRequested();}if(p>=len)return null;} if(b.Byte(p++)!=0xff)return null;while(p<len&&b.Byte(p)==0xff)p++;if(p>=len)return null;byte m=b.Byte(p++);
   // Stuffed zero bytes and restart markers belong to the scan data, so scanning continues.
   if(inEntropy&&(m==0||(m>=0xd0&&m<=0xd7)))continue; inEntropy=false;
   // End of image counts only after a frame header and a scan. Length ends just past the marker.
   if(m==0xd9){if(!sof||!scan)return null;return new ContentHit{At=at,Length=p,Extension="jpg",Check="JPEG marker structure"};}
   // A stray zero, a second start-of-image or a restart outside a scan rejects the data. Marker
   // 0x01 has no length field. The segment length includes its own two bytes.
   if(m==0||m==0xd8||(m>=0xd0&&m<=0xd7)||p+2>len)return null;if(m==1)continue;int seg=b.Byte(p)*256+b.Byte(p+1);if(seg<2||seg>len-p)return null;
   // Frame markers are C0 to CF, except C4, C8 and CC. They need nonzero precision, height and
   // width and 1 to 4 components, with the length equal to 8 plus 3 per component; 3 components
   // give 17.
   if(m>=0xc0&&m<=0xcf&&m!=0xc4&&m!=0xc8&&m!=0xcc){if(seg<11||b.Byte(p+2)==0||(b.Byte(p+3)|b.Byte(p+4))==0||(b.Byte(p+5)|b.Byte(p+6))==0)return null;int comps=b.Byte(p+7);if(comps<1||comps>4||seg!=8+comps*3)return null;sof=true;}
   if(m==0xda){if(!sof||seg<6)return null;scan=true;inEntropy=true;}
   p+=seg;
  }return null;}
 /// <summary>
 /// 45 bytes is the smallest possible file: an 8-byte signature, a 25-byte IHDR chunk and a 12-byte
 /// IEND chunk.
 /// </summary>
 ContentHit Png(long at){long end=Math.Min(MaxProbeBytes,reader.Length-at);if(end<45)return null;var sig=reader.Read(at,8);if(!sig.SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))return null;long p=8;bool ihdr=false,data=false;int n=0;
  while(p<=end-12&&++n<100000){ token.ThrowIfCancellationRequested(); var c=reader.Read(at+p,8);long l=BE32(c,0); string type=Ascii(c,4,4); if(l>end-p-12||!Enumerable.Range(4,4).All(i=>(c[i]>=65&&c[i]<=90)||(c[i]>=97&&c[i]<=122)))return null;if(!ihdr&&(type!="IHDR"||l!=13))return null;
   // IHDR must come first with length 13. Width and height must be nonzero, compression and filter
   // must be 0, and interlace must be 0 or 1.
   if(type=="IHDR"){if(ihdr||l!=13)return null;var h=reader.Read(at+p+8,13);if(BE32(h,0)==0||BE32(h,4)==0||h[10]!=0||h[11]!=0||h[12]>1)return null;ihdr=true;}
   // The chunk CRC covers the four type bytes and the data, streamed in 64 KiB blocks.
   uint crc=Crc(0xffffffff,c,4,4);for(long pos=0;pos<l;){ token.ThrowIfCancellationRequested(); int nn=(int)Math.Min(65536,l-pos);var b=reader.Read(at+p+8+pos,nn);crc=Crc(crc,b,0,b.Length);pos+=nn;}
   // IEND must be empty and follow at least one IDAT.
   if((crc^0xffffffff)!=BE32(reader.Read(at+p+8+l,4),0))return null;if(type=="IDAT")data=true;p+=l+12;if(type=="IEND"){if(l!=0||!ihdr||!data)return null;return new ContentHit{At=at,Length=p,Extension="png",Check="PNG chunk checksums"};}
  }return null;}
 /// <summary>
 /// Both disk numbers must be zero, and the entry count on this disk must equal the total.
 /// </summary>
 ContentHit ZipEnd(long endAt){if(endAt>reader.Length-22)return null;var e=reader.Read(endAt,22);int total=U16(e,10),comment=U16(e,20);long size=U32(e,12),offset=U32(e,16);if(U16(e,4)!=0||U16(e,6)!=0||total<1||total>20000||total!=U16(e,8)||size>MaxProbeBytes||offset>MaxProbeBytes)return null;
  // The archive start is the end record position minus the directory size and offset. For an end
  // record at 5000 with size 200 and offset 4000, that gives 800, and the length runs to the end
  // of the comment.
  long start=endAt-size-offset;long len=endAt+22+comment-start;if(start<0||len>MaxProbeBytes||len>reader.Length-start||U32(reader.Read(start,4),0)!=0x04034b50)return null;
  var crcs=new List<uint>();var sizes=new List<long>();var names=new HashSet<string>(StringComparer.Ordinal);long p=start+offset;long total0=0;
  for(int n=0;n<total;n++){ token.ThrowIfCancellationRequested(); if(p>endAt-46)return null;var h=reader.Read(p,46);int nlen=U16(h,28),flen=U16(h,30),clen=U16(h,32);int flags=U16(h,8),method=U16(h,10);long packed=U32(h,20),raw=U32(h,24),local=U32(h,42);
   // Encrypted entries, methods other than stored or deflate, and nonzero disk starts are
   // rejected. Each local header must leave 30 bytes before the directory.
   if(U32(h,0)!=0x02014b50||(flags&1)!=0||(method!=0&&method!=8)||U16(h,34)!=0||nlen<1||p+46+nlen+flen+clen>endAt||local>offset-30)return null;
   // The local header must agree with the directory on flags, method and name length, and its data
   // must end before the directory.
   var lh=reader.Read(start+local,30);if(U32(lh,0)!=0x04034b50||U16(lh,6)!=flags||U16(lh,8)!=method||U16(lh,26)!=nlen)return null;long data=local+30+nlen+U16(lh,28);if(data>offset||packed>offset-data)return null;
   // Name bytes must match in both headers, and decoded names must be unique by ordinal
   // comparison.
   var name=reader.Read(p+46,nlen);if(!name.SequenceEqual(reader.Read(start+local+30,nlen)))return null;var text=Encoding.UTF8.GetString(name);if(!names.Add(text))return null;
   total0+=raw;if(total0>MaxProbeBytes)return null;crcs.Add(U32(h,16));sizes.Add(raw);p+=46+nlen+flen+clen;
  } if(p!=endAt)return null;
  // Entry decompression is the only decisive ZIP proof: all entries decode,
  // have their exact raw lengths, and the stored member CRCs match.
  using(var sr=new SliceStream(reader,start,len)){using(var z=new System.IO.Compression.ZipArchive(sr,System.IO.Compression.ZipArchiveMode.Read)){if(z.Entries.Count!=total)return null;var buf=new byte[65536];for(int i=0;i<total;i++){ token.ThrowIfCancellationRequested(); if(z.Entries[i].Length!=sizes[i])return null;long n=0;uint crc=0xffffffff;using(var s=z.Entries[i].Open()){int r;while((r=s.Read(buf,0,buf.Length))>0){token.ThrowIfCancellationRequested();n+=r;if(n>sizes[i])return null;crc=Crc(crc,buf,0,r);}}if(n!=sizes[i]||(crc^0xffffffff)!=crcs[i])return null;}}}
  string ext="zip";if(names.Contains("[Content_Types].xml")&&names.Contains("_rels/.rels")){if(names.Contains("word/document.xml"))ext=names.Contains("word/vbaProject.bin")?"docm":"docx";else if(names.Contains("xl/workbook.xml"))ext=names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx";else if(names.Contains("ppt/presentation.xml"))ext=names.Contains("ppt/vbaProject.bin")?"pptm":"pptx";}
  return new ContentHit{At=start,Length=len,Extension=ext,Check="ZIP directory and every entry CRC"};
 }
 /// <summary>
 /// Steps at 80 or above are also timed under a key built from the message.
 /// </summary>
 void AdvancedProgress(double value,string message){token.ThrowIfCancellationRequested();if(value>=80)Measure("rebuild-"+message,message,0,0);if(progress!=null)progress(value,message);}
 /// <summary>
 /// Lowercases the extension without its dot, mapping jpeg and jpe to jpg and m4v to mp4.
 /// </summary>
 static string NormalExtension(string name){string x=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();return x=="jpeg"||x=="jpe"?"jpg":(x=="m4v"?"mp4":x);}
 /// <summary>
 /// Null hits are ignored. The 100,000th addition succeeds, and the next one throws.
 /// </summary>
 void AddHit(ContentHit hit){if(hit==null)return;if(contentHits.Count>=100000)throw new IOException("The additional search reached its 100,000 file-candidate limit. Earlier results remain available; see records.log.");contentHits.Add(hit);}
 OrphanRecord ReadOrphan(long at){if(at>reader.Length-96)return null;var b=reader.Read(at,64);int first=b[1],count=b[35];bool deleted=b[0]==5;
  // The secondary count must equal 1 plus the name entries, at 15 characters each; a 20-character
  // name gives 1+(34/15)=3. The next entry's in-use bit must match the deleted state.
  if(first<2||first>18||count==0||first!=1+(count+14)/15||(b[32]&0x7f)!=64||(((b[32]&0x80)==0)!=deleted)||(b[33]&0xfc)!=0||(b[33]&1)==0)return null;
  int total=(first+1)*32;if(at>reader.Length-total)return null;var set=reader.Read(at,total);
  // The stored checksum bytes 2 and 3 are skipped. For deleted sets the in-use bit is restored in
  // each type byte before summing.
  ushort sum=0;for(int j=0;j<total;j++){if(j==2||j==3)continue;byte bb=set[j];if(deleted&&j%32==0)bb|=0x80;sum=(ushort)((sum>>1)+((sum&1)!=0?0x8000:0)+bb);}
  if(sum!=U16(set,2)||(U16(set,4)&~0x37)!=0||U16(set,6)!=0||set.Skip(25).Take(7).Any(x=>x!=0)||set[34]!=0||U16(set,38)!=0||U32(set,48)!=0)return null;
  // Packed date and time: day 1 to 31, month 1 to 12, hour at most 23, minute at most 59, and
  // two-second units at most 29.
  uint d=U32(set,8);int day=(int)((d>>16)&31),month=(int)((d>>21)&15);if(day<1||day>31||month<1||month>12||((d>>11)&31)>23||((d>>5)&63)>59||(d&31)>29)return null;
  var sb=new System.Text.StringBuilder();
  // Each name entry holds 15 UTF-16 characters, and the last one takes only the remainder; 20
  // characters split into 15 and 5.
  for(int e=2;e<=first;e++){int off=e*32;if((set[off]&0x7f)!=0x41||((set[off]&0x80)==0)!=deleted||set[off+1]!=0)return null;sb.Append(Encoding.Unicode.GetString(set,off+2,Math.Min(15,count-sb.Length)*2));}
  if(!NameOK(sb.ToString()))return null;
  // Verify the stored name hash when the name is plain ASCII.
  if(sb.ToString().All(c=>c<128)){ushort x=0;foreach(char c in sb.ToString().ToUpperInvariant()){foreach(byte q in new[]{(byte)c,(byte)0}){x=(ushort)((x>>1)+((x&1)!=0?0x8000:0)+q);}}if(x!=U16(set,36))return null;}
  // Both stored lengths must match and be positive, and the first cluster must lie between 2 and
  // 0xFFFFFFF6.
  long size=U64(set,56);ulong cluster=U32(set,52);if(size<=0||size>reader.Length||U64(set,40)!=size||cluster<2||cluster>0xfffffff6)return null;
  return new OrphanRecord{At=at,Cluster=(long)cluster,Length=size,Name=sb.ToString(),NameHash=U16(set,36),Directory=(U16(set,4)&0x10)!=0,Contiguous=(set[33]&2)!=0};}
}}
