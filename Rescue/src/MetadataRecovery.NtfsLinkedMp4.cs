/*
 * Rebuilds files whose NTFS metadata is split between a base record and child records, and checks
 * MP4/MOV movie atoms against the sample data they describe. During a scan, IndexLinkedRecord
 * fixes up each record and stores child and attribute-list records by reference in a shared links
 * dictionary. It marks references whose stored copies disagree as ambiguous and collects
 * base-record offsets. RecoverLinkedRecord later follows a base record's attribute list through
 * that index, decodes the name and data attributes, and passes the resulting extents to Save.
 * ReadMovie turns a moov atom into per-track sample tables, and MovieSamples walks those tables to
 * probe the sample bytes inside the media extents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlleZa {
    // Metadata recovery: NTFS base-plus-child records and MP4/MOV movie atoms.
    public sealed partial class MetadataRecovery {
        /// <summary>
        /// Works on a clone, so the caller's buffer keeps its on-disk bytes. Any failed header
        /// check or sector-end mismatch throws InvalidDataException; no partially fixed record is
        /// ever returned. The flags check allows only the low two bits at offset 22.
        /// </summary>
        private byte[] FixedNtRecord(Volume v, byte[] raw){
            byte[] r=(byte[])raw.Clone();
            if(r.Length!=v.RecordSize||Ascii(r,0,4)!="FILE")throw new InvalidDataException();
            // A used value beyond int range throws OverflowException from the checked cast instead
            // of becoming negative.
            int updateOffset=U16(r,4),updateWords=U16(r,6),firstAttribute=U16(r,20),used=checked((int)U32(r,24));
            // updateWords counts sectors plus one, so a 1024-byte record must give 3. The array must also
            // end before the first attribute and fit in the first sector. The attribute area must
            // be 8-aligned and end inside the record.
            if(updateWords!=r.Length/512+1||updateOffset<42||updateOffset+updateWords*2>510||updateOffset+updateWords*2>firstAttribute||firstAttribute<48||firstAttribute%8!=0||used<firstAttribute+4||used>r.Length||U32(r,28)!=r.Length||(U16(r,22)&~3)!=0)throw new InvalidDataException();
            // Each 512-byte sector ends in a copy of the update sequence number stored at updateOffset. The
            // real last two bytes are restored from the array after it, so a torn write surfaces
            // as a mismatch instead of silent corruption.
            for(int s=1;s<updateWords;s++){int q=s*512-2;if(U16(r,q)!=U16(r,updateOffset))throw new InvalidDataException();r[q]=r[updateOffset+s*2];r[q+1]=r[updateOffset+s*2+1];}
            return r;
        }
        /// <summary>
        /// Puts the 16-bit value at offset 16 above the 32-bit value at offset 44. For example, 3
        /// and 5 give 0x0003000000000005, the same layout as the 64-bit references read from
        /// attribute lists and from offset 32 of child records.
        /// </summary>
        private static ulong NtReference(byte[] b){return ((ulong)U16(b,16)<<48)|U32(b,44);}
        /// <summary>
        /// Walks attribute headers from the first-attribute offset up to the used size, and returns
        /// when it meets the 0xffffffff end marker. Each entry is copied into its own Bytes array,
        /// and for nonresident entries Low is taken from offset 16 of that copy.
        /// </summary>
        private List<NtAttribute> NtAttributes(byte[] b){
            int q=U16(b,20),end=checked((int)U32(b,24));
            List<NtAttribute> attributes=new List<NtAttribute>();
            while(q<=end-4){
                if(U32(b,q)==0xffffffffu)return attributes;
                // A full header needs 24 bytes, so an attribute starting closer than that to the
                // used end is rejected.
                if(q>end-24)throw new InvalidDataException();
                int len=checked((int)U32(b,q+4));bool resident=b[q+8]==0;
                int nameLength=b[q+9],nameAt=U16(b,q+10);
                // A name must lie after the fixed header and inside the attribute. For example, a
                // nonresident attribute of length 72 with a 4-character name allows only nameAt
                // 64, because 72-8=64.
                if(b[q+8]>1||len<(resident?24:64)||len%8!=0||len>end-q||(nameLength>0&&(nameAt<(resident?24:64)||nameAt>len-(nameLength*2))))throw new InvalidDataException();
                byte[] bytes=new byte[len];Buffer.BlockCopy(b,q,bytes,0,len);
                attributes.Add(new NtAttribute{Type=U32(b,q),Id=U16(b,q+14),Flags=U16(b,q+12),
                    Name=nameLength==0?"":System.Text.Encoding.Unicode.GetString(b,q+nameAt,nameLength*2),
                    Bytes=bytes,Nonresident=!resident,Low=resident?0:U64(bytes,16)});
                q+=len;
            }
            // Reaching the used end without the end marker is treated as corruption, not as an
            // empty list.
            throw new InvalidDataException();
        }
        /// <summary>
        /// Returns true only for a child record (nonzero base reference at offset 32) or a record
        /// with a type 0x20 attribute. The first offset seen for a reference is kept. A later
        /// record with the same reference is compared byte for byte against a fresh fixed-up read
        /// of the stored one, and any difference marks the reference ambiguous, which
        /// RecoverLinkedRecord refuses.
        /// </summary>
        private bool IndexLinkedRecord(Volume v,byte[] raw,long at,Dictionary<ulong,long> links,HashSet<ulong> ambiguous,List<long> bases){
            byte[] b=FixedNtRecord(v,raw);bool child=BitConverter.ToUInt64(b,32)!=0;
            List<NtAttribute> attributes=NtAttributes(b);bool hasList=attributes.Any(a=>a.Type==0x20);
            if(thorough)survivingNtIds.Add(U32(b,44));
            // Base records with flag bit 2 set are dropped before indexing, matching the same
            // rejection in RecoverLinkedRecord.
            if(!child&&(U16(b,22)&2)!=0)return false;
            if(child||hasList){
                ulong reference=NtReference(b);long old;
                if(links.TryGetValue(reference,out old)){
                    if(!FixedNtRecord(v,reader.Read(old,v.RecordSize)).SequenceEqual(b))ambiguous.Add(reference);
                }else{if(links.Count>=250000)throw new IOException("The linked-record index reached its limit. Review the partial scan results.");links[reference]=at;}
            }
            if(!child&&hasList){if(bases.Count>=100000)throw new IOException("Too many linked base records. Review the partial scan results.");bases.Add(at);}
            return child||hasList;
        }
        /// <summary>
        /// Only flags 0 and 0x8000 pass. Resident values are copied out directly. For nonresident
        /// values the run list is decoded into absolute extents, where runs with no offset bytes
        /// are kept as Zero (sparse) extents.
        /// </summary>
        private void DecodeNtAttribute(Volume v,NtAttribute a){
            byte[] b=a.Bytes;
            if((a.Flags&~0x8000)!=0)throw new InvalidDataException("Only plain and sparse attributes are supported.");
            if(!a.Nonresident){
                int o=U16(b,20),length=checked((int)U32(b,16));
                if(o<24||o>b.Length-length)throw new InvalidDataException();
                a.Value=new byte[length];Buffer.BlockCopy(b,o,a.Value,0,length);a.Length=length;return;
            }
            a.High=U64(b,24);
            if(a.Low>a.High||a.High>=v.Clusters||U16(b,34)!=0)throw new InvalidDataException();
            // Only the segment starting at cluster 0 carries sizes, and the two size fields must
            // be equal.
            if(a.Low==0){
                a.Length=U64(b,48);a.Initialized=U64(b,56);
                if(a.Length>v.Length||a.Initialized!=a.Length)throw new InvalidDataException();
            }
            int q=U16(b,32);
            if(q<64||q>=b.Length)throw new InvalidDataException();
            long lcn=0,total=0;a.Runs=new List<Extent>();bool ok=false;
            while(q<b.Length){
                token.ThrowIfCancellationRequested();
                // A zero header byte ends the run list. Running off the attribute without one
                // leaves ok false and throws below.
                int h=b[q++];if(h==0){ok=true;break;}
                // The low nibble gives the length byte count and the high nibble the offset byte
                // count. For example, header 0x21 followed by 0x10, 0x00, 0x04 is a 16-cluster run
                // at a delta of 0x0400 (1024) clusters.
                int lengthBytes=h&15,deltaBytes=h>>4;
                if(lengthBytes<1||lengthBytes>8||deltaBytes>8||q+lengthBytes+deltaBytes>b.Length)throw new InvalidDataException();
                ulong runLength=0;for(int i=0;i<lengthBytes;i++)runLength|=((ulong)b[q++])<<(8*i);
                if(runLength==0||runLength>(ulong)v.Clusters)throw new InvalidDataException();
                if(deltaBytes>0){
                    // Deltas are signed and relative to the previous run. For example, one delta
                    // byte 0xF0 is sign-extended to -16.
                    long delta=0;for(int i=0;i<deltaBytes;i++)delta|=((long)b[q++])<<(8*i);if(deltaBytes<8&&(b[q-1]&0x80)!=0)delta|=-1L<<(deltaBytes*8);lcn=checked(lcn+delta);
                    if(lcn<0||lcn>v.Clusters-(long)runLength)throw new InvalidDataException();
                }
                total=checked(total+(long)runLength);
                a.Runs.Add(new Extent{Offset=checked(v.Start+lcn*v.Cluster),Length=checked((long)runLength*v.Cluster),Zero=deltaBytes==0});
            }
            // Run lengths must cover exactly High-Low+1 clusters, so a segment spanning clusters 0
            // to 15 needs 16 clusters of runs.
            if(!ok||total!=a.High-a.Low+1)throw new InvalidDataException();
        }
        /// <summary>
        /// Loads a whole value into memory: resident values as they are, nonresident ones only from
        /// the first segment, with no sparse runs, and at most 1 MiB. Copying stops once Length
        /// bytes are filled. For example, a 5000-byte value over two 4096-byte cluster runs reads
        /// 4096 bytes and then 904.
        /// </summary>
        private byte[] SmallNtValue(Volume v,NtAttribute a){
            DecodeNtAttribute(v,a);
            if(!a.Nonresident)return a.Value;
            if(a.Low!=0||a.Length>1048576||a.Length<1||a.Runs.Any(r=>r.Zero)||a.Runs.Sum(r=>r.Length)<a.Length)throw new InvalidDataException();
            byte[] b=new byte[(int)a.Length];int at=0;
            foreach(Extent r in a.Runs){token.ThrowIfCancellationRequested();int len=(int)Math.Min(r.Length,b.Length-at);if(len==0)break;Buffer.BlockCopy(reader.Read(r.Offset,len),0,b,at,len);at+=len;}
            return b;
        }
        private void RecoverLinkedRecord(Volume v,long at,Dictionary<ulong,long> links,HashSet<ulong> ambiguous){
            byte[] b=FixedNtRecord(v,reader.Read(at,v.RecordSize));ulong reference=NtReference(b);
            if(ambiguous.Contains(reference))throw new InvalidDataException();
            List<NtAttribute> baseAttributes=NtAttributes(b),attributeLists=baseAttributes.Where(a=>a.Type==0x20&&a.Name=="").ToList();
            // More than one unnamed list, or flag bit 2, counts as unsupported and returns without
            // throwing.
            if(attributeLists.Count!=1||(U16(b,22)&2)!=0){result.Unsupported++;return;}
            byte[] list=SmallNtValue(v,attributeLists[0]);
            List<NtAttribute> parts=new List<NtAttribute>(),names=new List<NtAttribute>();
            Dictionary<ulong,List<NtAttribute>> attrs=new Dictionary<ulong,List<NtAttribute>>{{reference,baseAttributes}};
            HashSet<string> seen=new HashSet<string>();int count=0;
            // Each list entry holds the type at 0, the length at 4, the name length and offset at
            // 6 and 7, the starting cluster at 8, the record reference at 16 and the id at 24.
            // Entries of any other type are skipped by their length.
            for(int p=0;p<list.Length;){
                token.ThrowIfCancellationRequested();if(++count>4096||p>list.Length-26)throw new InvalidDataException();
                uint type=U32(list,p);int len=U16(list,p+4),nlen=list[p+6],noff=list[p+7];
                if(len<26||len%8!=0||len>list.Length-p||(nlen>0&&(noff<26||noff>len-(nlen*2))))throw new InvalidDataException();
                string name=nlen==0?"":System.Text.Encoding.Unicode.GetString(list,p+noff,nlen*2);
                long low=U64(list,p+8);ulong recordReference=BitConverter.ToUInt64(list,p+16);
                ushort id=U16(list,p+24);
                if((type==0x80&&name=="")||type==0x30){
                    // The key includes the starting cluster, so the segments of one split data
                    // attribute stay distinct while a repeated entry throws.
                    if(!seen.Add(type+":"+recordReference+":"+id+":"+low)||ambiguous.Contains(recordReference))throw new InvalidDataException();
                    List<NtAttribute> record;
                    // Records are loaded once and cached in attrs. The base record is already
                    // there, so entries pointing at it need no extra read.
                    if(!attrs.TryGetValue(recordReference,out record)){
                        long childOffset;if(!links.TryGetValue(recordReference,out childOffset))throw new InvalidDataException();
                        byte[] childRaw=FixedNtRecord(v,reader.Read(childOffset,v.RecordSize));
                        // A child must carry the referenced value, point back to this base, and
                        // share its low two flag bits.
                        if(NtReference(childRaw)!=recordReference||BitConverter.ToUInt64(childRaw,32)!=reference||(U16(childRaw,22)&3)!=(U16(b,22)&3))throw new InvalidDataException();
                        record=NtAttributes(childRaw);attrs[recordReference]=record;
                    }
                    List<NtAttribute> match=record.Where(a=>a.Type==type&&a.Name==name&&a.Id==id&&a.Low==low).ToList();
                    if(match.Count!=1)throw new InvalidDataException();
                    if(type==0x80)parts.Add(match[0]);else names.Add(match[0]);
                }
                p+=len;
            }
            // Any unnamed type 0x80 attribute in a loaded record that the list did not name means
            // the list and the records disagree.
            if(attrs.Values.SelectMany(x=>x).Any(a=>a.Type==0x80&&a.Name==""&&!parts.Contains(a)))throw new InvalidDataException();
            if(parts.Count==0||names.Count==0)throw new InvalidDataException();
            // Takes the first name, then replaces it once if the current pick has namespace byte 2
            // and a later name does not.
            string file=null;ulong parent=0;int best=-1;
            foreach(NtAttribute m in names){
                if(m.Nonresident)throw new InvalidDataException();
                byte[] value=SmallNtValue(v,m);
                // The name length at byte 64 is counted in UTF-16 units starting at byte 66. For
                // example, 8 characters need at least 82 bytes.
                if(value.Length<66||value[64]*2+66>value.Length||value[65]>3)throw new InvalidDataException();
                if(file==null||(best==2&&value[65]!=2)){
                    file=System.Text.Encoding.Unicode.GetString(value,66,value[64]*2);
                    parent=BitConverter.ToUInt64(value,0);best=value[65];
                }
            }
            // Names that fail NameOK or begin with "$" are skipped silently rather than counted.
            if(!NameOK(file)||file.StartsWith("$"))return;
            foreach(NtAttribute p in parts)DecodeNtAttribute(v,p);
            parts=parts.OrderBy(a=>a.Low).ToList();
            NtAttribute first=parts[0];byte[] resident=null;List<Extent> ranges=null;
            if(!first.Nonresident){
                if(parts.Count!=1)throw new InvalidDataException();resident=first.Value;
            }else{
                // Segments must chain with no gap. For example, 0..99 then 100..149 leaves covered
                // at 150, and a second segment starting at 101 throws.
                long covered=0;ranges=new List<Extent>();
                foreach(NtAttribute p in parts){
                    if(!p.Nonresident||p.Low!=covered||p.Flags!=first.Flags)throw new InvalidDataException();
                    covered=checked(p.High+1);ranges.AddRange(p.Runs);
                }
                if(first.Length>checked(covered*v.Cluster))throw new InvalidDataException();
                // Sparse runs are left out, and the physical runs must not overlap on disk.
                List<Extent> phys=ranges.Where(r=>!r.Zero).OrderBy(r=>r.Offset).ToList();
                for(int i=1;i<phys.Count;i++)if(phys[i-1].Offset+phys[i-1].Length>phys[i].Offset)throw new InvalidDataException();
            }
            // The key combines volume start, reference and file name, so the same file found again
            // yields the same key.
            Save(file,"NTFS / "+file+" (linked records)","Linked NTFS records · check contents",first.Length,ranges,resident,"nt-linked:"+v.Start+":"+reference+":"+file,FolderKey(v,parent),Prefix(v),"Linked records",0);
        }
        /// <summary>
        /// Parses the sibling boxes between start and end. Leftover bytes smaller than a header
        /// throw, so the boxes must fill the range exactly. A 32-bit size of 1 switches to the
        /// 64-bit size that follows; for example, a 64-bit size of 24 gives a 16-byte header and an
        /// 8-byte body. A size of 0 fails the size&lt;head test.
        /// </summary>
        private static List<Atom> Atoms(byte[] data,int start,int end){
            var r=new List<Atom>();int q=start;
            while(q<end){
                if(q>end-8||r.Count>=10000)throw new InvalidDataException();
                long size=BE32(data,q);int head=8;
                if(size==1){if(q>end-16)throw new InvalidDataException();size=BE64(data,q+8);head=16;}
                if(size<head||size>end-q)throw new InvalidDataException();
                r.Add(new Atom{At=q,Body=q+head,End=q+(int)size,Type=Ascii(data,q+4,4)});q+=(int)size;
            }
            return r;
        }
        /// <summary>
        /// Requires exactly one box of the type and throws otherwise, so a missing or repeated box
        /// is malformed.
        /// </summary>
        private static Atom One(List<Atom> atoms,string type){var x=atoms.Where(a=>a.Type==type).ToList();if(x.Count!=1)throw new InvalidDataException();return x[0];}
        private static List<Atom> Inside(byte[] data,List<Atom> atoms,string type){var a=One(atoms,type);return Atoms(data,a.Body,a.End);}
        private static void RequireSize(Atom a,int bytes){if(a.End-a.Body<bytes)throw new InvalidDataException();}
        /// <summary>
        /// Returns null when the header or any table fails a check. Malformed nested boxes still
        /// throw from Atoms and One.
        /// </summary>
        private MovieInfo ReadMovie(long at){
            if(at>reader.Length-8)return null;
            byte[] head=reader.Read(at,8);uint size=BE32(head,0);
            if(size<16||size>0x1000000||size>reader.Length-at||Ascii(head,4,4)!="moov")return null;
            byte[] moov=reader.Read(at,(int)size);
            List<Atom> top=Atoms(moov,8,moov.Length);
            One(top,"mvhd");
            MovieInfo info=new MovieInfo{At=at,Size=moov.Length};
            foreach(Atom trakAtom in top.Where(a=>a.Type=="trak")){
                token.ThrowIfCancellationRequested();if(info.Tracks.Count>=16)return null;
                // Follows trak, mdia, minf, stbl, requiring exactly one box at each level.
                List<Atom> stbl=Inside(moov,Inside(moov,Inside(moov,Atoms(moov,trakAtom.Body,trakAtom.End),"mdia"),"minf"),"stbl");
                Atom stsd=One(stbl,"stsd"),stsz=One(stbl,"stsz"),stsc=One(stbl,"stsc"),stts=One(stbl,"stts");
                RequireSize(stsd,16);RequireSize(stsz,12);RequireSize(stsc,8);RequireSize(stts,8);
                // Requires version and flags of zero in all four tables and exactly one sample
                // description.
                if(BE32(moov,stsd.Body)!=0||BE32(moov,stsd.Body+4)!=1||
                    BE32(moov,stsz.Body)!=0||BE32(moov,stsc.Body)!=0||BE32(moov,stts.Body)!=0)return null;
                Atom sample=Atoms(moov,stsd.Body+8,stsd.End).SingleOrDefault();if(sample==null)return null;
                MovieTrack t=new MovieTrack{Codec=sample.Type,FixedSize=BE32(moov,stsz.Body+4),Samples=BE32(moov,stsz.Body+8)};
                if(t.Samples==0||t.Samples>1000000||t.FixedSize>MaxProbeBytes)return null;
                if(t.FixedSize==0){
                    // A per-sample size table must hold exactly 12+4×Samples bytes, and no sample
                    // may be zero-sized.
                    if(stsz.End-stsz.Body!=12+t.Samples*4L)return null;
                    t.Sizes=new uint[t.Samples];
                    for(int q=0;q<t.Sizes.Length;q++){t.Sizes[q]=BE32(moov,stsz.Body+12+q*4);if(t.Sizes[q]==0)return null;}
                }else if(stsz.End-stsz.Body!=12)return null;
                uint times=BE32(moov,stts.Body+4);
                if(times>1000000||stts.End-stts.Body!=8L+times*8L)return null;
                long timedSamples=0;
                for(int q=0;q<times;q++){
                    timedSamples+=BE32(moov,stts.Body+8+q*8);
                    if(BE32(moov,stts.Body+12+q*8)==0)return null;
                }
                // The time-to-sample counts must add up to the sample count, and no duration may
                // be zero.
                if(timedSamples!=t.Samples)return null;
                if(stbl.Count(a=>a.Type=="stco"||a.Type=="co64")!=1)return null;
                Atom offsets=stbl.Single(a=>a.Type=="stco"||a.Type=="co64");
                int size64=offsets.Type=="stco"?4:8;
                RequireSize(offsets,8);uint count=BE32(moov,offsets.Body+4);
                if(BE32(moov,offsets.Body)!=0||count==0||count>1000000||offsets.End-offsets.Body!=8L+count*(long)size64)return null;
                t.Offsets=new long[count];
                for(int q=0;q<count;q++)t.Offsets[q]=size64==4?BE32(moov,offsets.Body+8+q*4):BE64(moov,offsets.Body+8+q*8);
                uint entries=BE32(moov,stsc.Body+4);
                // Chunk runs must start at chunk 1, increase strictly, stay within the chunk count
                // and use description 1.
                if(entries==0||entries>count||stsc.End-stsc.Body!=8L+entries*12L)return null;
                t.Chunks=new uint[entries][];
                for(int q=0;q<entries;q++){
                    int x=stsc.Body+8+q*12;uint first=BE32(moov,x),per=BE32(moov,x+4),desc=BE32(moov,x+8);
                    if(first==0||first>count||(q==0&&first!=1)||(q>0&&first<=t.Chunks[q-1][0])||per==0||per>t.Samples||desc!=1)return null;
                    t.Chunks[q]=new[]{first,per};
                }
                bool h264=t.Codec=="avc1"||t.Codec=="avc3",h265=t.Codec=="hvc1"||t.Codec=="hev1";
                if(h264||h265){
                    // The configuration box is searched only after the first 86 bytes of the
                    // sample entry.
                    if(sample.End-sample.At<86)return null;
                    Atom cfg=One(Atoms(moov,sample.At+86,sample.End),h264?"avcC":"hvcC");
                    RequireSize(cfg,h264?5:22);if(moov[cfg.Body]!=1)return null;
                    // The NAL length size is the low two bits plus one, so a byte of 0xFF gives
                    // 4-byte lengths.
                    t.NalBytes=(moov[cfg.Body+(h264?4:21)]&3)+1;
                }else if(t.Codec!="jpeg"&&t.Codec!="mp4a"&&t.Codec!="sowt"&&t.Codec!="twos"&&t.Codec!="alac")return null;
                info.Tracks.Add(t);
            }
            return info.Tracks.Count>0?info:null;
        }
        /// <summary>
        /// Wraps a single contiguous data range as a one-extent list.
        /// </summary>
        private bool MovieSamples(long fileAt,long dataStart,long dataEnd,MovieInfo info){
            return MovieSamples(fileAt,new List<Extent>{new Extent{Offset=dataStart,Length=dataEnd-dataStart}},info);
        }
        /// <summary>
        /// Offsets are taken relative to fileAt. Samples in a chunk are laid end to end from the
        /// chunk offset and must end inside the media extent holding that offset. Total probed
        /// bytes are capped by MaxProbeBytes. Returns true only if at least one video or jpeg
        /// sample was checked, so a file with audio tracks only returns false.
        /// </summary>
        private bool MovieSamples(long fileAt,List<Extent> media,MovieInfo info){
            bool verified=false;long probed=0;List<Extent> used=new List<Extent>();
            foreach(MovieTrack t in info.Tracks){
                int chunk=0;long sample=0;
                for(int q=0;q<t.Offsets.Length;q++){
                    token.ThrowIfCancellationRequested();
                    while(chunk+1<t.Chunks.Length&&t.Chunks[chunk+1][0]<=q+1)chunk++;
                    long pos=t.Offsets[q],first=pos;uint left=t.Chunks[chunk][1];
                    Extent m=media.FirstOrDefault(r=>pos>=r.Offset&&pos<r.Offset+r.Length);
                    if(left>t.Samples-sample||m==null)return false;
                    for(int k=0;k<left;k++){
                        uint size=t.FixedSize>0?t.FixedSize:t.Sizes[(int)sample];
                        if(size>m.Offset+m.Length-pos||(probed+=size)>MaxProbeBytes)return false;
                        if(t.NalBytes>0){
                            long at=0;ProbeBytes bytes=new ProbeBytes(reader,fileAt+pos,size);bool key=false;
                            while(at<size){
                                token.ThrowIfCancellationRequested();
                                // Each NAL unit is a big-endian length prefix followed by a body
                                // of at least one byte whose top bit is zero.
                                if(t.NalBytes>size-at)return false;
                                long len=0;for(int part=0;part<t.NalBytes;part++)len=len*256+bytes.Byte(at++);
                                if(len<1||len>size-at)return false;
                                byte h=bytes.Byte(at);if((h&0x80)!=0)return false;
                                if(t.Codec=="avc1"||t.Codec=="avc3"){
                                    // H.264 types must lie in 1–23, and each sample needs at least
                                    // one of types 1–5. For H.265, the low three bits of the
                                    // second header byte must be nonzero, and types 0–31 count.
                                    int type=h&31;if(type<1||type>23)return false;
                                    if(type<=5)key=true;
                                }else{
                                    if(len<2||(bytes.Byte(at+1)&7)==0)return false;
                                    if((h>>1&63)<=31)key=true;
                                }
                                at+=len;
                            }
                            if(!key)return false;
                            verified=true;
                        }else if(t.Codec=="jpeg"){
                            ContentHit image=Jpeg(fileAt+pos,size);
                            // A JPEG sample must parse to exactly its table size.
                            if(image==null||image.Length!=size)return false;
                            verified=true;
                        }
                        pos+=size;sample++;
                    }
                    used.Add(new Extent{Offset=first,Length=pos-first});
                }
                // Every sample listed for the track must have been consumed by its chunks.
                if(sample!=t.Samples)return false;
            }
            // Chunk spans from all tracks must not overlap once sorted by offset.
            long edge=-1;
            foreach(Extent e in used.OrderBy(x=>x.Offset)){
                if(e.Offset<edge)return false;
                edge=e.Offset+e.Length;
            }
            return verified;
        }
    }
}
