/*
 * Recovers files from raw bytes read through reader by checking their internal structure.
 * RecoverLocalArchives chains consecutive ZIP local entries into a rebuilt archive. Jpeg, Png and
 * ZipEnd each check a candidate offset and return a ContentHit whose Length ends the file. All of
 * them are bounded by MaxProbeBytes and poll token for cancellation, and archive salvage counts
 * decompressed bytes in salvageExpanded across every candidate. ReadOrphan parses a live or
 * deleted directory entry set of 32-byte records into an OrphanRecord.
 */
using System;
using System.Linq;

namespace AlleZa; public sealed partial class MetadataRecovery{
 void RecoverLocalArchives(){
  // Salvage is skipped for the Photos and Videos profiles. last holds the end of the furthest
  // scanned run, so a candidate inside it is not rebuilt again as a shorter archive.
  if(profile=="Photos" || profile=="Videos")return; long last=-1; int count=0;
  foreach(long start0 in zipLocalStarts){
   // Candidates that fall inside an already found content hit are skipped. Once the shared
   // decompression budget is spent, no later candidate is examined.
   long start=start0; token.ThrowIfCancellationRequested(); if(start<last || contentHits.Any(h=>start>=h.At && start<h.At+h.Length))continue; if(salvageExpanded>=MaxProbeBytes){log.WriteLine("Archive salvage validation budget reached; later candidates skipped.");break;}
   var entries=new System.Collections.Generic.List<SalvageEntry>(); var names=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase); long cur=start,total=0;
   while(entries.Count<4096 && cur<=reader.Length-30 && cur-start<(64L<<20)){token.ThrowIfCancellationRequested();var h=reader.Read(cur,30);if(U32(h,0)!=0x04034b50)break;int flags=U16(h,6),method=U16(h,8),nameLen=U16(h,26),extra=U16(h,28);long comp=U32(h,18),size=U32(h,22);
    // The run stops at the first header it cannot trust: a version above 2.0, or any flag outside
    // bits 1, 2 and 11 (2054 is 0x806, so encryption and data descriptors end it). Methods other
    // than stored or deflate also end it, as do sizes beyond the 16 MiB compressed, 32 MiB entry
    // and 64 MiB run limits. len is the whole local entry, e.g. 30 + 8-byte name + 0 extra + 100
    // compressed = 138.
    if(U16(h,4)>20||(flags&~2054)!=0||(method!=0&&method!=8)||nameLen<1||nameLen>1024||comp>16777216||size>(32L<<20)||total+size>(64L<<20)||salvageExpanded+size>MaxProbeBytes)break;long len=30+nameLen+extra+comp;if(len>reader.Length-cur|| cur-start+len>(64L<<20))break;var name=reader.Read(cur+30,nameLen);string text;
    // Names decode as strict UTF-8 when bit 11 is set, else as code page 437. Absolute, backslash,
    // drive, control-character, dot-segment and case-insensitively repeated names end the run.
    try{text=(flags&0x800)!=0?new System.Text.UTF8Encoding(false,true).GetString(name):System.Text.Encoding.GetEncoding(437).GetString(name);}catch(System.Text.DecoderFallbackException){break;}if(text.StartsWith("/")||text.Contains("\\")||text.Contains(":")||text.Any(c=>c<' ')||text.Split('/').Any(p=>p==".."||p==".")||names.Contains(text))break;
    // The size is charged to the budget before inflating, so a failed entry still counts. Output
    // past the declared size stops reading, and the entry passes only if both the byte count and
    // the CRC-32 match the header. Corrupt deflate data leaves ok false.
    bool ok=false;long produced=0;uint crc=0xffffffff;salvageExpanded+=size;try{using(var part=new SliceStream(reader,cur+30+nameLen+extra,comp))using(var source=method==0?(System.IO.Stream)part:new System.IO.Compression.DeflateStream(part,System.IO.Compression.CompressionMode.Decompress,true)){var buf=new byte[65536];int got;while((got=source.Read(buf,0,buf.Length))!=0){token.ThrowIfCancellationRequested();produced+=got;if(produced>size)break;crc=Crc(crc,buf,0,got);}ok=produced==size&&(crc^0xffffffff)==U32(h,14);}}catch(System.IO.InvalidDataException){}
    // Entries must be contiguous: the next header is expected right after this entry's compressed
    // data.
    if(!ok)break;names.Add(text);entries.Add(new SalvageEntry{At=cur,Length=len,Header=h,Name=name,Text=text});cur+=len;total+=size;
   }
   // Runs with no entries, or with only directory entries, produce nothing.
   last=Math.Max(last,cur);if(entries.Count==0 || entries.All(e=>e.Text.EndsWith("/")))continue;
   // Office Open XML packages are recognized by their two package parts plus the main part name; a
   // vbaProject.bin selects the macro-enabled extension.
   string ext="zip";if(names.Contains("[Content_Types].xml") && names.Contains("_rels/.rels")){
    if(entries.Any(e=>e.Text=="word/document.xml")) ext=names.Contains("word/vbaProject.bin")?"docm":"docx"; else if(entries.Any(e=>e.Text=="xl/workbook.xml")) ext=names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx"; else if(entries.Any(e=>e.Text=="ppt/presentation.xml")) ext=names.Contains("ppt/vbaProject.bin")?"pptm":"pptx";}
   // Local entries are copied verbatim in 64 KiB pieces, and each one's new offset is recorded.
   // The run is capped at 64 MiB, so the offsets fit in uint.
   using(var ms=new System.IO.MemoryStream()){using(var bw=new System.IO.BinaryWriter(ms,System.Text.Encoding.UTF8,true)){var offsets=new System.Collections.Generic.List<uint>();foreach(var e in entries){offsets.Add((uint)ms.Position);for(long toCopy=0;toCopy<e.Length;){token.ThrowIfCancellationRequested();int n=(int)Math.Min(65536,e.Length-toCopy);bw.Write(reader.Read(e.At+toCopy,n));toCopy+=n;}}
    // Each central header is 46 bytes plus the name. It holds the signature, version made by 20,
    // and the 24 local header bytes from version needed through name length. Then come zero extra,
    // comment, disk and internal attribute fields, and external attribute 16 for names ending in a
    // slash. The end record follows with a zero comment length. A run found at byte 4096 is saved
    // as Salvaged-1000.zip.
    uint central=(uint)ms.Position;for(int i=0;i<entries.Count;i++){var e=entries[i];bw.Write(0x02014b50u);bw.Write((ushort)20);bw.Write(e.Header,4,24);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((uint)(e.Text.EndsWith("/")?16:0));bw.Write(offsets[i]);bw.Write(e.Name);}uint cdSize=(uint)ms.Position-central;bw.Write(0x06054b50u);bw.Write((ushort)0);bw.Write((ushort)0);bw.Write((ushort)entries.Count);bw.Write((ushort)entries.Count);bw.Write(cdSize);bw.Write(central);bw.Write((ushort)0);var bytes=ms.ToArray();var note="Rebuilt archive: "+entries.Count+" CRC-checked entries; missing parts may remain. Verify the document before use.";Save("Salvaged-"+start.ToString("X")+"."+ext,"Archive entries at byte "+start+" / original folder unknown",note,bytes.Length,null,bytes,"salvage:"+start,null,null,"Rebuilt archive",0);count++;}}
  }
  log.WriteLine("Archive salvage: "+count+" rebuilt candidates; completeness is unknown. Descriptors, encryption, ZIP64 and non-contiguous entries are unsupported.");}
 static uint BE32(byte[] b,int p)=>((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];
 /// <summary>
 /// The high word must not exceed 0x7fffffff so the result stays a non-negative long; otherwise
 /// InvalidDataException is thrown.
 /// </summary>
 static long BE64(byte[] b,int p){uint hi=BE32(b,p);if(hi>0x7fffffff)throw new System.IO.InvalidDataException();return ((long)hi<<32)|BE32(b,p+4);}
 /// <summary>
 /// Builds the reflected CRC-32 table for polynomial 0xedb88320, which serves both the ZIP and PNG
 /// checks.
 /// </summary>
 static uint[] MakeCrcTable(){var t=new uint[256];for(uint n=0;n<256;n++){uint c=n;for(int k=0;k<8;k++)c=(c&1)!=0?0xedb88320^(c>>1):c>>1;t[n]=c;}return t;}
 /// <summary>
 /// Updates a running CRC without the final inversion, so chunks can be fed in sequence; callers
 /// seed it with 0xffffffff and invert the result.
 /// </summary>
 static uint Crc(uint crc,byte[] b,int p,int n){for(int i=p;i<p+n;i++)crc=CrcTable[(crc^b[i])&255]^(crc>>8);return crc;}
 /// <summary>
 /// Walks JPEG markers from the SOI at at. A hit needs a frame header and a scan before EOI, and
 /// Length counts through the EOI marker. Inside entropy-coded data, bytes are skipped to the next
 /// 0xFF, where stuffed 0x00 and restart markers keep the scan going. Marker 0x01 has no length
 /// field.
 /// </summary>
 ContentHit Jpeg(long at,long limit){long max=Math.Min(Math.Min(limit,MaxProbeBytes),reader.Length-at);if(max<16)return null;var p=new ProbeBytes(reader,at,max);if(p.Byte(0)!=255||p.Byte(1)!=216)return null;long pos=2;bool sof=false,scan=false,entropy=false;
  while(pos<max){token.ThrowIfCancellationRequested();if(entropy){while(pos<max&&p.Byte(pos)!=255){pos++;if((pos&65535)==0)token.ThrowIfCancellationRequested();}if(pos>=max)return null;}if(p.Byte(pos++)!=255)return null;while(pos<max&&p.Byte(pos)==255)pos++;if(pos>=max)return null;byte marker=p.Byte(pos++);if(entropy&&(marker==0||(marker>=0xd0&&marker<=0xd7)))continue;entropy=false;if(marker==0xd9){if(!sof||!scan)return null;return new ContentHit{At=at,Length=pos,Extension="jpg",Check="JPEG marker structure"};}if(marker==0x00||marker==0xd8||(marker>=0xd0&&marker<=0xd7)||pos+2>max)return null;if(marker==0x01)continue;int len=p.Byte(pos)*256+p.Byte(pos+1);if(len<2||len>max-pos)return null;
   // Frame markers exclude C4, C8 and CC. Precision, height and width must be nonzero, and the
   // length must equal 8 + 3 per component, e.g. 3 components give 17.
   if(marker>=0xc0&&marker<=0xcf&&marker!=0xc4&&marker!=0xc8&&marker!=0xcc){if(len<11||p.Byte(pos+2)==0||(p.Byte(pos+3)|p.Byte(pos+4))==0||(p.Byte(pos+5)|p.Byte(pos+6))==0)return null;int nc=p.Byte(pos+7);if(nc<1||nc>4||len!=8+nc*3)return null;sof=true;}if(marker==0xda){if(!sof||len<6)return null;scan=true;entropy=true;}pos+=len;}return null;}
 /// <summary>
 /// A PNG must start with an IHDR of length 13, nonzero width and height, compression and filter 0,
 /// and interlace 0 or 1. Every chunk's CRC over type and data is checked. At least one IDAT must
 /// come before an empty IEND, and Length ends after IEND's CRC.
 /// </summary>
 ContentHit Png(long at){long max=Math.Min(MaxProbeBytes,reader.Length-at);if(max<45)return null;var sig=reader.Read(at,8);if(!sig.SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))return null;long pos=8;bool ihdr=false,idat=false;for(int chunks=0;pos<=max-12&&++chunks<100000;){token.ThrowIfCancellationRequested();var h=reader.Read(at+pos,8);long len=BE32(h,0);string typ=Ascii(h,4,4);if(len>max-pos-12||!h.Skip(4).All(x=>(x>=65&&x<=90)||(x>=97&&x<=122)))return null;if(!ihdr&&(typ!="IHDR"||len!=13))return null;if(typ=="IHDR"){if(ihdr||len!=13)return null;var d=reader.Read(at+pos+8,13);if(BE32(d,0)==0||BE32(d,4)==0||d[10]!=0||d[11]!=0||d[12]>1)return null;ihdr=true;}uint crc=Crc(0xffffffff,h,4,4);for(long got=0;got<len;got+=65536){token.ThrowIfCancellationRequested();int n=(int)Math.Min(65536,len-got);var data=reader.Read(at+pos+8+got,n);crc=Crc(crc,data,0,data.Length);}if((crc^0xffffffff)!=BE32(reader.Read(at+pos+8+len,4),0))return null;if(typ=="IDAT")idat=true;pos+=len+12;if(typ=="IEND"){if(len!=0||!ihdr||!idat)return null;return new ContentHit{At=at,Length=pos,Extension="png",Check="PNG chunk checksums"};}}return null;}
 /// <summary>
 /// Works back from an end-of-central-directory record at endAt. The archive start is endAt minus
 /// the directory size minus the directory offset, e.g. 10000 - 500 - 9000 = 500, and Length runs
 /// through the trailing comment. Multi-disk records, and a start without a local header signature,
 /// are rejected.
 /// </summary>
 ContentHit ZipEnd(long endAt){if(endAt>reader.Length-22)return null;var e=reader.Read(endAt,22);int comments=U16(e,20),entries=U16(e,10);long size=U32(e,12),rel=U32(e,16);if(U16(e,4)!=0||U16(e,6)!=0||entries<1||entries>20000||entries!=U16(e,8)||size>MaxProbeBytes||rel>MaxProbeBytes)return null;long start=endAt-size-rel,final=endAt+22+comments-start;if(start<0||final>MaxProbeBytes||final>reader.Length-start||U32(reader.Read(start,4),0)!=0x04034b50)return null;var crcs=new System.Collections.Generic.List<uint>();var sizes=new System.Collections.Generic.List<long>();var names=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);long pos=start+rel;long expanded=0;
  // Each central entry must match its local header's flags, method, name length and name bytes,
  // and must point inside the data before the directory. Names must be unique, the summed
  // uncompressed size must stay within MaxProbeBytes, and the walk must end exactly at endAt.
  // Every entry is then inflated through ZipArchive and checked by index against its recorded size
  // and CRC.
  for(int i=0;i<entries;i++){token.ThrowIfCancellationRequested();if(pos>endAt-46)return null;var h=reader.Read(pos,46);int nameLen=U16(h,28),extra=U16(h,30),comment=U16(h,32),flags=U16(h,8),method=U16(h,10);if((method!=0&&method!=8)||!((flags&1)==0)||(U32(h,0)!=0x02014b50||U16(h,34)!=0||nameLen<1||pos+46+nameLen+extra+comment>endAt))return null;long localRel=U32(h,42);if(localRel>rel-30)return null;var local=reader.Read(start+localRel,30);if(U32(local,0)!=0x04034b50||U16(local,6)!=flags||U16(local,8)!=method||U16(local,26)!=nameLen)return null;long localPayload=localRel+30+nameLen+U16(local,28),len=U32(h,20);if(localPayload>rel||len>rel-localPayload)return null;var localName=reader.Read(pos+46,nameLen);var name=System.Text.Encoding.UTF8.GetString(localName);if(!reader.Read(start+localRel+30,nameLen).SequenceEqual(localName)||!names.Add(name)){return null;}long usize=U32(h,24);expanded+=usize;if(expanded>MaxProbeBytes)return null;crcs.Add(U32(h,16));sizes.Add(usize);pos+=46+nameLen+extra+comment;}if(pos!=endAt)return null;string ext="zip";using(var part=new SliceStream(reader,start,final))using(var za=new System.IO.Compression.ZipArchive(part,System.IO.Compression.ZipArchiveMode.Read)){if(za.Entries.Count!=entries)return null;var buf=new byte[65536];for(int i=0;i<entries;i++){token.ThrowIfCancellationRequested();if(za.Entries[i].Length!=sizes[i])return null;long got=0;uint crc=0xffffffff;using(var s=za.Entries[i].Open())for(int n;(n=s.Read(buf,0,buf.Length))!=0;){token.ThrowIfCancellationRequested();got+=n;if(got>sizes[i])return null;crc=Crc(crc,buf,0,n);}if(got!=sizes[i]||(crc^0xffffffff)!=crcs[i])return null;}}
  if(names.Contains("[Content_Types].xml")&&names.Contains("_rels/.rels"))ext=names.Contains("word/document.xml")?(names.Contains("word/vbaProject.bin")?"docm":"docx"):names.Contains("xl/workbook.xml")?(names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx"):names.Contains("ppt/presentation.xml")?(names.Contains("ppt/vbaProject.bin")?"pptm":"pptx"):ext;return new ContentHit{At=start,Length=final,Extension=ext,Check="ZIP directory and every entry CRC"};}
 /// <summary>
 /// Progress at 80 or above also records a measurement keyed by the message.
 /// </summary>
 void AdvancedProgress(double value,string message){token.ThrowIfCancellationRequested();if(value>=80)Measure("rebuild-"+message,message,0,0);if(progress!=null)progress(value,message);}
 /// <summary>
 /// For example, photo.JPEG gives jpg, clip.m4v gives mp4, and a name without an extension gives an
 /// empty string.
 /// </summary>
 static string NormalExtension(string name){string x=System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant();return x=="jpeg"||x=="jpe"?"jpg":x=="m4v"?"mp4":x;}
 /// <summary>
 /// Null hits are ignored. At most 100,000 hits are stored; after that an IOException stops the
 /// search and the collected hits are kept.
 /// </summary>
 void AddHit(ContentHit hit){if(hit==null)return;if(contentHits.Count>=100000)throw new System.IO.IOException("The additional search reached its 100,000 file-candidate limit. Earlier results remain available; see records.log.");contentHits.Add(hit);}
 /// <summary>
 /// Parses a directory entry set: a primary 32-byte entry, a stream entry at byte 32, and name
 /// entries of 15 UTF-16 characters each. Type byte 5 marks a deleted set, and every secondary
 /// entry must share its in-use bit. The secondary count must equal 1 + ceil(name length / 15),
 /// e.g. a 20-character name needs 3, making the set 128 bytes. The checksum rotates right and adds
 /// every byte except bytes 2 and 3, restoring the in-use bit on deleted entries.
 /// </summary>
 OrphanRecord ReadOrphan(long at){if(at>reader.Length-96)return null;var h=reader.Read(at,64);int records=h[1],nameBytes=h[35];bool deleted=h[0]==5;if(records<2||records>18||nameBytes==0||records!=1+(nameBytes+14)/15||(h[32]&0x7f)!=0x40||((h[32]&0x80)!=0)==deleted||(h[33]&0xfc)!=0||(h[33]&1)==0)return null;int total=(records+1)*32;if(at>reader.Length-total)return null;var buf=reader.Read(at,total);ushort checksum=0;for(int b=0;b<total;b++)if(b!=2&&b!=3){byte x=buf[b];if(deleted&&b%32==0)x|=0x80;checksum=(ushort)((checksum>>1)+((checksum&1)!=0?0x8000:0)+x);}
  // Reserved fields must be zero, and the packed timestamp must give a real month, day, hour,
  // minute and two-second count.
  if(checksum!=U16(buf,2)||(U16(buf,4)&~0x37)!=0||U16(buf,6)!=0||buf.Skip(25).Take(7).Any(x=>x!=0)||buf[34]!=0||U16(buf,38)!=0||U32(buf,48)!=0)return null;uint dos=U32(buf,8);int month=(int)(dos>>21&15),day=(int)(dos>>16&31);if(day<1||day>31||month<1||month>12||(dos>>11&31)>23||(dos>>5&63)>59||(dos&31)>29)return null;
  var name=new System.Text.StringBuilder();for(int r=2;r<=records;r++){int o=r*32;if((buf[o]&0x7f)!=0x41||((buf[o]&0x80)!=0)==deleted||buf[o+1]!=0)return null;name.Append(System.Text.Encoding.Unicode.GetString(buf,o+2,Math.Min(15,nameBytes-name.Length)*2));}string s=name.ToString();if(!NameOK(s))return null;
  // The name hash is checked only for ASCII names, over the uppercased name as UTF-16
  // little-endian bytes. The data length must equal the valid data length, and the first cluster
  // must lie in 2 to 0xfffffff6.
  if(s.All(c=>c<128)){ushort nameChecksum=0;foreach(char c in s.ToUpperInvariant())foreach(byte b in new byte[]{(byte)c,0})nameChecksum=(ushort)((nameChecksum>>1)+((nameChecksum&1)!=0?0x8000:0)+b);if(nameChecksum!=U16(buf,36))return null;}long length=U64(buf,56);long cluster=U32(buf,52);if(length<=0||length>reader.Length||U64(buf,40)!=length||cluster<2||cluster>0xffff_fff6)return null;return new OrphanRecord{At=at,Cluster=cluster,Length=length,Name=s,NameHash=U16(buf,36),Directory=(U16(buf,4)&0x10)!=0,Contiguous=(buf[33]&2)!=0};}
}
