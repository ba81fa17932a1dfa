/*
 * Detects MPEG transport streams in raw data, recovers NTFS file records from committed $LogFile
 * history, and checks files rebuilt from FAT chains. FindTransport runs on scanned blocks and
 * calls Transport to walk packets until the stream ends, sharing the transportWork budget and the
 * transportCoveredUntil watermark across calls. ObserveNtLog collects candidate log streams;
 * FinishNtLog then runs RecoverNtLog, which reads the restart layout, gathers log records, follows
 * each commit's chain back and passes full record snapshots to NtfsRecord. OldFatChain turns a FAT
 * cluster chain into extents, and CheckedOldFat copies those extents to a temporary file to
 * confirm their structure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlleZa {
public sealed partial class MetadataRecovery {
    /// <summary>
    /// Walks packets of the given stride from at and returns a hit only if the whole run passes
    /// packet, table and PES checks; examined reports how far the walk got, even when it rejects.
    /// </summary>
    ContentHit Transport(long at, int stride, out long examined) {
        // A 192-byte packet carries a 4-byte timestamp before the sync byte, so every packet field
        // is read at offset 4; fewer than 10 packets is too little to judge.
        examined = 0; long available = Math.Min(MaxProbeBytes, reader.Length - at); int offset = stride == 192 ? 4 : 0; if (available < stride * 10L) return null;
        ProbeBytes data = new ProbeBytes(reader, at, available); var last = new Dictionary<int, int>(); HashSet<int> pids = new HashSet<int>(); Dictionary<int, int> pesCounts = new Dictionary<int, int>(); int pmt = -1, sectionPid = -1; var foundTables = false; var foundPids = false; long pos = 0; uint lastTs = 0; var p = new byte[188];
        for (; pos + stride <= available; pos += stride) {
            if ((pos / stride & 4095) == 0) token.ThrowIfCancellationRequested();
            // transportWork is shared with FindTransport and SkipRejectedTransport, so once 1 GiB
            // of packets has been walked, any later call rejects at once.
            if ((transportWork += stride) > 1024L << 20) return null; examined = pos + stride;
            // A missing sync byte ends the stream, unless one of the next 10 packet slots
            // realigns; that points to damage inside the stream, so the run is rejected.
            if (data.Byte(pos + offset) != 0x47) { for (int missing = 1; missing <= 10; missing++) if (pos + missing * stride + offset < available && data.Byte(pos + missing * stride + offset) == 0x47) return null; break; }
            // The 30-bit timestamps are compared modulo 2^30; a step above 2^29 counts as going
            // backwards or jumping and ends the stream there, before this packet.
            if (offset != 0) { uint ts = 0; for (int b = 0; b < 4; b++) ts = ts << 8 | data.Byte(pos + b); ts &= 0x3fffffff; if (pos != 0 && (ts - lastTs & 0x3fffffff) > (1u << 29)) break; lastTs = ts; }
            for (int b = 0; b < 188; b++) p[b] = data.Byte(pos + offset + b);
            // Packets with the error bit or any scrambling bits set are rejected, as is the
            // reserved adaptation control value 0.
            if ((p[1] & 0x80) != 0 || (p[3] & 0xc0) != 0) return null; int pid = (p[1] & 31) << 8 | p[2], adapt = p[3] >> 4 & 3, payload = 4; if (adapt == 0) return null;
            bool discontinuity = false;
            // Adaptation-only packets must fill all 183 bytes, and mixed packets must leave at
            // least one payload byte. After the flags byte, the optional fields (6, 6 and 1 bytes,
            // then two length-prefixed blocks) must fit, and the rest must be 0xff stuffing.
            // Example: len 7 with only the 0x10 flag gives h = 12 = payload, with no stuffing.
            if ((adapt & 2) != 0) { int len = p[4]; if (len > 183 || adapt == 2 && len != 183 || adapt == 3 && len > 182) return null; discontinuity = len > 0 && (p[5] & 0x80) != 0; payload = 5 + len; if (len > 0) { int flags = p[5], h = 6; if ((flags & 0x10) != 0) h += 6; if ((flags & 8) != 0) h += 6; if ((flags & 4) != 0) h++; if (h > payload) return null; if ((flags & 2) != 0) { if (h >= payload) return null; h += 1 + p[h]; } if ((flags & 1) != 0) { if (h >= payload) return null; h += 1 + p[h]; } if (h > payload) return null; while (h < payload) if (p[h++] != 0xff) return null; } }
            int cc = p[3] & 15;
            // The counter advances only on packets that carry a payload, so old 15 followed by a
            // payload packet must read 0. Null packets are exempt, and a discontinuity flag lets
            // the counter restart.
            if (pid != 0x1fff) { if (!discontinuity && last.TryGetValue(pid, out int old) && cc != (old + ((adapt & 1) == 0 ? 0 : 1) & 15)) return null; last[pid] = cc; }
            // PID 0 holds the program table, sectionPid holds the table for the single program,
            // and the video PIDs named there must start PES packets. Repeated tables must agree
            // exactly with the first one. A PES start needs the 00 00 01 prefix, a stream id in
            // 0xe0..0xef, the '10' marker bits and a header that fits in the packet.
            if ((adapt & 1) != 0 && pid != 0x1fff) {
                // Entries are 4 bytes each, between the 8-byte header and the 4-byte trailer.
                // Program 0 entries are ignored, and exactly one other program must be present,
                // with a PID of 16 or more that is not the null PID.
                if (pid == 0) { var sec = TransportSection(p, payload, 0); if (sec != null) { int found = -1, newPid = -1; if ((sec.Length - 12) % 4 != 0) return null; for (int e = 8; e < sec.Length - 4; e += 4) { int program = sec[e] * 256 + sec[e + 1], thisPid = (sec[e + 2] & 31) << 8 | sec[e + 3]; if (program != 0) { if (found != -1) return null; found = program; newPid = thisPid; } } if (found < 1 || newPid < 16 || newPid == 0x1fff || (foundTables && (pmt != found || sectionPid != newPid))) return null; pmt = found; sectionPid = newPid; foundTables = true; } }
                else if (pid == sectionPid) { var sec = TransportSection(p, payload, 2); if (sec != null) { if (sec.Length < 16 || sec[3] * 256 + sec[4] != pmt) return null; int e = 12 + ((sec[10] & 15) << 8) + sec[11]; var streams = new HashSet<int>(); if (e > sec.Length - 4) return null; while (e < sec.Length - 4) { if (e > sec.Length - 9) return null; int type = sec[e], epid = (sec[e + 1] & 31) << 8 | sec[e + 2], esLen = (sec[e + 3] & 15) << 8 | sec[e + 4]; if (esLen > sec.Length - 4 - e - 5) return null; if (type == 2 || type == 27 || type == 36) streams.Add(epid); e += 5 + esLen; } if (streams.Count == 0 || (foundPids && !pids.SetEquals(streams))) return null; pids = streams; foundPids = true; } }
                else if (pids.Contains(pid) && (p[1] & 0x40) != 0) { if (payload > 179 || p[payload] != 0 || p[payload + 1] != 0 || p[payload + 2] != 1 || p[payload + 3] < 0xe0 || p[payload + 3] > 0xef || (p[payload + 6] & 0xc0) != 0x80 || p[payload + 8] > 188 - payload - 9) return null; pesCounts.TryGetValue(pid, out int seen); pesCounts[pid] = seen + 1; }
            }
        }
        // Reaching the probe limit gives no known end, so it rejects. At least 20 packets, both
        // tables and two PES starts per video PID are needed. A tail shorter than one packet
        // before the limit must be all zero.
        if (pos >= MaxProbeBytes || pos < stride * 20L || !foundTables || !foundPids || pids.Any(pid => !pesCounts.ContainsKey(pid) || pesCounts[pid] < 2)) return null; if (pos < available && available - pos < stride) for (long z = pos; z < available; z++) if (data.Byte(z) != 0) return null;
        // The length is the position of the first packet that failed, so trailing damage is left
        // outside the hit.
        return new ContentHit { At = at, Length = pos, Extension = stride == 192 ? "m2ts" : "mts", Method = "Transport scan", Check = "Transport packet boundaries, continuity and program-table checksums checked; end inferred, verify playback" };
    }
    void FindTransport(byte[] block, int p, long at) {
        // Scanning stops for the Photos and Documents profiles, inside ranges already covered, and
        // once the 1 GiB budget or 10000 attempts is used up.
        if (at < transportCoveredUntil || profile == "Photos" || profile == "Documents" || transportWork >= 1024L << 20 || transportAttempts >= 10000) return;
        // Ten sync bytes spaced by the stride are needed in the block. If the packet slot just
        // before also syncs, this is the middle of a stream and is skipped, except for 192-byte
        // packets whose timestamp jumps by more than 2^29, which marks a new stream. The finally
        // block moves the watermark even on cancellation: by examined minus one packet, at least
        // one stride, and past rejected runs as well.
        foreach (int stride in new[] { 188, 192 }) { int offset = stride == 192 ? 4 : 0; if (p + offset + stride * 9 >= block.Length || block[p + offset] != 0x47) continue; bool aligned = true; for (int c = 1; c < 10; c++) if (block[p + offset + stride * c] != 0x47) { aligned = false; break; } if (!aligned) continue; if (at >= stride) { var prior = reader.Read(at - stride, offset + 1); if (prior[offset] == 0x47) { if (stride == 188) continue; uint o = BE32(prior, 0) & 0x3fffffffU, n = BE32(block, p) & 0x3fffffffU; if ((n - o & 0x3fffffffU) <= (1U << 29)) continue; } } transportAttempts++; long examined = 0; bool confirmed = false; try { var hit = Transport(at, stride, out examined); if (hit != null) { AddHit(hit); confirmed = true; } } finally { long advance = Math.Max((long)stride, examined - stride); if (!confirmed) advance = SkipRejectedTransport(at, stride, advance); transportCoveredUntil = Math.Max(transportCoveredUntil, at + advance); } break; }
    }
    /// <summary>
    /// Walks on past a rejected run while sync bytes keep appearing, tolerating up to 10 missing
    /// ones in a row, and returns the stop position relative to at.
    /// </summary>
    long SkipRejectedTransport(long at, int stride, long start) {
        long available = Math.Min(MaxProbeBytes, reader.Length - at); int offset = stride == 192 ? 4 : 0, missed = 0; var data = new ProbeBytes(reader, at, available); long pos = start;
        for (; pos + offset < available && transportWork < 1024L << 20; pos += stride) { if ((pos / stride & 4095) == 0) token.ThrowIfCancellationRequested(); transportWork += stride; if (data.Byte(pos + offset) == 0x47) missed = 0; else if (++missed > 10) break; } return pos;
    }
    public static string InspectTransport(string path, CancellationToken token) {
        using (var r = new RecoveryReader(RecoverySource.Image(path))) {
            // The check reads a whole image from position 0, so files larger than the probe window
            // are refused outright.
            if (r.Length > MaxProbeBytes) throw new NotSupportedException("Transport checking is bounded to 512 MiB per file.");
            var recovery = new MetadataRecovery(r, null, null, token, null);
            // The budget is reset for each stride. A stream counts only if its detected end is
            // exactly the file length.
            foreach (int stride in new[] { 188, 192 }) { recovery.transportWork = 0; long ignored; var hit = recovery.Transport(0, stride, out ignored); if (hit != null && hit.Length == r.Length) return "Transport packet lengths, counters, program-table checksums and video PES headers checked. Encoded frames were not decoded."; }
            throw new InvalidDataException("Transport layout is damaged or outside the supported single-program table layout.");
        }
    }
    void ObserveNtLog(byte[] b) {
        // Only in thorough mode: the record must carry number 2 at offset 44 and flags equal to 1
        // in the low two bits. At most two candidates are kept.
        if (!thorough || U32(b,44) != 2 || (U16(b,22)&3) != 1 || ntLogStreams.Count >= 2) return; var attrs = NtAttributes(b);
        // Records carrying any type-32 attribute are skipped.
        if (attrs.Any(a => a.Type == 32)) return;
        // Unnamed non-resident type-128 attributes whose extent starts at 0 are kept, and
        // byte-identical duplicates are dropped.
        foreach (var a in attrs.Where(a => a.Type == 128 && a.Name == "" && a.Nonresident && a.Low == 0)) { if (!ntLogStreams.Any(x => x.Bytes.SequenceEqual(a.Bytes))) ntLogStreams.Add(a); }
    }

    /// <summary>
    /// Checks one 4096-byte log page and undoes its sector protection in place: each of the 8
    /// sector tails must hold the sequence value, and is replaced by the saved original from the
    /// array.
    /// </summary>
    static byte[] FixedLogPage(byte[] b, string signature) {
        if (b.Length != 4096 || Ascii(b,0,4)!=signature) throw new InvalidDataException();
        // The array must hold 9 entries, one value plus one per 512-byte sector, and must start
        // after the fixed header: 30 bytes for restart pages, 40 for record pages.
        int off=U16(b,4),count=U16(b,6); if (off<(signature=="RSTR"?30:40) || count!=9 || off+count*2>510) throw new InvalidDataException();
        for(int i=1;i<count;i++){int end=i*512-2; if(U16(b,end)!=U16(b,off)) throw new InvalidDataException(); b[end]=b[off+i*2]; b[end+1]=b[off+i*2+1];}
        return b;
    }
    LogLayout ReadLogLayout(byte[] raw,long length){
        // Parses a restart page into the layout that RecoverNtLog uses to decode record pages.
        var b=FixedLogPage(raw,"RSTR"); int client=U16(b,24),major=U16(b,28),minor=U16(b,26);
        if(U32(b,16)!=4096||U32(b,20)!=4096||((major!=1||minor!=1)&&(major!=2||minor!=0)) || client<U16(b,4)+U16(b,6)*2 || client%8!=0 || client>b.Length-48) throw new InvalidDataException();
        // bits is 67 minus the bit length of the stream size. Example: a 4 MiB log has a 23-bit
        // length, giving 44 bits, so 20 bits of each LSN remain as an offset in 8-byte units.
        int cd=U16(b,client+20), co=U16(b,client+22), clusters=U16(b,client+8), res=U16(b,client+12); long bits=67; for(long n=length;n>0;n>>=1)bits--;
        // The stored size and sequence bits must match the stream itself. The record header must
        // be 48 bytes, the data offset 8-aligned in 64..512, exactly one client, and the client
        // area inside the page.
        if(U64(b,client+24)!=length||U32(b,client+16)!=bits||U16(b,client+36)!=48||U16(b,client+38)<64||U16(b,client+38)>512||U16(b,client+38)%8!=0||cd<48||cd>b.Length-client||clusters!=1||res!=0||co<48||co%8!=0||co>cd-96) throw new InvalidDataException();
        int ctx=client+co; if(U32(b,ctx+28)!=8||Encoding.Unicode.GetString(b,ctx+32,8)!="NTFS") throw new InvalidDataException();
        // The client's current LSN must not precede the oldest one, and oldest must be nonzero.
        ulong current=BitConverter.ToUInt64(b,client),oldest=BitConverter.ToUInt64(b,ctx); if(oldest==0||current<oldest) throw new InvalidDataException();
        return new LogLayout{Current=current,Oldest=oldest,SequenceBits=(int)bits,DataOffset=U16(b,client+38),ClientSequence=U16(b,ctx+20),ClientIndex=(ushort)res,Major=major};
    }
    /// <summary>
    /// Any failure skips all history recovery, so the normal scan results stand. Files added here
    /// are also counted as advanced files.
    /// </summary>
    void FinishNtLog(Volume v){ if(!thorough||ntLogStreams.Count==0)return; int before=result.Files; try{RecoverNtLog(v);}catch(InvalidDataException){log.WriteLine("NTFS log: unsupported or damaged log layout; historical recovery skipped.");}catch(OverflowException){log.WriteLine("NTFS log: invalid bounds; historical recovery skipped.");} result.AdvancedFiles+=result.Files-before; }
    /// <summary>
    /// Needs exactly one log stream of 256 KiB to 128 MiB in whole pages, fully mapped with no zero
    /// runs, and with runs that do not overlap once sorted by offset.
    /// </summary>
    void RecoverNtLog(Volume v){ if(ntLogStreams.Count!=1)throw new InvalidDataException(); var stream=ntLogStreams[0]; DecodeNtAttribute(v,stream); if(stream.Length<256<<10||stream.Length>128L<<20||stream.Length%4096!=0||stream.Runs==null||stream.Runs.Any(x=>x.Zero)||stream.Runs.Sum(x=>x.Length)<stream.Length)throw new InvalidDataException(); var runs=stream.Runs.OrderBy(x=>x.Offset).ToList(); for(int i=1;i<runs.Count;i++) if(runs[i].Offset<runs[i-1].Offset+runs[i-1].Length)throw new InvalidDataException();
        // Both restart copies are tried; the one with the highest current LSN wins, but every
        // readable copy must agree on the layout fields.
        var layouts=new List<LogLayout>(); for(int copy=0;copy<2;copy++){ try{layouts.Add(ReadLogLayout(JournalRange(stream,copy*4096,4096),stream.Length));}catch(InvalidDataException){} } if(layouts.Count==0)throw new InvalidDataException(); var layout=layouts.OrderByDescending(x=>x.Current).First(); if(layouts.Any(x=>x.ClientIndex!=layout.ClientIndex||x.ClientSequence!=layout.ClientSequence||x.DataOffset!=layout.DataOffset||x.SequenceBits!=layout.SequenceBits||x.Major!=layout.Major))throw new InvalidDataException();
        var entries=new Dictionary<ulong,LogEntry>(); ulong seqMask=(1UL<<(64-layout.SequenceBits))-1;
        // Record pages start after the restart area, at page 34 for version 2. A record is kept
        // only if its LSN maps back to its own offset ((lsn & mask) * 8 == page + n), lies between
        // oldest and current, and matches the client and record type. Its transaction value must
        // be 24 plus a multiple of 40. More than 100000 records aborts the whole recovery.
        for(long page=(layout.Major==2?34:4)*4096;page<stream.Length;page+=4096){ token.ThrowIfCancellationRequested(); byte[] b; try{b=FixedLogPage(JournalRange(stream,page,4096),"RCRD");}catch(InvalidDataException){continue;} int used=U16(b,24); if(used<layout.DataOffset||used>4096||used%8!=0||U16(b,20)!=1||U16(b,22)!=1||U16(b,4)+U16(b,6)*2>layout.DataOffset) continue; for(int n=layout.DataOffset;n<=used-48;){ uint len=U32(b,n+24); if(len<32||len>(uint)(used-n-48))break; ulong lsn=BitConverter.ToUInt64(b,n); int next=checked(n+48+(int)len+7)&~7; if((lsn&seqMask)*8==(ulong)(page+n)&&lsn>=layout.Oldest&&lsn<=layout.Current&&U16(b,n+28)==layout.ClientSequence&&U16(b,n+30)==layout.ClientIndex&&U32(b,n+32)==1&&U16(b,n+40)==0){ uint txn=U32(b,n+36); var pay=new byte[len]; Buffer.BlockCopy(b,n+48,pay,0,(int)len); if(txn>=24&&(txn-24)%40==0&&!entries.ContainsKey(lsn))entries.Add(lsn,new LogEntry{Lsn=lsn,Previous=BitConverter.ToUInt64(b,n+8),Transaction=txn,Redo=U16(pay,0),Undo=U16(pay,2),Payload=pay,At=page+n}); if(entries.Count>100000)throw new InvalidDataException(); } n=next; }}
        var snaps=new Dictionary<uint,byte[]>(); var conflicts=new HashSet<uint>();
        // Each record with redo code 0x1a is traced back through its Previous links. The chain
        // must stay within 1024 steps, have strictly falling LSNs and one transaction, and contain
        // no codes 1, 0x1a or 0x1b, or the commit is ignored.
        foreach(var commit in entries.Values.Where(x=>x.Redo==0x1a)){ token.ThrowIfCancellationRequested(); var chain=new List<LogEntry>(); var cur=commit; bool ok=true; while(cur.Previous!=0){ if(chain.Count>=1024||!entries.TryGetValue(cur.Previous,out var prev)||prev.Lsn>=cur.Lsn||prev.Transaction!=commit.Transaction||prev.Redo==1||prev.Redo==0x1a||prev.Redo==0x1b){ok=false;break;} chain.Add(prev); cur=prev;} if(!ok)continue;
            // Snapshots are keyed by the record number at 0x2c. A second, different snapshot for
            // the same number marks it conflicting rather than replacing it.
            foreach(var e in chain.Where(x=>x.Redo==2||x.Redo==3&&x.Undo==2)){ try{ var rebuilt=LogSnapshot(v,e); if(rebuilt==null)continue; uint n=U32(rebuilt,0x2c); if(snaps.TryGetValue(n,out var old)&&!old.SequenceEqual(rebuilt))conflicts.Add(n); else snaps[n]=rebuilt;}catch(InvalidDataException){}catch(OverflowException){}}
        }
        // Record numbers that conflict or still exist on the volume are skipped; records
        // NtfsRecord rejects are counted.
        foreach(var kv in snaps){ token.ThrowIfCancellationRequested(); if(conflicts.Contains(kv.Key)||survivingNtIds.Contains(kv.Key))continue; try{NtfsRecord(v,kv.Value,-1,"NTFS log metadata",null,false);}catch(InvalidDataException){result.Rejected++;}catch(OverflowException){result.Rejected++;}}
        log.WriteLine("NTFS log: "+entries.Count+" bounded log records; "+snaps.Count+" committed full snapshots; conflicting and surviving record IDs excluded. No source replay.");
    }
    byte[] LogSnapshot(Volume v,LogEntry e){
        // Redo code 2 takes the redo offset and length, and otherwise the undo ones; the payload
        // holds up to 16 cluster numbers after a 32-byte header.
        var pay=e.Payload; int off=U16(pay,e.Redo==2?4:8), len=U16(pay,e.Redo==2?6:10), runs=U16(pay,14);
        if(runs<1||runs>16||32+runs*8>pay.Length||U16(pay,12)==0||U16(pay,16)!=0||off<32+runs*8||off%8!=0||len<64||len>v.RecordSize||off>pay.Length-len||Ascii(pay,off,4)!="FILE")return null;
        for(int i=0;i<runs;i++) if(U64(pay,32+i*8)>=v.Clusters)return null;
        // The copy is zero-padded to the full record size, since the logged image may be shorter.
        var rec=new byte[v.RecordSize]; Buffer.BlockCopy(pay,off,rec,0,len); int used=checked((int)U32(rec,24)), upd=U16(rec,4), count=U16(rec,6), firstOff=U16(rec,20);
        // Only base, unprotected records pass: allocated size equal to the record size, record
        // number 16 or more, no base reference, and one array entry per sector plus one (3 for a
        // 1024-byte record).
        if(used>len||used<firstOff+4||U32(rec,28)!=v.RecordSize||U32(rec,44)<16||U16(rec,16)==0||U16(rec,18)!=1||(U16(rec,22)&~1)!=0||BitConverter.ToUInt64(rec,32)!=0||firstOff<56||firstOff%8!=0||count!=v.RecordSize/512+1||upd<48||upd+count*2>Math.Min(firstOff,510))return null;
        // Exactly one unnamed type-128 attribute and at least one type-48 attribute are required,
        // and no type-32 attribute.
        var attrs=NtAttributes(rec); if(attrs.Any(a=>a.Type==32)||attrs.Count(a=>a.Type==128&&a.Name=="")!=1||!attrs.Any(a=>a.Type==48))return null; foreach(var a in attrs.Where(a=>a.Type==128&&a.Name==""))DecodeNtAttribute(v,a);
        // The sector tails are saved into the array and overwritten with the sequence value,
        // giving the record its protected form before FixedNtRecord processes it.
        for(int i=1;i<count;i++){ int end=i*512-2; rec[upd+i*2]=rec[end]; rec[upd+i*2+1]=rec[end+1]; rec[end]=rec[upd]; rec[end+1]=rec[upd+1];} FixedNtRecord(v,rec); return rec;
    }
    /// <summary>
    /// Follows FAT entries of Bits/8 bytes (32-bit entries masked to 28 bits), merging adjacent
    /// clusters into extents. Loops, out-of-table entries, early end markers or a missing end
    /// marker yield null. Example: 3000 bytes in 2048-byte clusters take two clusters, and the
    /// second entry must be an end marker.
    /// </summary>
    List<Extent> OldFatChain(Volume v,OldFatFile f,byte[] table){ var runs=new List<Extent>(); var seen=new HashSet<long>(); long c=f.Cluster,left=f.Length; while(left>0){ token.ThrowIfCancellationRequested(); if(!seen.Add(c))return null; long at=ClusterAt(v,c),take=Math.Min(left,v.Cluster); int off=checked((int)(c*(v.Bits/8))); if(off<0||off>table.Length-v.Bits/8)return null; long next=v.Bits==16?U16(table,off):U32(table,off)&0x0fffffff; if(runs.Count>0&&runs[runs.Count-1].Offset+runs[runs.Count-1].Length==at)runs[runs.Count-1].Length+=take; else runs.Add(new Extent{Offset=at,Length=take}); left-=take; if(left==0) return Eof(v,next)?runs:null; if(next<2 || Eof(v,next)) return null; c=next; } return null; }
    /// <summary>
    /// Files over 64 MiB fail. The shared byte budget is charged before the extension test, and
    /// only png, zip, docx, xlsx and pptx are checked. The extents are copied to a uniquely named
    /// partial file, 1 MiB at a time. A PNG must be detected at exactly the file length; other
    /// types need a structure result. The temporary file is always deleted.
    /// </summary>
    bool CheckedOldFat(OldFatFile file,List<Extent> runs){ if(runs==null||file.Length>64<<20||oldFatCheckedBytes>MaxProbeBytes-file.Length)return false; oldFatCheckedBytes+=file.Length; string ext=Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant(); if(!new[]{"png","zip","docx","xlsx","pptx"}.Contains(ext))return false; string part=Path.Combine(folder,".fat-check-"+Guid.NewGuid().ToString("N")+".partial"); try{using(var o=new FileStream(part,FileMode.CreateNew,FileAccess.Write)){ foreach(var e in runs){long done=0;while(done<e.Length){token.ThrowIfCancellationRequested();int take=(int)Math.Min(1<<20,e.Length-done);o.Write(reader.Read(e.Offset+done,take),0,take);done+=take;}}}if(ext=="png"){using(var scan=new RecoveryReader(RecoverySource.Image(part))){var m=new MetadataRecovery(scan,null,null,token,null);var hit=m.Png(0);return hit!=null&&hit.Length==file.Length;}} return InspectRecoveredStructure(part,ext,token)!=null;}catch(InvalidDataException){return false;}catch(NotSupportedException){return false;}finally{if(File.Exists(part))File.Delete(part);} }
}
}
