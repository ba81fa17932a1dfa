/*
 * Finds and checks file contents in a raw byte source read through `reader`. It rebuilds ZIP
 * archives from runs of local entry headers, confirms JPEG, PNG and ZIP end-record candidates by
 * walking their structure, and parses orphaned 32-byte directory entry sets. The methods share
 * `token` for cancellation, `MaxProbeBytes` as a size cap, `salvageExpanded` as a running
 * decompression budget, and `contentHits`. Hits stored through `AddHit` before
 * `RecoverLocalArchives` runs are skipped by it, because any local header start inside a hit is
 * passed over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace AlleZa
{
    public sealed partial class MetadataRecovery
    {
        /// <summary>
        /// Walks each recorded local-header offset and follows consecutive entries until one fails
        /// a check. It then writes the verified entries, plus a new central directory and end
        /// record, into a fresh archive that is passed to `Save`.
        /// </summary>
        void RecoverLocalArchives()
        {
            if (profile=="Photos" || profile=="Videos") return;
            // `scanned` is the end of the furthest run already walked, so later starts that fall
            // inside that run are not rebuilt a second time.
            long scanned=-1; int recovered=0;
            foreach(long start in zipLocalStarts)
            {
                token.ThrowIfCancellationRequested();
                if(start<scanned)continue; if(contentHits.Any(h=>start>=h.At&&start<h.At+h.Length))continue;
                // `salvageExpanded` is shared across all candidates, so once the total declared
                // uncompressed bytes reach `MaxProbeBytes`, every remaining start is abandoned.
                if(salvageExpanded>=MaxProbeBytes){log.WriteLine("Archive salvage validation budget reached; later candidates skipped.");break;}
                var entries=new List<SalvageEntry>(); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long at=start, totalOut=0;
                // A run is capped at 4096 entries and 64 MiB measured from its start, and it needs
                // a full 30-byte header left in the source.
                while(entries.Count<4096 && at<=reader.Length-30 && at-start<64L*1024*1024)
                {
                    token.ThrowIfCancellationRequested(); byte[] h=reader.Read(at,30); if(U32(h,0)!=0x04034b50)break;
                    int flags=U16(h,6),method=U16(h,8),nameLen=U16(h,26),extraLen=U16(h,28); long comp=U32(h,18),unc=U32(h,22);
                    // Only version-needed 20 or lower is accepted, along with flag bits 0x0002,
                    // 0x0004 and 0x0800, and the stored (0) or deflate (8) methods. Any other
                    // flag, including a data descriptor, ends the run, since the sizes in the
                    // header must be final.
                    if(U16(h,4)>20 || (flags&~(0x0002|0x0004|0x0800))!=0 || (method!=0&&method!=8) || nameLen<1||nameLen>1024 || comp>16*1024*1024 || unc>32*1024*1024L || totalOut+unc>64L*1024*1024 || salvageExpanded+unc>MaxProbeBytes)break;
                    long entryLen=30+nameLen+extraLen+comp; if(entryLen>reader.Length-at || at-start+entryLen>64L*1024*1024)break;
                    byte[] nameBytes=reader.Read(at+30,nameLen); string name;
                    // Bit 0x0800 selects strict UTF-8, which throws on bad bytes. Otherwise the
                    // name is read as code page 437.
                    try{name=(flags&0x0800)!=0?new UTF8Encoding(false,true).GetString(nameBytes):Encoding.GetEncoding(437).GetString(nameBytes);}catch(DecoderFallbackException){break;}
                    // Rejects absolute paths, backslashes, colons, control characters, "." or ".."
                    // segments, and names repeated under case-insensitive comparison.
                    if(name.StartsWith("/")||name.Contains("\\")||name.Contains(":")||name.Any(c=>c<32)||name.Split('/').Any(p=>p==".."||p==".")||names.Contains(name))break;
                    bool crcOk=false; long actual=0; uint crc=uint.MaxValue;
                    // The budget is charged before decompressing, so an entry that then fails its
                    // CRC still uses up its declared size.
                    salvageExpanded+=unc;
                    // Reads the data as stored bytes or through `DeflateStream`, stopping once
                    // more than the declared size arrives. The entry passes only if the byte count
                    // matches and the finished CRC equals the one at header offset 14. Corrupt
                    // deflate data leaves `crcOk` false.
                    try{using(var slice=new SliceStream(reader,at+30+nameLen+extraLen,comp)) using(var feed=method==0?(Stream)slice:new DeflateStream(slice,CompressionMode.Decompress,true)){var b=new byte[64*1024];int z;while((z=feed.Read(b,0,b.Length))!=0){token.ThrowIfCancellationRequested();actual+=z; if(actual>unc)break; crc=Crc(crc,b,0,z);} crcOk=actual==unc && (crc ^ uint.MaxValue)==U32(h,14);}}catch(InvalidDataException){}
                    // The first failing entry ends the run, and the entries already verified
                    // before it are kept.
                    if(!crcOk)break; names.Add(name); entries.Add(new SalvageEntry{At=at,Length=entryLen,Header=h,Name=nameBytes,Text=name}); at+=entryLen; totalOut+=unc;
                }
                scanned=Math.Max(scanned,at);
                // Runs holding only directory names (trailing "/") produce nothing.
                if(entries.Count==0)continue; if(entries.All(e=>e.Text.EndsWith("/")))continue;
                // Both package part names must be present before the main part picks an Office
                // extension. A vbaProject.bin part picks the macro-enabled form, for example
                // "xl/workbook.xml" plus "xl/vbaProject.bin" gives "xlsm".
                string ext="zip"; if(names.Contains("[Content_Types].xml")&&names.Contains("_rels/.rels")){if(entries.Any(e=>e.Text=="word/document.xml"))ext=names.Contains("word/vbaProject.bin")?"docm":"docx";else if(entries.Any(e=>e.Text=="xl/workbook.xml"))ext=names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx";else if(entries.Any(e=>e.Text=="ppt/presentation.xml"))ext=names.Contains("ppt/vbaProject.bin")?"pptm":"pptx";}
                using(var ms=new MemoryStream()){using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){
                    var offsets=new List<uint>();
                    // Each entry is copied byte for byte from the source in 64 KiB pieces, and its
                    // new offset is recorded for the central directory.
                    foreach(var e in entries){offsets.Add((uint)ms.Position);long rem=e.Length,src=e.At;while(rem>0){token.ThrowIfCancellationRequested();int n=(int)Math.Min(64L*1024,rem);w.Write(reader.Read(src,n));src+=n;rem-=n;}}
                    uint cd=(uint)ms.Position;
                    // The central record reuses local-header bytes 4 to 27, from version needed
                    // through name length, and writes zero for extra length, comment length, disk
                    // and internal attributes. The external attribute 0x10 marks directory names.
                    for(int i=0;i<entries.Count;i++){var e=entries[i];w.Write(0x02014b50u);w.Write((ushort)20);w.Write(e.Header,4,24);w.Write((ushort)0);w.Write((ushort)0);w.Write((ushort)0);w.Write((ushort)0);w.Write(e.Text.EndsWith("/")?0x10u:0u);w.Write(offsets[i]);w.Write(e.Name);}
                    // Writes a single-disk end record with the entry count in both count fields,
                    // the directory size and offset, and an empty comment.
                    uint cdSize=(uint)ms.Position-cd;w.Write(0x06054b50u);w.Write((ushort)0);w.Write((ushort)0);w.Write((ushort)entries.Count);w.Write((ushort)entries.Count);w.Write(cdSize);w.Write(cd);w.Write((ushort)0);
                    var bytes=ms.ToArray();
                    string note="Rebuilt archive: "+entries.Count+" CRC-checked entries; missing parts may remain. Verify the document before use.";
                    // The file name carries the start offset in hex, so a run starting at byte
                    // 4096 becomes "Salvaged-1000.zip".
                    Save("Salvaged-"+start.ToString("X")+"."+ext,"Archive entries at byte "+start+" / original folder unknown",note,bytes.Length,null,bytes,"salvage:"+start,null,null,"Rebuilt archive",0);
                    recovered++;
                }}
            }
            log.WriteLine("Archive salvage: "+recovered+" rebuilt candidates; completeness is unknown. Descriptors, encryption, ZIP64 and non-contiguous entries are unsupported.");
        }

        /// <summary>
        /// Big-endian 32-bit read, used for PNG chunk lengths and CRCs.
        /// </summary>
        static uint BE32(byte[] b,int p){return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];}
        /// <summary>
        /// Throws when the high word exceeds 0x7FFFFFFF, so the result is never negative.
        /// </summary>
        static long BE64(byte[] b,int p){uint hi=BE32(b,p);if(hi>0x7FFFFFFF)throw new InvalidDataException();return ((long)hi<<32)|BE32(b,p+4);}
        /// <summary>
        /// Builds the 256-entry lookup table for the reflected CRC-32 polynomial 0xEDB88320.
        /// </summary>
        static uint[] MakeCrcTable(){var t=new uint[256];for(uint i=0;i<256;i++){uint c=i;for(int k=0;k<8;k++)c=(c&1)!=0?0xEDB88320u^(c>>1):c>>1;t[i]=c;}return t;}
        /// <summary>
        /// Updates a running CRC over `n` bytes. Callers start from uint.MaxValue and XOR the
        /// result with uint.MaxValue to get the final value.
        /// </summary>
        static uint Crc(uint crc,byte[] b,int p,int n){for(int i=p;i<p+n;i++)crc=CrcTable[(crc^b[i])&0xFF]^(crc>>8);return crc;}

        /// <summary>
        /// Walks JPEG markers from SOI and returns a hit ending just after EOI, but only if a frame
        /// header and a scan both appeared. The probe is limited by `limit`, `MaxProbeBytes` and
        /// the bytes left in the source.
        /// </summary>
        ContentHit Jpeg(long at,long limit)
        {
            long max=Math.Min(Math.Min(limit,MaxProbeBytes),reader.Length-at);
            if(max<16)return null;
            var probe=new ProbeBytes(reader,at,max);
            if(probe.Byte(0)!=0xFF||probe.Byte(1)!=0xD8)return null;
            long p=2;bool frame=false,scan=false;bool prog=false;
            while(p<max)
            {
                token.ThrowIfCancellationRequested();
                // After SOS, entropy-coded data is skipped byte by byte up to the next 0xFF, with
                // a cancellation check every 64 KiB.
                if(prog){while(p<max&&probe.Byte(p)!=0xFF){p++;if((p&0xffff)==0)token.ThrowIfCancellationRequested();}if(p>=max)return null;}
                if(probe.Byte(p++)!=0xFF)return null;
                while(p<max&&probe.Byte(p)==0xFF)p++;
                if(p>=max)return null;
                // Inside scan data, 0xFF00 stuffing and RST0 to RST7 markers keep the scan going.
                // Any other marker ends it.
                byte marker=probe.Byte(p++); if(prog&&(marker==0||(marker>=0xD0&&marker<=0xD7)))continue; prog=false;
                if(marker==0xD9)
                    return frame&&scan?new ContentHit{At=at,Length=p,Extension="jpg",Check="JPEG marker structure"}:null;
                // A stray 0x00, a second SOI, or a restart marker outside a scan means the data is
                // not a JPEG. So does a marker with no room for its length.
                if(marker==0x00||marker==0xD8||(marker>=0xD0&&marker<=0xD7)||p+2>max)return null;
                // TEM has no length field.
                if(marker==0x01)continue;
                int len=probe.Byte(p)*256+probe.Byte(p+1);
                if(len<2||len>max-p)return null;
                // SOF markers are C0 to CF, except C4, C8 and CC, which are not frame headers.
                if(marker>=0xC0&&marker<=0xCF&&marker!=0xC4&&marker!=0xC8&&marker!=0xCC)
                {
                    // Precision, height and width must be non-zero. The length must be 8 plus 3
                    // per component, for example 17 for 3 components.
                    if(len<11||probe.Byte(p+2)==0||(probe.Byte(p+3)|probe.Byte(p+4))==0||(probe.Byte(p+5)|probe.Byte(p+6))==0)return null;
                    int comps=probe.Byte(p+7);if(comps<1||comps>4||len!=8+comps*3)return null;frame=true;
                }
                if(marker==0xDA)
                {
                    if(!frame||len<6)return null;scan=true;prog=true;
                }
                p+=len;
            }
            return null;
        }

        /// <summary>
        /// Walks PNG chunks and verifies each CRC. It returns a hit ending after IEND when IHDR
        /// came first and at least one IDAT was seen.
        /// </summary>
        ContentHit Png(long at)
        {
            // 45 bytes is the smallest possible PNG: an 8-byte signature, a 25-byte IHDR chunk and
            // a 12-byte IEND chunk.
            long max=Math.Min(MaxProbeBytes,reader.Length-at); if(max<45)return null;
            byte[] sig=reader.Read(at,8); if(!sig.SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))return null;
            long p=8; bool ihdr=false,idat=false; int guard=0;
            while(p<=max-12 && ++guard<100000)
            {
                token.ThrowIfCancellationRequested();
                byte[] h=reader.Read(at+p,8); long len=BE32(h,0); string type=Ascii(h,4,4);
                // The chunk has to fit within the probe, and its type must be four ASCII letters.
                if(len>max-p-12 || !h.Skip(4).All(x=>(x>=65&&x<=90)||(x>=97&&x<=122)))return null;
                if(!ihdr){ if(type!="IHDR"||len!=13)return null; }
                // IHDR needs non-zero width and height, compression and filter set to 0, and an
                // interlace value of 0 or 1. A second IHDR rejects the data.
                if(type=="IHDR"){if(ihdr||len!=13)return null;byte[] d=reader.Read(at+p+8,13);if(BE32(d,0)==0||BE32(d,4)==0||d[10]!=0||d[11]!=0||d[12]>1)return null;ihdr=true;}
                // A PNG CRC covers the type and data but not the length field, and it is read in
                // 64 KiB blocks.
                uint crc=Crc(uint.MaxValue,h,4,4);
                for(long q=0;q<len;q+=65536){token.ThrowIfCancellationRequested();byte[] b=reader.Read(at+p+8+q,(int)Math.Min(65536,len-q));crc=Crc(crc,b,0,b.Length);}
                if((crc ^ uint.MaxValue)!=BE32(reader.Read(at+p+8+len,4),0))return null;
                if(type=="IDAT")idat=true;
                p+=len+12;
                if(type=="IEND")return len==0&&ihdr&&idat?new ContentHit{At=at,Length=p,Extension="png",Check="PNG chunk checksums"}:null;
            }
            return null;
        }

        /// <summary>
        /// Treats `endAt` as an end-of-central-directory record and works out where the archive
        /// begins. It cross-checks every central entry against its local header, then decompresses
        /// every entry through `ZipArchive` to confirm sizes and CRCs.
        /// </summary>
        ContentHit ZipEnd(long endAt)
        {
            if(endAt>reader.Length-22)return null;
            byte[] e=reader.Read(endAt,22);
            int disks=U16(e,4),startDisk=U16(e,6),entriesDisk=U16(e,8),entries=U16(e,10),comment=U16(e,20);
            long cdSize=U32(e,12),cdOffset=U32(e,16);
            if(disks!=0||startDisk!=0||entries<1||entries>20000||entries!=entriesDisk||cdSize>MaxProbeBytes||cdOffset>MaxProbeBytes)return null;
            // Assumes the directory ends right at the record. For example, endAt 1000, cdSize 100
            // and cdOffset 900 give start 0 and length 1022 plus the comment.
            long containerStart=endAt-cdSize-cdOffset,containerLength=endAt+22+comment-containerStart;
            if(containerStart<0||containerLength>MaxProbeBytes||containerLength>reader.Length-containerStart||U32(reader.Read(containerStart,4),0)!=0x04034b50)return null;
            var crcs=new List<uint>();var sizes=new List<long>();var names=new HashSet<string>(StringComparer.Ordinal);long pos=containerStart+cdOffset,total=0;
            for(int i=0;i<entries;i++)
            {
                token.ThrowIfCancellationRequested();
                if(pos>endAt-46)return null;
                byte[] h=reader.Read(pos,46); int nameLen=U16(h,28),extra=U16(h,30),commentLen=U16(h,32);
                long uncompressed=U32(h,24), local=U32(h,42); int flags=U16(h,8),method=U16(h,10);
                // Rejects encrypted entries (flag bit 0), methods other than stored or deflate,
                // and a non-zero start disk. It also rejects an entry that runs past the end
                // record, or a local header that cannot fit before the directory.
                if(U32(h,0)!=0x02014b50||((flags&1)!=0)||(method!=0&&method!=8)||U16(h,34)!=0||nameLen<1||pos+46+nameLen+extra+commentLen>endAt||local>cdOffset-30)return null;
                byte[] lh=reader.Read(containerStart+local,30); if(U32(lh,0)!=0x04034b50||U16(lh,6)!=flags||U16(lh,8)!=method||U16(lh,26)!=nameLen)return null;
                // The local data end, 30 plus name plus extra plus compressed size, must not reach
                // into the central directory.
                long lp=local+30+nameLen+U16(lh,28);if(lp>cdOffset||U32(h,20)>cdOffset-lp)return null;
                byte[] central=reader.Read(pos+46,nameLen),localName=reader.Read(containerStart+local+30,nameLen);
                if(!central.SequenceEqual(localName))return null;
                string name=Encoding.UTF8.GetString(central);if(!names.Add(name))return null;
                total+=uncompressed;if(total>MaxProbeBytes)return null;
                crcs.Add(U32(h,16));sizes.Add(uncompressed);
                pos+=46+nameLen+extra+commentLen;
            }
            // The entries must fill the directory exactly, up to the end record.
            if(pos!=endAt)return null;
            using(var slice=new SliceStream(reader,containerStart,containerLength))using(var zip=new ZipArchive(slice,ZipArchiveMode.Read))
            {
                if(zip.Entries.Count!=entries)return null;
                var buf=new byte[65536];
                for(int i=0;i<entries;i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Pairs the i-th `ZipArchive` entry with the i-th size and CRC recorded in the
                    // walk. Any disagreement rejects the whole container.
                    if(zip.Entries[i].Length!=sizes[i])return null;
                    long seen=0;uint crc=uint.MaxValue;
                    using(var ze=zip.Entries[i].Open())
                        for(int n;(n=ze.Read(buf,0,buf.Length))!=0;)
                        {
                            token.ThrowIfCancellationRequested();
                            seen+=n;
                            if (seen > sizes[i])
                                return null;
                            crc=Crc(crc,buf,0,n);
                        }
                    if(seen!=sizes[i]||(crc ^ uint.MaxValue)!=crcs[i])return null;
                }
            }
            string ext="zip";
            if(names.Contains("[Content_Types].xml")&&names.Contains("_rels/.rels"))
            {
                if(names.Contains("word/document.xml"))ext=names.Contains("word/vbaProject.bin")?"docm":"docx";
                else if(names.Contains("xl/workbook.xml"))ext=names.Contains("xl/vbaProject.bin")?"xlsm":"xlsx";
                else if(names.Contains("ppt/presentation.xml"))ext=names.Contains("ppt/vbaProject.bin")?"pptm":"pptx";
            }
            return new ContentHit{At=containerStart,Length=containerLength,Extension=ext,Check="ZIP directory and every entry CRC"};
        }

        /// <summary>
        /// Checks for cancellation, records a timing for steps at 80 percent or more, then forwards
        /// the update to `progress` if one is set.
        /// </summary>
        void AdvancedProgress(double value,string message)
        {
            token.ThrowIfCancellationRequested();
            if(value>=80)Measure("rebuild-"+message,message,0,0);
            if(progress!=null)progress(value,message);
        }

        /// <summary>
        /// Returns the lower-case extension without its dot and folds aliases together, so "A.JPEG"
        /// gives "jpg" and "clip.m4v" gives "mp4". A name without an extension gives "".
        /// </summary>
        static string NormalExtension(string name)
        {
            string e=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            return e=="jpeg"||e=="jpe"?"jpg":e=="m4v"?"mp4":e;
        }
        /// <summary>
        /// Null hits are ignored. At 100,000 hits it throws instead of adding, and the hits already
        /// collected are kept.
        /// </summary>
        void AddHit(ContentHit hit)
        {
            if(hit==null)return;
            if(contentHits.Count>=100000)
                throw new IOException("The additional search reached its 100,000 file-candidate limit. Earlier results remain available; see records.log.");
            contentHits.Add(hit);
        }

        /// <summary>
        /// Parses a directory entry set made of a primary 32-byte entry, a stream entry and name
        /// entries. Type byte 5 marks a deleted set, in which each entry type has its 0x80 bit
        /// cleared.
        /// </summary>
        OrphanRecord ReadOrphan(long at)
        {
            if(at>reader.Length-96)return null;
            byte[] b=reader.Read(at,64);
            int second=b[1],nameChars=b[35];bool deleted=b[0]==5;
            // The secondary count must be 1 plus the number of 15-character name entries. For
            // example, 20 characters need 2 name entries, so a count of 3 and a set size of 128
            // bytes. The stream entry's allocation bit must be set.
            if(second<2||second>18||nameChars==0||second!=1+(nameChars+14)/15||(b[32]&0x7F)!=0x40||((b[32]&0x80)==0)!=deleted||(b[33]&~0x3)!=0||(b[33]&1)==0)return null;
            int size=(second+1)*32;if(at>reader.Length-size)return null;
            byte[] raw=reader.Read(at,size);ushort sum=0;
            // The set checksum rotates right and adds each byte, skipping bytes 2 and 3, where the
            // checksum is stored. Deleted sets get 0x80 restored on every type byte first.
            for(int i=0;i<size;i++){if(i==2||i==3)continue;byte x=raw[i];if(deleted&&i%32==0)x|=0x80;sum=(ushort)((sum>>1)+((sum&1)!=0?0x8000:0)+x);}
            if(sum!=U16(raw,2)||(U16(raw,4)&~0x37)!=0||U16(raw,6)!=0||raw.Skip(25).Take(7).Any(x=>x!=0)||raw[34]!=0||U16(raw,38)!=0||U32(raw,48)!=0)return null;
            // The packed timestamp at offset 8 must give a day from 1 to 31, a month from 1 to 12,
            // an hour up to 23, a minute up to 59 and a two-second count up to 29.
            uint fat=U32(raw,8);int day=(int)((fat>>16)&31),month=(int)((fat>>21)&15);
            if(day<1||day>31||month<1||month>12||((fat>>11)&31)>23||((fat>>5)&63)>59||(fat&31)>29)return null;
            var name=new StringBuilder();
            // Each name entry must have type 0x41 with the same in-use state, and it adds up to 15
            // UTF-16 characters. The last entry adds only what remains.
            for(int q=2;q<=second;q++){int off=q*32;if((raw[off]&0x7F)!=0x41||((raw[off]&0x80)==0)!=deleted||raw[off+1]!=0)return null;
                name.Append(Encoding.Unicode.GetString(raw,off+2,Math.Min(15,nameChars-name.Length)*2));}
            if(!NameOK(name.ToString()))return null;
            // The name hash is checked only for ASCII names. Each upper-cased character is hashed
            // as its byte followed by zero.
            if(name.ToString().All(c=>c<128)){ushort shortSum=0;var up=name.ToString().ToUpperInvariant();foreach(char ch in up){byte[] bb=new byte[2];bb[0]=(byte)ch;foreach(byte bterm in bb)shortSum=(ushort)((shortSum>>1)+((shortSum&1)!=0?0x8000:0)+bterm);}if(shortSum!=U16(raw,36))return null;}
            long length=U64(raw,56);long firstCluster=U32(raw,52);
            // The length must be positive, no larger than the source, and equal to the second
            // length field at offset 40. The first cluster must lie between 2 and 0xFFFFFFF6.
            if(length<=0||length>reader.Length||U64(raw,40)!=length||firstCluster<2||firstCluster>0xFFFFFFF6L)return null;
            return new OrphanRecord{At=at,Cluster=firstCluster,Length=length,Name=name.ToString(),NameHash=U16(raw,36),Directory=(U16(raw,4)&0x10)!=0,Contiguous=(raw[33]&2)!=0};
        }
    }
}
