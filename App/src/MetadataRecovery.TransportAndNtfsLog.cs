/*
 * Detects MPEG transport streams (188-byte packets, or 192-byte packets with a 4-byte timestamp
 * prefix) and recovers NTFS file records from the $LogFile journal. FindTransport runs on each
 * scanned block. It calls Transport, which walks the packets and validates them, and it records
 * how far the scan reached in transportCoveredUntil so overlapping starts are not probed again.
 * ObserveNtLog collects the log's data stream while MFT records stream past. FinishNtLog then
 * drives RecoverNtLog, which reads the restart pages and the records they bound. LogSnapshot turns
 * logged record images back into MFT records. The FAT helpers rebuild cluster chains and test the
 * bytes they copy out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlleZa {
    public sealed partial class MetadataRecovery {
        /// <summary>
        /// Returns a hit only when a complete single-program stream ends cleanly inside the probe
        /// window. examined reports how far the walk got, so callers can skip the span even when
        /// the probe is rejected.
        /// </summary>
        ContentHit Transport(long at,int stride,out long examined){ examined=0;
            // With a 192-byte stride the 0x47 sync byte sits after the 4-byte prefix. Fewer than
            // ten packets in the window is rejected straight away.
            long n=Math.Min(MaxProbeBytes,reader.Length-at); int prefix=stride==192?4:0; if(n<stride*10L)return null; ProbeBytes data=new ProbeBytes(reader,at,n);
            // cc keeps the last continuity counter per PID. ps/pn are the program number and PMT
            // PID taken from the PAT, and pmt is the set of video PIDs from the PMT.
            Dictionary<int,int> cc=new Dictionary<int,int>(); HashSet<int> pmt=new HashSet<int>(); Dictionary<int,int> pesCounts=new Dictionary<int,int>(); int pn=-1,ps=-1; bool pmtSeen=false,streamSeen=false; long k=0; uint tsc=0; byte[] p=new byte[188];
            while(k<=n-stride){ if(((k/stride) & 4095)==0)token.ThrowIfCancellationRequested(); if((transportWork+=stride)>1024L*1024*1024)return null;
                // A missing sync byte ends the stream, unless a sync byte reappears within the
                // next ten strides. In that case the stream is damaged in the middle rather than
                // finished, and the probe fails.
                examined=k+stride; if(data.Byte(k+prefix)!=0x47){
                    for(int q=1;q<=10;q++){ if(k+q*stride+prefix>=n)break; if(data.Byte(k+q*stride+prefix)==0x47)return null; }
                    break; }
                // The 30-bit timestamp may wrap but must advance by at most half its range. For
                // example, 0x3FFFFFF0 followed by 0x10 gives (0x10-0x3FFFFFF0)&0x3FFFFFFF = 0x20,
                // which is accepted.
                if(prefix!=0){ uint c=0; for(int q=0;q<4;q++)c=(c<<8)|data.Byte(k+q); c&=0x3FFFFFFF; if(k!=0&&((c-tsc)&0x3FFFFFFF)>0x20000000)break; tsc=c; }
                // Packets with the transport-error bit or any scrambling bits set are rejected,
                // because their contents cannot be checked.
                for(int q=0;q<188;q++)p[q]=data.Byte(k+prefix+q); if((p[1]&0x80)!=0||(p[3]&0xC0)!=0)return null;
                int pid=((p[1]&0x1F)<<8)|p[2]; int af=(p[3]>>4)&3; int payload=4; if(af==0)return null; bool discontinuity=false;
                // Adaptation-only packets (af 2) must fill all 183 bytes after the length byte.
                // Packets that also carry a payload allow at most 182.
                if((af&2)!=0){ int len=p[4]; if(len>183||(af==2&&len!=183)||(af==3&&len>182))return null; discontinuity=len>0&&(p[5]&0x80)!=0; payload=5+len;
                    // Skips the optional PCR, OPCR and splice fields plus the length-prefixed
                    // private and extension fields. Everything left before the payload must be
                    // 0xFF stuffing.
                    if(len>0){ int f=p[5]; int q=6; if((f&0x10)!=0)q+=6; if((f&0x08)!=0)q+=6; if((f&4)!=0)q++; if(q>payload)return null; if((f&2)!=0){if(q>=payload)return null;q+=1+p[q];} if((f&1)!=0){if(q>=payload)return null;q+=1+p[q];}
                        if(q>payload)return null; while(q<payload){ if(p[q]!=0xFF)return null;q++; } }
                }
                // Null packets (0x1FFF) carry no counter. Otherwise the counter must repeat when a
                // packet has no payload and step by one modulo 16 when it has one, unless the
                // discontinuity flag is set.
                int counter=p[3]&15; if(pid!=0x1FFF){ if(!discontinuity&&cc.TryGetValue(pid,out int old)&&counter!=((old+((af&1)==0?0:1))&15)) return null; cc[pid]=counter; }
                // The PAT section body must consist only of whole 4-byte program entries between
                // the 8-byte header and the 4-byte trailer.
                if((af&1)!=0 && pid!=0x1FFF){ if(pid==0){ byte[] sec=TransportSection(p,payload,0); if(sec!=null){ int at2=-1,id=-1; if(((sec.Length-12)%4)!=0)return null;
                            // Entries with program number 0 are skipped. A second non-zero program
                            // makes the stream unsupported.
                            for(int q=8;q<sec.Length-4;q+=4){ int num=(sec[q]<<8)|sec[q+1]; if(num==0)continue; if(at2!=-1)return null; at2=num; id=((sec[q+2]&0x1F)<<8)|sec[q+3]; }
                            // Every repeated PAT must name the same program and PMT PID.
                            if(at2<1||id<16||id==0x1FFF||(pmtSeen&&(ps!=at2||pn!=id)))return null; ps=at2; pn=id; pmtSeen=true; } }
                    else if(pid==pn){ byte[] sec=TransportSection(p,payload,2); if(sec!=null){ if(sec.Length<16||((sec[3]<<8)|sec[4])!=ps)return null; int q=12+((sec[10]&15)<<8)+sec[11]; var streams=new HashSet<int>(); if(q>sec.Length-4)return null;
                            // Walks the elementary-stream loop after the program info. It keeps
                            // PIDs of stream types 2, 0x1B and 0x24, and bounds each descriptor
                            // length against the 4-byte trailer.
                            while(q<sec.Length-4){ if(q>sec.Length-9)return null; int type=sec[q]; int stream=((sec[q+1]&31)<<8)|sec[q+2]; int len=((sec[q+3]&15)<<8)|sec[q+4]; if(len>sec.Length-4-q-5)return null; if(type==2||type==0x1B||type==0x24)streams.Add(stream); q+=5+len; }
                            // Later PMTs must list exactly the same video PID set as the first
                            // one.
                            if(streams.Count==0||(streamSeen&&!pmt.SetEquals(streams)))return null; pmt=streams; streamSeen=true; } }
                    else if(pmt.Contains(pid)&&(p[1]&0x40)!=0){
                        // At a payload start on a listed PID, the payload must open with a PES
                        // header: 00 00 01, a stream id in 0xE0–0xEF, the '10' marker bits, and a
                        // header length that fits in the packet.
                        if(payload>179||p[payload]!=0||p[payload+1]!=0||p[payload+2]!=1||p[payload+3]<0xE0||p[payload+3]>0xEF||(p[payload+6]&0xC0)!=0x80||p[payload+8]>188-payload-9)return null;
                        pesCounts.TryGetValue(pid,out int old);pesCounts[pid]=old+1;
                    }
                }
                k+=stride; }
            // A stream still running at the probe limit has no known end, so it is not reported.
            if(k>=MaxProbeBytes)return null;
            // Needs at least 20 packets, both tables, and at least two PES starts on every listed
            // video PID.
            if(k<stride*20||!pmtSeen||!streamSeen||pmt.Any(pid=>!pesCounts.ContainsKey(pid)||pesCounts[pid]<2))return null;
            // A trailing partial packet must be zero stuffing; the inferred end still needs a playback check.
            if(k<n && n-k<stride) for(long q=k;q<n;q++) if(data.Byte(q)!=0)return null;
            return new ContentHit{At=at,Length=k,Extension=stride==192?"m2ts":"mts",Method="Transport scan",
                Check="Transport packet boundaries, continuity and program-table checksums checked; end inferred, verify playback"}; }
        /// <summary>
        /// Skips offsets already covered by an earlier probe, photo and document profiles, and
        /// scans that have used the shared 1 GiB work budget or 10000 attempts.
        /// </summary>
        void FindTransport(byte[] block,int p,long at){ if(at<transportCoveredUntil||profile=="Photos"||profile=="Documents"||transportWork>=(1L<<30)||transportAttempts>=10000)return;
            // A candidate needs ten sync bytes at stride spacing inside the current block before
            // the costlier probe runs.
            foreach(int stride in new[]{188,192}){ int pre=stride==192?4:0; if(p+pre+stride*9>=block.Length||block[p+pre]!=0x47)continue; bool ok=true; for(int i=1;i<10;i++)if(block[p+pre+stride*i]!=0x47){ok=false;break;} if(!ok)continue;
                // A sync byte one stride earlier means this offset is inside a stream, so it is
                // skipped. With 192-byte packets, a backward timestamp jump instead marks the
                // start of a new stream and is still tried.
                if(at>=stride){ byte[] prev=reader.Read(at-stride,pre+1); if(prev[pre]==0x47){ if(stride==188)continue; uint prevCounter=BE32(prev,0)&0x3FFFFFFF,currentCounter=BE32(block,p)&0x3FFFFFFF; if(((currentCounter-prevCounter)&0x3FFFFFFF)<=0x20000000)continue; } }
                // Only the first stride that passes the sync test is probed. The finally block
                // advances coverage even if Transport throws on cancellation.
                transportAttempts++; long spanLen=0; bool found=false; try{ ContentHit hit=Transport(at,stride,out spanLen); if(hit!=null){AddHit(hit);found=true;} }
                finally{ long rejected=Math.Max(stride,spanLen-stride); if(!found)rejected=SkipRejectedTransport(at,stride,rejected); transportCoveredUntil=Math.Max(transportCoveredUntil,at+rejected); } break; } }
        /// <summary>
        /// Returns an offset relative to at, one stride past the point where more than ten non-sync
        /// strides have been seen since the last sync byte.
        /// </summary>
        long SkipRejectedTransport(long at,int stride,long start){ long n=Math.Min(MaxProbeBytes,reader.Length-at); int prefix=stride==192?4:0; int good=0;
            ProbeBytes q=new ProbeBytes(reader,at,n); long gap=start;
            while(gap+prefix<n&&transportWork<(1L<<30)){ if((gap/stride&4095)==0)token.ThrowIfCancellationRequested(); transportWork+=stride;
                // Each sync byte resets the miss count, so a damaged stream is skipped as a whole
                // rather than probed packet by packet.
                if(q.Byte(gap+prefix)==0x47)good=0; else if(++good>10)break; gap+=stride; }
            return gap; }
        /// <summary>
        /// Checks a standalone file. It passes only when one stride yields a hit that spans the
        /// entire file.
        /// </summary>
        public static string InspectTransport(string path,CancellationToken token){ using(var reader=new RecoveryReader(RecoverySource.Image(path))){ if(reader.Length>MaxProbeBytes)throw new NotSupportedException("Transport checking is bounded to 512 MiB per file.");
            var r=new MetadataRecovery(reader,null,null,token,null);
            // The work budget is reset for each stride, so the first attempt cannot starve the
            // second.
            foreach(int stride in new[]{188,192}){ r.transportWork=0;long consumed;var hit=r.Transport(0,stride,out consumed); if(hit!=null&&hit.Length==reader.Length)return "Transport packet lengths, counters, program-table checksums and video PES headers checked. Encoded frames were not decoded."; }
            throw new InvalidDataException("Transport layout is damaged or outside the supported single-program table layout.");} }

        /// <summary>
        /// Accepts only in-use, non-directory records whose record number field (offset 44) is 2.
        /// Records with an attribute list are left out because their data stream may be split
        /// across records.
        /// </summary>
        void ObserveNtLog(byte[] b){
            if(!thorough||U32(b,44)!=2||(U16(b,22)&3)!=1||ntLogStreams.Count>=2)return;
            var streams=NtAttributes(b); if(streams.Any(a=>a.Type==0x20))return;
            // Keeps unnamed non-resident data attributes whose Low is zero, dropping
            // byte-identical duplicates. Two distinct copies later make RecoverNtLog give up.
            foreach(var a in streams.Where(a=>a.Type==0x80&&a.Name==""&&a.Nonresident&&a.Low==0))
                if(!ntLogStreams.Any(x=>x.Bytes.SequenceEqual(a.Bytes)))ntLogStreams.Add(a);
        }
        /// <summary>
        /// Checks and undoes the update-sequence protection of a 4096-byte log page in place. It
        /// throws InvalidDataException on any mismatch.
        /// </summary>
        static byte[] FixedLogPage(byte[] b,string signature){
            if(b.Length!=4096||Ascii(b,0,4)!=signature)throw new InvalidDataException();
            // Nine entries means one sequence number plus one saved value for each of the eight
            // 512-byte sectors.
            int o=U16(b,4),c=U16(b,6); if(o<(signature=="RSTR"?30:40)||c!=9||o+c*2>510)throw new InvalidDataException();
            // The last two bytes of each sector must equal the sequence number. They are then
            // replaced with the saved bytes from the array.
            for(int i=1;i<c;i++){int t=i*512-2;if(U16(b,t)!=U16(b,o))throw new InvalidDataException();b[t]=b[o+i*2];b[t+1]=b[o+i*2+1];} return b;
        }
        /// <summary>
        /// Parses a restart page and checks it against the log stream length. Any field outside the
        /// accepted layout throws InvalidDataException.
        /// </summary>
        LogLayout ReadLogLayout(byte[] raw,long length){
            byte[] b=FixedLogPage(raw,"RSTR"); int ds=U16(b,24),maj=U16(b,28),min=U16(b,26);
            if(U32(b,16)!=4096||U32(b,20)!=4096||((maj!=1||min!=1)&&(maj!=2||min!=0))||ds<U16(b,4)+U16(b,6)*2||ds%8!=0||ds>b.Length-48)throw new InvalidDataException();
            // bits is 67 minus the bit length of the stream size. For example, a 4 MiB log
            // (0x400000, 23 bits) gives 44.
            int desc=U16(b,ds+20),off=U16(b,ds+22),keys=U16(b,ds+8),keySize=U16(b,ds+12); int bits=67; for(long v=length;v>0;v>>=1)bits--;
            // Requires exactly one client, a 48-byte record header and an 8-aligned data offset of
            // 64–512. The client array must fit inside the area length.
            if(U64(b,ds+24)!=(ulong)length||U32(b,ds+16)!=bits||U16(b,ds+36)!=48||U16(b,ds+38)<64||U16(b,ds+38)>512||U16(b,ds+38)%8!=0||desc<48||desc>b.Length-ds||keys!=1||keySize!=0||off<48||off%8!=0||off>desc-96)throw new InvalidDataException();
            int ctx=ds+off; if(U32(b,ctx+28)!=8||Encoding.Unicode.GetString(b,ctx+32,8)!="NTFS")throw new InvalidDataException();
            // cur is read from the start of the restart area and old from the client entry. The
            // oldest LSN must be non-zero and not after the current one.
            ulong cur=BitConverter.ToUInt64(b,ds),old=BitConverter.ToUInt64(b,ctx); if(old==0||cur<old)throw new InvalidDataException();
            return new LogLayout{Current=cur,Oldest=old,SequenceBits=bits,DataOffset=U16(b,ds+38),ClientSequence=U16(b,ctx+20),ClientIndex=(ushort)keySize,Major=maj};
        }
        /// <summary>
        /// Layout problems only skip the historical pass. Files emitted during it are also counted
        /// as advanced files.
        /// </summary>
        void FinishNtLog(Volume v){ if(!thorough||ntLogStreams.Count==0)return; int before=result.Files;
            try{RecoverNtLog(v);}catch(InvalidDataException){log.WriteLine("NTFS log: unsupported or damaged log layout; historical recovery skipped.");}catch(OverflowException){log.WriteLine("NTFS log: invalid bounds; historical recovery skipped.");}
            result.AdvancedFiles+=result.Files-before; }
        void RecoverNtLog(Volume v){
            // Two differing log streams are ambiguous, so recovery stops.
            if(ntLogStreams.Count!=1)throw new InvalidDataException();
            NtAttribute s=ntLogStreams[0];DecodeNtAttribute(v,s);
            // The log must be 256 KiB–128 MiB, page-aligned, and fully backed by non-sparse runs
            // that do not overlap.
            if(s.Length<0x40000||s.Length>0x8000000||(s.Length&4095)!=0||s.Runs==null||s.Runs.Any(x=>x.Zero)||s.Runs.Sum(x=>x.Length)<s.Length)throw new InvalidDataException();
            List<MetadataRecovery.Extent> runs=s.Runs.OrderBy(x=>x.Offset).ToList(); for(int i=1;i<runs.Count;i++)if(runs[i].Offset<runs[i-1].Offset+runs[i-1].Length)throw new InvalidDataException();
            // Both restart copies are read, and either one may be damaged.
            var layouts=new List<LogLayout>(); for(int i=0;i<2;i++)try{layouts.Add(ReadLogLayout(JournalRange(s,i*4096,4096),s.Length));}catch(InvalidDataException){}
            if(layouts.Count==0)throw new InvalidDataException();
            // The copy with the newer current LSN wins, but every valid copy must agree on the
            // layout fields.
            LogLayout l=layouts.OrderByDescending(x=>x.Current).First(); if(layouts.Any(x=>x.ClientIndex!=l.ClientIndex||x.ClientSequence!=l.ClientSequence||x.DataOffset!=l.DataOffset||x.SequenceBits!=l.SequenceBits||x.Major!=l.Major))throw new InvalidDataException();
            // The low 64-bits bits of an LSN, times 8, give its byte offset in the log.
            var entries=new Dictionary<ulong,LogEntry>(); ulong mask=(1UL<<(64-l.SequenceBits))-1;
            // Record pages start after the restart area: page 4 for version 1, page 34 for version
            // 2. Pages that fail the fix-up check are skipped.
            for(long p=(l.Major==2?34:4)*4096L;p<s.Length;p+=4096){ token.ThrowIfCancellationRequested(); byte[] raw;try{raw=FixedLogPage(JournalRange(s,p,4096),"RCRD");}catch(InvalidDataException){continue;}
                // Only pages whose two counters at offsets 20 and 22 are both 1 are read, and
                // their used length must lie inside the page.
                int rd=U16(raw,24); if(rd<l.DataOffset||rd>4096||rd%8!=0||U16(raw,20)!=1||U16(raw,22)!=1||U16(raw,4)+U16(raw,6)*2>l.DataOffset)continue;
                for(int o=l.DataOffset;o<=rd-48;){ uint len=U32(raw,o+24); if(len<32||len>rd-o-48)break; ulong lsn=BitConverter.ToUInt64(raw,o);
                    // A record is kept only if its LSN maps back to its own position and lies
                    // between oldest and current, with matching client fields, type 1 and zero
                    // flags. next rounds the record end up to 8 bytes.
                    int next=checked(o+48+(int)len+7)&~7; if(((lsn&mask)*8)!=(ulong)(p+o) || lsn<l.Oldest||lsn>l.Current||U16(raw,o+28)!=l.ClientSequence||U16(raw,o+30)!=l.ClientIndex||U32(raw,o+32)!=1||U16(raw,o+40)!=0){o=next;continue;}
                    uint tr=U32(raw,o+36); byte[] pl=new byte[(int)len];Buffer.BlockCopy(raw,o+48,pl,0,(int)len);
                    // The transaction value must be 24 plus a multiple of 40. For a duplicate LSN
                    // the first record found is kept, and more than 100000 records aborts.
                    if(tr>=24 && (tr-24)%40==0&&!entries.ContainsKey(lsn))entries.Add(lsn,new LogEntry{Lsn=lsn,Previous=BitConverter.ToUInt64(raw,o+8),Transaction=tr,Redo=U16(pl,0),Undo=U16(pl,2),Payload=pl,At=p+o}); if(entries.Count>100000)throw new InvalidDataException(); o=next;
                } }
            var snaps=new Dictionary<uint,byte[]>();var conflicts=new HashSet<uint>();
            // Each 0x1A record anchors one transaction, walked back through Previous links.
            foreach(var e in entries.Values.Where(e=>e.Redo==0x1A)){ token.ThrowIfCancellationRequested(); var opsLog=new List<LogEntry>(); LogEntry cur=e; bool ok=true;
                // The chain must reach Previous 0 within 1024 steps, with strictly falling LSNs in
                // the same transaction and no op 1, 0x1A or 0x1B in between. Otherwise the
                // transaction is ignored.
                while(cur.Previous!=0){ if(opsLog.Count>=1024||!entries.TryGetValue(cur.Previous,out LogEntry prev)||prev.Lsn>=cur.Lsn||prev.Transaction!=e.Transaction||prev.Redo==1||prev.Redo==0x1A||prev.Redo==0x1B){ok=false;break;} opsLog.Add(prev); cur=prev;}
                // Images come from op 2, or op 3 with undo 2. Two different images for the same
                // record number mark that record as a conflict instead of picking one.
                if(ok) foreach(var x in opsLog.Where(x=>x.Redo==2||(x.Redo==3&&x.Undo==2))){ try{ byte[] snap=LogSnapshot(v,x);if(snap==null)continue; uint id=U32(snap,44); if(snaps.TryGetValue(id,out byte[] seen)&&!seen.SequenceEqual(snap))conflicts.Add(id);else snaps[id]=snap; }catch(InvalidDataException){}catch(OverflowException){}}
            }
            // Records that still exist on the volume are not emitted again. A snapshot that fails
            // to parse is counted as rejected.
            foreach(var sn in snaps){ token.ThrowIfCancellationRequested(); if(conflicts.Contains(sn.Key)||survivingNtIds.Contains(sn.Key))continue; try{NtfsRecord(v,sn.Value,-1,"NTFS log metadata",null,false);}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;} }
            log.WriteLine("NTFS log: "+entries.Count+" bounded log records; "+snaps.Count+" committed full snapshots; conflicting and surviving record IDs excluded. No source replay.");
        }
        /// <summary>
        /// The image offset and length come from fields at 4/6 for op 2 and at 8/10 for op 3.
        /// </summary>
        byte[] LogSnapshot(Volume v,LogEntry e){ byte[] p=e.Payload; int src=U16(p,e.Redo==2?4:8),won=U16(p,e.Redo==2?6:10);
            // Between 1 and 16 cluster numbers must follow the fixed header, and the image must
            // start after them on an 8-byte boundary and start with "FILE".
            int off=U16(p,14); if(off<1||off>16||32+off*8>p.Length||U16(p,12)==0||U16(p,16)!=0||src<32+off*8||src%8!=0||won<64||won>v.RecordSize||src>p.Length-won||Ascii(p,src,4)!="FILE")return null;
            for(int i=0;i<off;i++)if(U64(p,32+i*8)>=v.Clusters)return null;
            byte[] r=new byte[v.RecordSize];Buffer.BlockCopy(p,src,r,0,won); int used=checked((int)U32(r,24));int fo=U16(r,4),ss=U16(r,6),ao=U16(r,20);
            if(used>won||used<ao+4||U32(r,28)!=v.RecordSize||U32(r,44)<16||U16(r,16)==0||U16(r,18)!=1||(U16(r,22)&~1)!=0||BitConverter.ToUInt64(r,32)!=0||ao<56||ao%8!=0
                   ||ss!=v.RecordSize/512+1||fo<48||fo+ss*2>Math.Min(ao,510))return null;
            var attrs=NtAttributes(r);if(attrs.Any(a=>a.Type==0x20)||attrs.Count(a=>a.Type==0x80&&a.Name=="")!=1||!attrs.Any(a=>a.Type==0x30))return null;
            foreach(var a in attrs.Where(a=>a.Type==0x80&&a.Name==""))DecodeNtAttribute(v,a);
            // Writes each sector's last two bytes back into the update array and stamps the
            // sequence number in their place. This restores on-disk form before FixedNtRecord
            // runs.
            for(int i=1;i<ss;i++){int t=i*512-2;r[fo+i*2]=r[t];r[fo+i*2+1]=r[t+1];r[t]=r[fo];r[t+1]=r[fo+1];}FixedNtRecord(v,r);return r;
        }
        /// <summary>
        /// Returns null on a loop, an out-of-table cluster, a chain that ends early, or a length
        /// that ends before the end marker.
        /// </summary>
        List<Extent> OldFatChain(Volume v,OldFatFile f,byte[] table){ var runs=new List<Extent>(); var seen=new HashSet<long>(); long c=f.Cluster,left=f.Length;
            while(left>0){ token.ThrowIfCancellationRequested(); if(!seen.Add(c))return null;long at=ClusterAt(v,c);long n=Math.Min(left,v.Cluster); int off=checked((int)(c*(v.Bits/8))); if(off<0||off>table.Length-v.Bits/8)return null;
                // FAT32 entries keep only their low 28 bits.
                long next=v.Bits==16?U16(table,off):U32(table,off)&0xFFFFFFF;
                if(runs.Count>0&&runs[runs.Count-1].Offset+runs[runs.Count-1].Length==at)runs[runs.Count-1].Length+=n;else runs.Add(new Extent{Offset=at,Length=n});
                // For example, a 5000-byte file with 4096-byte clusters takes 4096 and then 904
                // bytes, after which the second entry must be an end marker.
                left-=n; if(left==0)return Eof(v,next)?runs:null; if(next<2||Eof(v,next))return null; c=next; } return null; }
        bool CheckedOldFat(OldFatFile file,List<Extent> runs){
            // The byte budget is charged before the extension test, so skipped types still use it
            // up.
            if(runs==null||file.Length>64L<<20||oldFatCheckedBytes>MaxProbeBytes-file.Length)return false;
            oldFatCheckedBytes+=file.Length;
            string ext=Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant();
            if(!new[]{"png","zip","docx","xlsx","pptx"}.Contains(ext))return false;
            string partial=Path.Combine(folder,".fat-check-"+Guid.NewGuid().ToString("N")+".partial");
            // Copies the runs in chunks of at most 1 MiB into a uniquely named temporary file,
            // which the finally block deletes.
            try{using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write))foreach(Extent extent in runs){long copied=0;
                    while(copied<extent.Length){token.ThrowIfCancellationRequested();int take=(int)Math.Min(1L<<20,extent.Length-copied);output.Write(reader.Read(extent.Offset+copied,take),0,take);copied+=take;}}
                if(ext=="png"){using(var r=new RecoveryReader(RecoverySource.Image(partial))){
                    // A PNG passes only if its structural scan spans exactly the recorded file
                    // length.
                    var m=new MetadataRecovery(r,null,null,token,null);var hit=m.Png(0);return hit!=null&&hit.Length==file.Length;}}
                return InspectRecoveredStructure(partial,ext,token)!=null;
            }catch(InvalidDataException){return false;}catch(NotSupportedException){return false;}
            finally{if(File.Exists(partial))File.Delete(partial);} }
    }
}
