/*
 * Scans a whole disk image in 4 MiB windows for byte signatures and turns the hits into recovery
 * candidates. It collects MPEG transport packets, exFAT up-case table entries, deleted or live
 * exFAT file records, JPEG/PNG/ZIP content, AVI headers, indexes and chunks, and MP4 ftyp/moov
 * boxes into shared lists. After the scan it runs video recovery and then layout inference.
 * InferLayouts pairs orphan file records with content hits of equal extension and length to guess
 * an exFAT data start and cluster size, and UpcaseCorroborates can back a weaker guess with a
 * checksummed up-case table. The file also picks between primary and mirror FAT chains and undoes
 * NTFS update-sequence protection on FILE records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlleZa;

public sealed partial class MetadataRecovery
{
    /// <summary>
    /// Runs the signature scan first, then RecoverVideos, InferLayouts, saving of content hits and
    /// archive salvage, in that order, because each later step reads the lists the scan fills.
    /// </summary>
    void AdvancedScan(List<Volume> known)
    {
        log.WriteLine("Additional search: independently validated content, old exFAT layouts, AVI fragment lists and detached MP4 metadata. Results remain candidates until inspected.");
        var bad = 0;
        // Each window reads up to 2048 extra bytes so probes starting near the window's end can
        // see the following bytes, while p only walks the first len bytes, so no start position is
        // examined twice.
        for (long pos = 0; pos < reader.Length; pos += 4L * 1024 * 1024)
        {
            Measure("content-checks", "Checking contents and surviving records", pos, reader.Length);
            AdvancedProgress(50.0 + 30.0 * pos / reader.Length, "Checking file contents and surviving folder records");
            int len = (int)Math.Min(4L * 1024 * 1024, reader.Length - pos);
            var b = reader.Read(pos, (int)Math.Min(len + 2048L, reader.Length - pos));
            // The p + 12 bound keeps every fixed-offset probe below, up to the four ASCII bytes at
            // p + 8, inside the buffer.
            for (int p = 0; p < len && p + 12 <= b.Length; p++)
            {
                // Cancellation is polled once every 65536 positions to keep the inner loop cheap.
                if((p&0xffff)==0)token.ThrowIfCancellationRequested();
                long at = pos + p;
                // Malformed probes raise InvalidDataException or OverflowException, which are only
                // counted in bad so the scan continues; the IOException limit errors are not
                // caught and end the whole search.
                try {
                    // 0x47 is the MPEG transport sync byte; a match at p or four bytes later is
                    // handed to FindTransport.
                    if(b[p]==0x47||b[p+4]==0x47)FindTransport(b,p,at);
                    // exFAT directory entries are 32 bytes and 32-byte aligned; type 0x82 is the
                    // up-case table entry.
                    if((at&31)==0&&b[p]==0x82)ReadUpcaseEntry(b,p,at);
                    // 0x85 is an exFAT file entry and 0x05 the same entry with its in-use bit
                    // cleared; byte 1 is the secondary-entry count, accepted from 2 to 18.
                    if ((at & 31) == 0 && (b[p] == 0x05 || b[p] == 0x85) && b[p + 1] >= 2 && b[p + 1] <= 18)
                    {
                        var r = ReadOrphan(at);
                        if (r != null) { if (orphanRecords.Count >= 200000) throw new IOException("The old-folder search reached its 200,000 record limit."); orphanRecords.Add(r); }
                    }
                    // JPEG and PNG starts are only taken at 512-byte sector boundaries, while the
                    // ZIP, RIFF, idx1, ftyp and moov signatures match at any byte; the else-if
                    // chain records at most one of them per position.
                    if ((at & 511) == 0 && b[p] == 0xff && b[p + 1] == 0xd8 && b[p + 2] == 0xff) AddHit(Jpeg(at, MaxProbeBytes));
                    else if ((at & 511) == 0 && b[p] == 0x89 && b[p + 1] == 0x50 && b[p + 2] == 0x4e && b[p + 3] == 0x47) AddHit(Png(at));
                    else if (b[p] == 0x50 && b[p + 1] == 0x4b && b[p + 2] == 5 && b[p + 3] == 6) AddHit(ZipEnd(at));
                    else if (b[p] == 0x50 && b[p + 1] == 0x4b && b[p + 2] == 3 && b[p + 3] == 4) { if (zipLocalStarts.Count < 20000) zipLocalStarts.Add(at); }
                    else if (b[p] == 0x52 && b[p + 1] == 0x49 && b[p + 2] == 0x46 && b[p + 3] == 0x46 && Ascii(b, p + 8, 4) == "AVI ") { if (aviStarts.Count < 10000) aviStarts.Add(at); else throw new IOException("Too many AVI headers for the additional search."); }
                    else if (b[p] == 0x69 && b[p + 1] == 0x64 && b[p + 2] == 0x78 && b[p + 3] == 0x31) { if (aviIndexes.Count < 20000) aviIndexes.Add(at); else throw new IOException("Too many AVI indexes for the additional search."); }
                    else if (b[p + 4] == 0x66 && b[p + 5] == 0x74 && b[p + 6] == 0x79 && b[p + 7] == 0x70 && BE32(b, p) >= 16 && BE32(b, p) <= 4096) { if (movieStarts.Count < 10000) movieStarts.Add(at); else throw new IOException("Too many movie headers for the additional search."); }
                    else if (b[p + 4] == 0x6d && b[p + 5] == 0x6f && b[p + 6] == 0x6f && b[p + 7] == 0x76 && BE32(b, p) >= 16 && BE32(b, p) <= 16777216) { if (movieMetadata.Count < 20000) movieMetadata.Add(at); else throw new IOException("Too many movie metadata candidates for the additional search."); }
                    // Matches an AVI chunk id made of two ASCII digits followed by "db", "dc" or
                    // "wb".
                    if (b[p] >= 48 && b[p] <= 57 && b[p + 1] >= 48 && b[p + 1] <= 57 && ((b[p + 2] == 0x64 && (b[p + 3] == 0x62 || b[p + 3] == 0x63)) || (b[p + 2] == 0x77 && b[p + 3] == 0x62))) {
                        // The 32-bit little-endian chunk size follows the four-byte id.
                        var size = U32(b, p + 4);
                        // Sizes are capped at 32 MiB and must fit in the image after the 8-byte
                        // chunk header.
                        if (size > 0 && size <= 32u * 1048576 && size <= reader.Length - at - 8)
                        {
                            // The global counter grows for every accepted chunk, even when its key
                            // list is already full.
                            if (++indexedChunks > 500000) throw new IOException("The video search reached its 500,000 fragment-candidate limit.");
                            // Chunks are grouped under "id:size", for example "00dc:4096", so
                            // candidates with the same id and length share one list.
                            var key = Ascii(b, p, 4) + ":" + size; if (!aviChunks.TryGetValue(key, out var l)) aviChunks[key] = l = [];
                            // Only the first 65 positions per key are stored.
                            if (l.Count < 65) l.Add(at);
                        }
                    }
                } catch (InvalidDataException) { bad++; }
                catch (OverflowException) { bad++; }
            }
        }
        // Video indexes and fragments are resolved only after the whole image has been scanned.
        AdvancedProgress(81, "Checking video indexes and matching fragments");
        RecoverVideos();
        AdvancedProgress(90, "Rebuilding old SD card layouts");
        // Layout inference needs the complete orphanRecords and contentHits lists gathered above.
        InferLayouts(known);
        AdvancedProgress(96, "Adding files with checked contents");
        // Hits go in offset order with the longest first at each offset; any hit whose
        // "offset:length" key is already in savedContiguous is skipped.
        foreach (var h in contentHits.OrderBy(static h => h.At).ThenByDescending(static h => h.Length))
        {
            token.ThrowIfCancellationRequested();
            if (savedContiguous.Contains(h.At + ":" + h.Length)) continue;
            // The name carries the hexadecimal offset, so a JPEG hit at byte 1048576 becomes
            // "Found-100000.jpg".
            Save("Found-" + h.At.ToString("X") + "." + h.Extension, "Contents at byte " + h.At + " / original folder unknown", h.Check + " · check contents", h.Length, [new() { Offset = h.At, Length = h.Length }], null, "content:" + h.At + ":" + h.Length, null, null, h.Method ?? "Checked contents", 0);
        }
        log.WriteLine($"Additional search finished: {orphanRecords.Count} checksummed folder records, {contentHits.Count} content candidates; {bad} malformed probes skipped.");
        // Reports when either the work-byte or the attempt counter of the transport probe reached
        // its cap.
        if(transportWork>=1073741824||transportAttempts>=10000)log.WriteLine("Transport scan reached its bounded-work limit; later transport candidates were not examined.");
        AdvancedProgress(99, "Salvaging archive and document entries");
        RecoverLocalArchives();
        AdvancedProgress(100,"Additional recovery checks finished");
    }

    /// <summary>
    /// For each contiguous file record and each content hit of the same extension and length, tries
    /// every power-of-two cluster size from 512 bytes to 32 MiB and derives where the data region
    /// would have to start. Guesses are grouped by "data:cluster", filtered by witness count, then
    /// used to expand folder clusters and save the files they hold.
    /// </summary>
    void InferLayouts(List<Volume> known)
    {
        // orphanIndex must be built here because UpcaseCorroborates, called from the filter below,
        // looks records up in it.
        orphanIndex = orphanRecords.ToDictionary(static o => o.At);
        var hitsByTypeAndLength = contentHits.GroupBy(h => h.Extension + ":" + h.Length).ToDictionary(static g => g.Key, static g => g.ToList());
        var groups = new Dictionary<string, LayoutGuess>();
        foreach (var r in orphanRecords)
        {
            token.ThrowIfCancellationRequested();
            if (r.Directory || !r.Contiguous) continue;
            string ext = NormalExtension(r.Name);
            // A length/type pair with more than 64 hits is too ambiguous to locate a layout and is
            // skipped.
            if (!hitsByTypeAndLength.TryGetValue(ext + ":" + r.Length, out var hits) || hits.Count > 64) continue;
            foreach (var h in hits)
                for (var cluster = 512; cluster <= 32 * 1048576; cluster *= 2)
                {
                    // Cluster numbers start at 2, so for record cluster 10, a hit at byte 1048576
                    // and 4096-byte clusters the data region starts at 1048576 - 8 × 4096 =
                    // 1015808.
                    long data = h.At - (r.Cluster - 2) * cluster;
                    // The start must be non-negative, sector aligned, not after the record itself
                    // and outside every known volume.
                    if (data < 0 || (data & 511) != 0 || r.At < data || (h.At - data) % cluster != 0 || known.Any(v => data >= v.Offset && data < v.Offset + v.Length)) continue;
                    var key = data + ":" + cluster;
                    if (!groups.TryGetValue(key, out var g))
                    {
                        if (groups.Count >= 200000) throw new IOException("The old-layout search reached its candidate limit; no further layouts were assumed.");
                        groups[key] = g = new LayoutGuess { Data = data, Cluster = cluster };
                    }
                    // Witnesses is keyed by record cluster, so two records naming the same cluster
                    // count as one witness.
                    g.Witnesses[r.Cluster] = h.At; g.Records.Add(r.At); g.Sizes.Add(r.Length); g.Types.Add(ext);
                }
            }
        // A guess needs three witness clusters at three distinct hit offsets plus type or size
        // variety, or two of each when an up-case table also corroborates it; the strongest
        // guesses come first.
        var layouts = groups.Values.Where(g => (g.Witnesses.Count >= 3 && g.Witnesses.Values.Distinct().Count() >= 3 && (g.Types.Count >= 2 || g.Sizes.Count >= 3)) || (g.Witnesses.Count >= 2 && g.Witnesses.Values.Distinct().Count() >= 2 && (g.Types.Count >= 2 || g.Sizes.Count >= 2) && UpcaseCorroborates(g))).OrderByDescending(static g => g.Witnesses.Count).ToList();
        if (layouts.Count > 4096) throw new IOException("Too many competing old layouts; reconstruction stopped rather than guessing.");
        // Keys of checked content hits, "offset:length:extension", used to gate preferred types
        // below.
        var verified = new HashSet<string>(contentHits.Select(h => h.At + ":" + h.Length + ":" + h.Extension));
        // Files of these types are saved only when a checked content hit matches their exact
        // offset, length and extension.
        var prefer = new[] { "jpg", "png", "zip", "docx", "docm", "xlsx", "xlsm", "pptx", "pptm", "mp4", "mov", "avi", "heic" };
        var claimed = new HashSet<long>();
        int used = 0;
        foreach (var guess in layouts)
        {
            token.ThrowIfCancellationRequested();
            // A guess sharing any record with an already accepted layout is dropped.
            if (guess.Records.Any(claimed.Contains)) continue;
            // Any other accepted layout that explains one of the same record clusters makes this
            // one ambiguous, even if that other layout is itself skipped later.
            if (layouts.Any(o => !ReferenceEquals(o, guess) && o.Witnesses.Keys.Any(guess.Witnesses.ContainsKey))) { log.WriteLine("Ambiguous old exFAT layout was skipped at data byte " + guess.Data); continue; }
            if (++used > 8) { log.WriteLine("Old-layout limit reached (8); remaining layouts skipped."); break; }
            // Folder clusters are zero-based indexes from the data start, matching r.Cluster - 2
            // below.
            var folders = new HashSet<long>(guess.Records.Select(at => (at - guess.Data) / guess.Cluster));
            // Expands to a fixed point: directory records lying inside known folder clusters add
            // the clusters of their own contents, for at most 128 passes and 65536 clusters.
            for (int pass = 0; pass < 128; pass++)
            {
                bool changed = false;
                foreach (var r in orphanRecords)
                {
                    token.ThrowIfCancellationRequested();
                    // Only contiguous directories up to 256 MiB whose length is a whole number of
                    // clusters are followed.
                    if (!r.Directory || !r.Contiguous || r.At < guess.Data || !folders.Contains((r.At - guess.Data) / guess.Cluster) || r.Length > 268435456 || r.Length % guess.Cluster != 0) continue;
                    // With a verified up-case table, a record whose stored name hash disagrees is
                    // not trusted.
                    if (guess.UpcaseMap is not null && UpcaseNameHash(r.Name, guess.UpcaseMap) != r.NameHash) continue;
                    long start = guess.Data + (r.Cluster - 2) * guess.Cluster;
                    if (start < 0 || start > reader.Length - r.Length) continue;
                    for (long i = 0; i < r.Length / guess.Cluster && folders.Count < 65536; i++) if (folders.Add(r.Cluster - 2 + i)) changed = true;
                }
                if (!changed) break;
            }
            int before = result.Files;
            foreach (var r in orphanRecords)
            {
                token.ThrowIfCancellationRequested();
                // A fragmented file is still accepted when it fits in one cluster, since it then
                // has no chain to follow.
                if (r.Directory || r.At < guess.Data || !folders.Contains((r.At - guess.Data) / guess.Cluster) || (!r.Contiguous && r.Length > guess.Cluster)) continue;
                if (guess.UpcaseMap is not null && UpcaseNameHash(r.Name, guess.UpcaseMap) != r.NameHash) continue;
                // The file must lie wholly inside the image and not have been saved already at
                // this offset and length.
                long offset = guess.Data + (r.Cluster - 2) * guess.Cluster; if (offset < guess.Data || offset > reader.Length - r.Length || savedContiguous.Contains(offset + ":" + r.Length)) continue;
                string ext = NormalExtension(r.Name);
                if (prefer.Contains(ext) && !verified.Contains(offset + ":" + r.Length + ":" + ext)) continue;
                Save(r.Name, "Old exFAT layout / " + r.Name + " (folder unknown)", "Inferred layout from " + guess.Witnesses.Count + " matching files" + (guess.UpcaseMap is null ? "" : " + verified exFAT table") + " · check contents",
                    r.Length, [new() { Offset = offset, Length = r.Length }], null, "inferred:" + offset + ":" + r.Length + ":" + r.Name, null, null, "Rebuilt layout", 0);
            }
            // Records used here are claimed so no later guess can reuse them.
            claimed.UnionWith(guess.Records);
            log.WriteLine("Inferred exFAT data byte " + guess.Data + ", cluster bytes " + guess.Cluster + ", distinct matching files " + guess.Witnesses.Count + (guess.UpcaseMap is null ? "" : ", verified up-case table at byte " + guess.UpcaseAt) + ", new copies " + (result.Files - before) + ". No source structures changed.");
        }
    }

    /// <summary>
    /// Accepts an exFAT up-case entry only when reserved bytes 1–3 and 8–19 are zero; the checksum
    /// is at 4, the first cluster at 20 and the data length at 24. Lengths must be even, from 60 to
    /// 131072 bytes, the latter being a full 65536-character table.
    /// </summary>
    void ReadUpcaseEntry(byte[] b, int p, long at)
    {
        if (p > b.Length - 32 || b[p] != 0x82 || b.Skip(p + 1).Take(3).Any(x => x != 0) || b.Skip(p + 8).Take(12).Any(x => x != 0)) return;
        long cluster = U32(b, p + 20), length = U64(b, p + 24);
        if (cluster < 2 || cluster > 0xFFFFFFF6 || length < 60 || length > 131072 || (length & 1) != 0) return;
        if (upcaseEntries.Count >= 1024) throw new IOException("Too many exFAT table entries; additional reconstruction stopped.");
        upcaseEntries.Add(new() { At = at, Cluster = cluster, Length = length, Checksum = U32(b, p + 4) });
    }
    /// <summary>
    /// Computes the exFAT name hash: each character is up-cased through the map, then its low and
    /// high bytes are added to a 16-bit value rotated right by one bit.
    /// </summary>
    static ushort UpcaseNameHash(string name, ushort[] map)
    {
        ushort h = 0;
        foreach (char ch in name)
        {
            var up = map[ch]; int[] v = [up & 0xff, up >> 8];
            foreach (var x in v) h = (ushort)((h >> 1) + ((h & 1) << 15) + x);
        }
        return h;
    }
    /// <summary>
    /// Reads and expands a candidate up-case table, caching the outcome by
    /// "offset:length:checksum"; null is cached before reading so failed attempts are never
    /// repeated. New attempts are capped at 4096 and accepted maps at 64.
    /// </summary>
    ushort[]? ReadUpcaseMap(long at, UpcaseEntry entry)
    {
        if (at < 0 || at > reader.Length - entry.Length) return null;
        var key = at + ":" + entry.Length + ":" + entry.Checksum;
        if (upcaseCache.TryGetValue(key, out var cached)) return cached;
        if (++upcaseProbes > 4096 || upcaseMaps >= 64) return null;
        upcaseCache[key] = null;
        var data = reader.Read(at, (int)entry.Length);
        // The exFAT table checksum rotates a 32-bit sum right by one bit before adding each byte.
        uint sum = 0; foreach (byte x in data) sum = (sum >> 1) + ((sum & 1) << 31) + x;
        if (sum != entry.Checksum) return null;
        var map = new ushort[65536];
        int n = 0;
        for (int i = 0; i < data.Length; i += 2)
        {
            if((i&4095)==0)token.ThrowIfCancellationRequested();
            if (n >= map.Length) return null;
            int v = U16(data, i);
            // 0xFFFF followed by a count marks a run of identity mappings, so 0xFFFF 0x0010 at n =
            // 0x80 maps 0x80–0x8F to themselves; at n = 0xFFFF the value is an ordinary mapping
            // instead.
            if (v == 0xffff && n != 0xffff)
            {
                if (i + 4 > data.Length) return null;
                int count = U16(data, i + 2); i += 2;
                if (count == 0 || count > map.Length - n) return null;
                for (int end = n + count; n < end; n++) map[n] = (ushort)n;
            }
            else map[n++] = (ushort)v;
        }
        // The expanded table must cover exactly 65536 characters, and its first 128 must be plain
        // ASCII up-casing.
        if (n != 65536) return null;
        for (int i = 0; i < 128; i++) if (map[i] != (i >= 'a' && i <= 'z' ? i - 32 : i)) return null;
        upcaseCache[key] = map; upcaseMaps++; return map;
    }
    /// <summary>
    /// Tests each up-case entry as this guess's root directory. The table must pass its checksum,
    /// be the only up-case entry in its cluster, hash every witness name correctly, have all
    /// witnesses inside the directory tree grown from that cluster and overlap no witness data or
    /// directory cluster. On success the map and its location are stored on the guess.
    /// </summary>
    bool UpcaseCorroborates(LayoutGuess guess)
    {
        if (upcaseEntries.Count == 0) return false;
        var nameMatches = guess.Records.Select(at => orphanIndex[at]).ToList();
        foreach (var entry in upcaseEntries)
        {
            token.ThrowIfCancellationRequested();
            if (entry.At < guess.Data) continue;
            // checked makes an impossible cluster product throw OverflowException instead of
            // wrapping to a plausible offset.
            long tableAt = checked(guess.Data + (entry.Cluster - 2) * guess.Cluster);
            var map = ReadUpcaseMap(tableAt, entry);
            if (map is null) continue;
            long root = (entry.At - guess.Data) / guess.Cluster;
            if (upcaseEntries.Count(e => e.At >= guess.Data && (e.At - guess.Data) / guess.Cluster == root) != 1) continue;
            if (nameMatches.Any(r => UpcaseNameHash(r.Name, map) != r.NameHash)) continue;
            var directories = new HashSet<long> { root };
            for (int pass = 0; pass < 128; pass++)
            {
                bool changed = false;
                foreach (var r in orphanRecords)
                {
                    token.ThrowIfCancellationRequested();
                    if (!r.Directory || (!r.Contiguous && r.Length > guess.Cluster) || r.At < guess.Data || !directories.Contains((r.At - guess.Data) / guess.Cluster) || r.Length % guess.Cluster != 0 || r.Length > 268435456 || UpcaseNameHash(r.Name, map) != r.NameHash) continue;
                    long start = checked(guess.Data + (r.Cluster - 2) * guess.Cluster); if (start > reader.Length - r.Length) continue;
                    for (long i = 0; i < r.Length / guess.Cluster && directories.Count < 65536; i++) if (directories.Add(r.Cluster - 2 + i)) changed = true;
                }
                if (!changed) break;
            }
            bool fileParentsVerified = nameMatches.All(r => directories.Contains((r.At - guess.Data) / guess.Cluster));
            // Two byte ranges are disjoint when one ends at or before the other begins.
            bool disjoint = nameMatches.All(r => { long a = guess.Witnesses[r.Cluster]; return a >= tableAt + entry.Length || tableAt >= a + r.Length; })
                && directories.All(c => { long d = guess.Data + c * guess.Cluster; return d >= tableAt + entry.Length || tableAt >= d + guess.Cluster; });
            if (fileParentsVerified && disjoint) { guess.UpcaseMap = map; guess.UpcaseAt = tableAt; return true; }
        }
        return false;
    }
    // FAT must be the chain used by current directory/data size. The backup copy is only a fallback,
    // and disagreeing copies are excluded.
    List<Extent>? FatFileChain(Volume v, long cluster, long length, out bool backup)
    {
        backup = false;
        // Without a mirror FAT, or for a file within one cluster, the single-copy Chain is used.
        if (v.MirrorFat == 0 || length <= v.Cluster) return Chain(v, cluster, length, false);
        List<Extent>? a = null, b = null;
        try { a = ChainAt(v, cluster, length, false, v.Fat, true); }
        catch (InvalidDataException) { }
        try { b = ChainAt(v, cluster, length, false, v.MirrorFat, true); }
        catch (InvalidDataException) { }
        if (a is not null && b is not null && !SameRuns(a, b)) { log.WriteLine("Conflicting FAT copies for cluster " + cluster + "; skipped."); return null; }
        // backup is true only when the primary copy failed and the mirror succeeded.
        backup = a is null && b is not null; return a ?? b;
    }
    /// <summary>
    /// Runs are compared pairwise in order, so the same extents in a different order count as
    /// different.
    /// </summary>
    static bool SameRuns(List<Extent> a, List<Extent> b) => a.Count == b.Count && a.Zip(b, static (x, y) => x.Offset == y.Offset && x.Length == y.Length && x.Zero == y.Zero).All(static x => x);

    // NTFS stores the first two bytes of every 512-byte sector in an update sequence. Repair only a
    // fully self-consistent FILE record and return the repaired copy.
    byte[] FixedNtRecord(Volume v, byte[] raw)
    {
        // The fix-up is applied to a clone, leaving the caller's buffer untouched.
        var r = (byte[])raw.Clone();
        if (r.Length != v.RecordSize || Ascii(r, 0, 4) != "FILE") throw new InvalidDataException();
        // FILE header fields: update-sequence offset at 4, its count at 6, flags at 22, first
        // attribute offset at 20, used size at 24 and allocated size at 28.
        int off = U16(r, 4), count = U16(r, 6), attrOff = U16(r, 20), used = checked((int)U32(r, 24));
        // The count is one sequence number plus one saved word per 512-byte sector, so a 1024-byte
        // record needs 3.
        if (count != r.Length / 512 + 1 || off < 42 || off + count * 2 > 510 || off + count * 2 > attrOff || attrOff < 48 || attrOff % 8 != 0 || used < attrOff + 4 || used > r.Length || U32(r, 28) != r.Length || (U16(r, 22) & ~3) != 0) throw new InvalidDataException();
        for (int i = 1; i < count; i++)
        {
            // The last two bytes of sector i sit at i × 512 - 2.
            int end = i * 512 - 2;
            // Each sector tail must still hold the sequence number, otherwise the record was torn
            // and is rejected.
            if (U16(r, end) != U16(r, off)) throw new InvalidDataException();
            r[end] = r[off + i * 2]; r[end + 1] = r[off + i * 2 + 1];
        }
        return r;
    }
}
