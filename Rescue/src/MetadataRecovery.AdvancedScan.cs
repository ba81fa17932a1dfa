/*
 * Runs a second, signature-driven pass over the whole source image in 4 MiB windows. Each byte
 * position is offered to a set of probes, and the probes fill shared collections: content hits,
 * directory records, up-case table entries, and zip, AVI and movie offsets. Once the pass ends,
 * these collections are consumed in a fixed order by video recovery, layout inference, saving of
 * checked content and archive salvage. InferLayouts finds the data start and cluster size that
 * make surviving file records line up with carved content, and may confirm a layout with an
 * up-case table decoded by ReadUpcaseMap and matched through UpcaseNameHash. FatFileChain compares
 * the primary and mirror FAT chains for one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AlleZa
{
    public sealed partial class MetadataRecovery
    {
        void AdvancedScan(List<Volume> known)
        {
            log.WriteLine("Additional search: independently validated content, old exFAT layouts, AVI fragment lists and detached MP4 metadata. Results remain candidates until inspected.");
            int errors = 0;
            // Each window reads up to 2048 bytes past its end so probes near the boundary can see
            // following bytes, but positions in that overlap are only probed by the next window.
            // For a 10 MiB source, windows start at 0, 4 and 8 MiB, and the last one reads 2 MiB.
            const int window = 4 * 1024 * 1024;
            for (long offset = 0; offset < reader.Length; offset += window)
            {
                Measure("content-checks", "Checking contents and surviving records", offset, reader.Length);
                AdvancedProgress(50.0 + 30.0 * offset / reader.Length, "Checking file contents and surviving folder records");
                int count = (int)Math.Min(window, reader.Length - offset);
                byte[] block = reader.Read(offset, (int)Math.Min(count + 2048L, reader.Length - offset));
                // The i + 12 bound keeps every fixed-offset probe below, up to byte i + 11, inside
                // the block. As a result, the last 11 bytes of the image are never probe starts.
                for (int i = 0; i < count && i + 12 <= block.Length; i++)
                {
                    // Polls cancellation once every 65,536 positions rather than at every byte.
                    if ((i & 0xffff) == 0) token.ThrowIfCancellationRequested();
                    long pos = offset + i;
                    try
                    {
                        // FindTransport is tried when either byte i or byte i + 4 matches, and its
                        // own checks decide what counts.
                        if (block[i] == 0x47 || block[i + 4] == 0x47)
                            FindTransport(block, i, pos);
                        // Only positions on 32-byte boundaries of the image are treated as
                        // possible directory-style entries; ReadUpcaseEntry re-checks the whole
                        // 32-byte entry.
                        if ((pos & 31) == 0 && block[i] == 130)
                            ReadUpcaseEntry(block, i, pos);
                        if ((pos & 31) == 0 && (block[i] == 0x05 || block[i] == 0x85) && block[i + 1] >= 2 && block[i + 1] <= 18)
                        {
                            OrphanRecord orphan = ReadOrphan(pos);
                            if (orphan != null)
                            {
                                // This IOException is not caught by the per-position handlers
                                // below, so reaching the limit ends the whole additional search.
                                if (orphanRecords.Count >= 200000) throw new IOException("The old-folder search reached its 200,000 record limit.");
                                orphanRecords.Add(orphan);
                            }
                        }
                        // JPEG and PNG are probed only at 512-byte-aligned offsets, while the
                        // later signatures match at any byte. Because this is an else-if chain, at
                        // most one of these branches fires per position.
                        if ((pos & 511) == 0 && block[i] == 0xff && block[i + 1] == 0xd8 && block[i + 2] == 0xff)
                            AddHit(Jpeg(pos, MaxProbeBytes));
                        else if ((pos & 511) == 0 && block[i] == 0x89 && block[i + 1] == 'P' && block[i + 2] == 'N' && block[i + 3] == 'G')
                            AddHit(Png(pos));
                        else if (block[i] == 'P' && block[i + 1] == 'K' && block[i + 2] == 5 && block[i + 3] == 6)
                            AddHit(ZipEnd(pos));
                        else if (block[i] == 'P' && block[i + 1] == 'K' && block[i + 2] == 3 && block[i + 3] == 4)
                        {
                            // Zip local-header offsets stop being collected silently at 20,000,
                            // whereas the AVI and movie lists below throw when full.
                            if (zipLocalStarts.Count < 20000) zipLocalStarts.Add(pos);
                        }
                        else if (block[i] == 'R' && block[i + 1] == 'I' && block[i + 2] == 'F' && block[i + 3] == 'F' && Ascii(block, i + 8, 4) == "AVI ")
                        {
                            if (aviStarts.Count < 10000) aviStarts.Add(pos); else throw new IOException("Too many AVI headers for the additional search.");
                        }
                        else if (block[i] == 'i' && block[i + 1] == 'd' && block[i + 2] == 'x' && block[i + 3] == 49)
                        {
                            if (aviIndexes.Count < 20000) aviIndexes.Add(pos); else throw new IOException("Too many AVI indexes for the additional search.");
                        }
                        else if (block[i + 4] == 'f' && block[i + 5] == 't' && block[i + 6] == 'y' && block[i + 7] == 'p' && BE32(block, i) >= 16 && BE32(block, i) <= 4096)
                        {
                            if (movieStarts.Count < 10000) movieStarts.Add(pos); else throw new IOException("Too many movie headers for the additional search.");
                        }
                        else if (block[i + 4] == 'm' && block[i + 5] == 'o' && block[i + 6] == 'o' && block[i + 7] == 'v' && BE32(block, i) >= 16 && BE32(block, i) <= 16777216)
                        {
                            if (movieMetadata.Count < 20000) movieMetadata.Add(pos); else throw new IOException("Too many movie metadata candidates for the additional search.");
                        }
                        // This check is outside the else-if chain, so it runs at every position.
                        // It matches two ASCII digits followed by "db", "dc" or "wb".
                        if (block[i] >= '0' && block[i] <= '9' && block[i + 1] >= '0' && block[i + 1] <= '9' &&
                            ((block[i + 2] == 'd' && (block[i + 3] == 'b' || block[i + 3] == 'c')) || (block[i + 2] == 'w' && block[i + 3] == 'b')))
                        {
                            uint chunkSize = U32(block, i + 4);
                            // The declared chunk must be non-empty, at most 32 MiB, and fit
                            // between the 8-byte header and the end of the image.
                            if (chunkSize > 0 && chunkSize <= 32 * 1024 * 1024 && chunkSize <= reader.Length - pos - 8)
                            {
                                if (++indexedChunks > 500000) throw new IOException("The video search reached its 500,000 fragment-candidate limit.");
                                // Groups chunk positions by tag and size, so a key such as
                                // "01dc:4096" collects equal-sized chunks of one stream. Each key
                                // keeps at most 65 positions, although every accepted chunk still
                                // counts toward the 500,000 limit.
                                string stream = Ascii(block, i, 4) + ":" + chunkSize;
                                List<long> positions;
                                if (!aviChunks.TryGetValue(stream, out positions)) aviChunks[stream] = positions = new List<long>();
                                if (positions.Count < 65) positions.Add(pos);
                            }
                        }
                    }
                    catch (InvalidDataException) { errors++; }
                    catch (OverflowException) { errors++; }
                }
            }
            // The order matters because each step relies on collections that are complete only
            // after the byte pass. InferLayouts needs the orphan records, up-case entries and
            // content hits, and runs before the content hits are saved.
            AdvancedProgress(81.0, "Checking video indexes and matching fragments");
            RecoverVideos();
            AdvancedProgress(90.0, "Rebuilding old SD card layouts");
            InferLayouts(known);
            AdvancedProgress(96.0, "Adding files with checked contents");
            // Hits are saved in offset order, with longer hits first at the same offset. Any hit
            // whose offset and length are already in savedContiguous is skipped.
            foreach (ContentHit hit in contentHits.OrderBy(h => h.At).ThenByDescending(h => h.Length))
            {
                token.ThrowIfCancellationRequested();
                if (savedContiguous.Contains(hit.At + ":" + hit.Length)) continue;
                // The name uses the hex offset, so a jpg hit at byte 1,048,576 becomes
                // "Found-100000.jpg".
                Save("Found-" + hit.At.ToString("X") + "." + hit.Extension, "Contents at byte " + hit.At + " / original folder unknown",
                    hit.Check + " · check contents", hit.Length, new List<Extent> { new Extent { Offset = hit.At, Length = hit.Length } },
                    null, "content:" + hit.At + ":" + hit.Length, null, null, hit.Method ?? "Checked contents", 0);
            }
            log.WriteLine("Additional search finished: " + orphanRecords.Count + " checksummed folder records, " + contentHits.Count + " content candidates; " + errors + " malformed probes skipped.");
            // Reports that the transport counters reached 1 GiB of work or 10,000 attempts.
            if (transportWork >= 1024L * 1024 * 1024 || transportAttempts >= 10000)
                log.WriteLine("Transport scan reached its bounded-work limit; later transport candidates were not examined.");
            AdvancedProgress(99.0, "Salvaging archive and document entries");
            RecoverLocalArchives();
            AdvancedProgress(100, "Additional recovery checks finished");
        }

        /// <summary>
        /// Each contiguous file record is paired with content hits of the same extension and
        /// length. For every power-of-two cluster size from 512 bytes to 32 MiB, the method solves
        /// hit.At = data + (Cluster − 2) × cluster for the data start. Pairings that agree on the
        /// same data start and cluster size accumulate as witnesses.
        /// </summary>
        void InferLayouts(List<Volume> known)
        {
            orphanIndex = orphanRecords.ToDictionary(r => r.At);
            Dictionary<string, List<ContentHit>> byTypeAndSize = contentHits.GroupBy(h => h.Extension + ":" + h.Length).ToDictionary(g => g.Key, g => g.ToList());
            Dictionary<string, LayoutGuess> guesses = new Dictionary<string, LayoutGuess>();
            foreach (OrphanRecord r in orphanRecords)
            {
                token.ThrowIfCancellationRequested();
                if (r.Directory || !r.Contiguous) continue;
                string ext = NormalExtension(r.Name);
                List<ContentHit> candidates;
                // Skips a record when more than 64 hits share its type and size, since such
                // pairings would be too ambiguous to count as witnesses.
                if (!byTypeAndSize.TryGetValue(ext + ":" + r.Length, out candidates) || candidates.Count > 64) continue;
                foreach (ContentHit hit in candidates)
                    for (int cluster = 512; cluster <= 32 * 1024 * 1024; cluster <<= 1)
                    {
                        // Worked example: a hit at 10,485,760 with record cluster 12 and a cluster
                        // size of 32,768 gives data = 10,485,760 − 10 × 32,768 = 10,158,080, which
                        // is 512-aligned.
                        long data = hit.At - (r.Cluster - 2L) * cluster;
                        // Rejects starts that are negative or unaligned, starts that lie after the
                        // record itself, and spans from the data start to the hit end that overlap
                        // any already-known volume.
                        if (data < 0 || (data & 511) != 0 || r.At < data || (hit.At - data) % cluster != 0 || known.Any(v => v.Start < hit.At + hit.Length && v.Start + v.Length > data)) continue;
                        string key = data + ":" + cluster;
                        LayoutGuess guess;
                        if (!guesses.TryGetValue(key, out guess))
                        {
                            if (guesses.Count >= 200000) throw new IOException("The old-layout search reached its candidate limit; no further layouts were assumed.");
                            guesses[key] = guess = new LayoutGuess { Data = data, Cluster = cluster };
                        }
                        // Witnesses is keyed by the record's first cluster, so several records
                        // pointing at the same cluster count once.
                        guess.Witnesses[r.Cluster] = hit.At;
                        guess.Records.Add(r.At);
                        guess.Sizes.Add(r.Length);
                        guess.Types.Add(ext);
                    }
            }
            // A layout is strong with three witnesses at three distinct hit offsets plus varied
            // types or sizes. Otherwise it needs two witnesses and an up-case table check. Because
            // of the ||, UpcaseCorroborates runs only when the first test fails, and on success it
            // stores the map on the guess.
            List<LayoutGuess> strong = guesses.Values.Where(g => (g.Witnesses.Count >= 3 && g.Witnesses.Values.Distinct().Count() >= 3 && (g.Types.Count >= 2 || g.Sizes.Count >= 3)) ||
                (g.Witnesses.Count >= 2 && g.Witnesses.Values.Distinct().Count() >= 2 && (g.Types.Count >= 2 || g.Sizes.Count >= 2) && UpcaseCorroborates(g))).OrderByDescending(g => g.Witnesses.Count).ToList();
            if (strong.Count > 4096) throw new IOException("Too many competing old layouts; reconstruction stopped rather than guessing.");
            HashSet<string> carvedSignatures = new HashSet<string>(contentHits.Select(h => h.At + ":" + h.Length + ":" + h.Extension));
            HashSet<long> claimed = new HashSet<long>();
            int inferred = 0;
            foreach (LayoutGuess guess in strong)
            {
                token.ThrowIfCancellationRequested();
                // Layouts are tried in order of most witnesses, so a layout sharing any record
                // with an already accepted one is dropped.
                if (guess.Records.Any(claimed.Contains)) continue;
                if (strong.Any(other => other != guess && other.Data == guess.Data && Math.Abs(other.Cluster - guess.Cluster) <= guess.Cluster / 8)) { log.WriteLine("Ambiguous old exFAT layout was skipped at data byte " + guess.Data); continue; }
                // The counter increases only for layouts that pass the checks above, so at most
                // eight are rebuilt.
                if (++inferred > 8) { log.WriteLine("Old-layout limit reached (8); remaining layouts skipped."); break; }
                // Directory clusters are kept as zero-based indexes from the data start, meaning
                // cluster number − 2. This set is seeded with the clusters that hold the witness
                // records.
                HashSet<long> directories = new HashSet<long>(guess.Records.Select(r => (r - guess.Data) / guess.Cluster));
                for (int pass = 0; pass < 128; pass++)
                {
                    bool extended = false;
                    foreach (OrphanRecord d in orphanRecords)
                    {
                        token.ThrowIfCancellationRequested();
                        // A subdirectory is followed only if its record lies in a known directory
                        // cluster, is contiguous, is a whole number of clusters long and is at
                        // most 256 MiB.
                        if (!d.Directory || !d.Contiguous || d.At < guess.Data || !directories.Contains((d.At - guess.Data) / guess.Cluster) || d.Length % guess.Cluster != 0 || d.Length > 256 * 1024 * 1024) continue;
                        if (guess.UpcaseMap != null && UpcaseNameHash(d.Name, guess.UpcaseMap) != d.NameHash) continue;
                        long childData = guess.Data + (d.Cluster - 2L) * guess.Cluster;
                        if (childData < 0 || childData > reader.Length - d.Length) continue;
                        // A directory record with Cluster 40 and a length of three clusters adds
                        // indexes 38, 39 and 40. The set stops growing at 65,536 clusters.
                        for (long extra = 0; extra < d.Length / guess.Cluster && directories.Count < 65536; extra++)
                            if (directories.Add(d.Cluster - 2 + extra)) extended = true;
                    }
                    if (!extended) break;
                }
                // Records result.Files before saving so the log can report how many copies this
                // layout added.
                int before = result.Files;
                foreach (OrphanRecord o in orphanRecords)
                {
                    token.ThrowIfCancellationRequested();
                    if (o.Directory || o.At < guess.Data || !directories.Contains((o.At - guess.Data) / guess.Cluster)) continue;
                    // A fragmented record is kept only if it fits in one cluster, where its start
                    // alone locates all of its data.
                    if (!o.Contiguous && o.Length > guess.Cluster) continue;
                    if (guess.UpcaseMap != null && UpcaseNameHash(o.Name, guess.UpcaseMap) != o.NameHash) continue;
                    long at = guess.Data + (o.Cluster - 2L) * guess.Cluster;
                    if (at < guess.Data || at > reader.Length - o.Length || savedContiguous.Contains(at + ":" + o.Length)) continue;
                    string extension = NormalExtension(o.Name);
                    // For these types, a copy is saved only if carving already validated content
                    // at exactly this offset, length and extension. Other extensions rely on the
                    // layout alone.
                    if (new[] { "jpg", "png", "zip", "docx", "docm", "xlsx", "xlsm", "pptx", "pptm", "mp4", "mov", "avi", "heic" }.Contains(extension) && !carvedSignatures.Contains(at + ":" + o.Length + ":" + extension)) continue;
                    Save(o.Name, "Old exFAT layout / " + o.Name + " (folder unknown)", "Inferred layout from " + guess.Witnesses.Count + " matching files" + (guess.UpcaseMap == null ? "" : " + verified exFAT table") + " · check contents", o.Length,
                        new List<Extent> { new Extent { Offset = at, Length = o.Length } }, null, "inferred:" + at + ":" + o.Length + ":" + o.Name, null, null, "Rebuilt layout", 0);
                }
                claimed.UnionWith(guess.Records);
                log.WriteLine("Inferred exFAT data byte " + guess.Data + ", cluster bytes " + guess.Cluster + ", distinct matching files " + guess.Witnesses.Count + (guess.UpcaseMap == null ? "" : ", verified up-case table at byte " + guess.UpcaseAt) + ", new copies " + (result.Files - before) + ". No source structures changed.");
            }
        }

        /// <summary>
        /// Accepts a 32-byte entry only if it fits in the block, the two checked byte ranges are
        /// zero, the start cluster is in range and the length is even and between 60 and 131,072
        /// bytes. The checksum at offset 4 is kept for ReadUpcaseMap.
        /// </summary>
        void ReadUpcaseEntry(byte[] b, int p, long at)
        {
            if (p > b.Length - 32 || b[p] != 130 || b.Skip(p + 1).Take(3).Any(x => x != 0) || b.Skip(p + 8).Take(12).Any(x => x != 0)) return;
            long cluster = U32(b, p + 20), length = U64(b, p + 24);
            if (cluster < 2 || cluster > 0xFFFFFFF6 || length < 60 || length > 131072 || (length & 1) != 0) return;
            if (upcaseEntries.Count >= 1024) throw new IOException("Too many exFAT table entries; additional reconstruction stopped.");
            upcaseEntries.Add(new UpcaseEntry { At = at, Cluster = cluster, Length = length, Checksum = U32(b, p + 4) });
        }

        /// <summary>
        /// For each character, the hash rotates the 16-bit value right by one and adds the low byte
        /// of its up-cased code, then repeats with the high byte. For the name "A" mapped to
        /// 0x0041, the hash goes 0 → 0x0041 → 0x8020.
        /// </summary>
        static ushort UpcaseNameHash(string name, ushort[] map)
        {
            ushort h = 0;
            foreach (char c in name)
            {
                ushort code = map[c];
                h = (ushort)((h >> 1) + ((h & 1) << 15) + (code & 0xff));
                h = (ushort)((h >> 1) + ((h & 1) << 15) + (code >> 8));
            }
            return h;
        }

        ushort[] ReadUpcaseMap(long at, UpcaseEntry entry)
        {
            // The cache key includes the checksum, and a null placeholder is stored before
            // reading. A table that fails a check is therefore answered from the cache as null and
            // never re-read.
            if (at < 0 || at > reader.Length - entry.Length) return null;
            string key = at + ":" + entry.Length + ":" + entry.Checksum;
            ushort[] cached;
            if (upcaseCache.TryGetValue(key, out cached)) return cached;
            if (++upcaseProbes > 4096 || upcaseMaps >= 64) return null;
            upcaseCache[key] = null;
            byte[] t = reader.Read(at, (int)entry.Length);
            uint sum = 0;
            // The table checksum is a 32-bit rotate-right-then-add over every byte, and it must
            // equal the entry's value.
            foreach (byte x in t) sum = (sum >> 1) + ((sum & 1) << 31) + x;
            if (sum != entry.Checksum) return null;
            ushort[] m = new ushort[65536];
            int pos = 0;
            for (int i = 0; i < t.Length; i += 2)
            {
                if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
                if (pos >= m.Length) return null;
                int code = U16(t, i);
                // 0xFFFF followed by a count means that many code points map to themselves, so
                // "FFFF 0061" fills 97 identity entries. The one exception is slot 0xFFFF, where
                // 0xFFFF is an ordinary mapping.
                if (code == 0xffff && pos != 0xffff)
                {
                    if (i + 4 > t.Length) return null;
                    int identity = U16(t, i + 2); i += 2;
                    if (identity == 0 || identity > m.Length - pos) return null;
                    for (int end = pos + identity; pos < end; pos++) m[pos] = (ushort)pos;
                }
                else m[pos++] = (ushort)code;
            }
            // The decoded table must cover exactly 65,536 code points. It must also map a–z to A–Z
            // and leave the rest of the first 128 unchanged.
            if (pos != 65536) return null;
            for (int i = 0; i < 128; i++) if (m[i] != (i >= 'a' && i <= 'z' ? i - 32 : i)) return null;
            upcaseCache[key] = m;
            upcaseMaps++;
            return m;
        }

        /// <summary>
        /// Tries each up-case entry found at or after the data start. The table's position comes
        /// from the entry's cluster under this layout, the table must decode, and all witness names
        /// must hash correctly with it. From the cluster holding the entry, directory records with
        /// matching hashes are expanded. The guess is confirmed only if every witness is reachable
        /// from there and neither the witnesses nor the directory clusters overlap the table.
        /// </summary>
        bool UpcaseCorroborates(LayoutGuess guess)
        {
            if (upcaseEntries.Count == 0) return false;
            List<OrphanRecord> members = guess.Records.Select(at => orphanIndex[at]).ToList();
            foreach (UpcaseEntry entry in upcaseEntries)
            {
                token.ThrowIfCancellationRequested();
                if (entry.At < guess.Data) continue;
                // Checked arithmetic throws OverflowException instead of wrapping for extreme
                // cluster numbers.
                long tableAt = checked(guess.Data + (entry.Cluster - 2L) * guess.Cluster);
                ushort[] map = ReadUpcaseMap(tableAt, entry);
                if (map == null) continue;
                long root = (entry.At - guess.Data) / guess.Cluster;
                // The root cluster must contain exactly one up-case entry under this layout.
                if (upcaseEntries.Count(e => e.At >= guess.Data && (e.At - guess.Data) / guess.Cluster == root) != 1 ||
                    members.Any(r => UpcaseNameHash(r.Name, map) != r.NameHash)) continue;
                HashSet<long> directories = new HashSet<long> { root };
                for (int pass = 0; pass < 128; pass++)
                {
                    bool extended = false;
                    foreach (OrphanRecord d in orphanRecords)
                    {
                        token.ThrowIfCancellationRequested();
                        // Unlike InferLayouts, this expansion also admits fragmented directories
                        // that fit in one cluster, and it always requires a matching name hash.
                        if (!d.Directory || !(d.Contiguous || d.Length <= guess.Cluster) || d.At < guess.Data || !directories.Contains((d.At - guess.Data) / guess.Cluster) || d.Length % guess.Cluster != 0 || d.Length > 256 * 1024 * 1024 || UpcaseNameHash(d.Name, map) != d.NameHash) continue;
                        long childAt = checked(guess.Data + (d.Cluster - 2L) * guess.Cluster);
                        if (childAt > reader.Length - d.Length) continue;
                        for (long extra = 0; extra < d.Length / guess.Cluster && directories.Count < 65536; extra++)
                            if (directories.Add(d.Cluster - 2 + extra)) extended = true;
                    }
                    if (!extended) break;
                }
                if (members.Any(o => !directories.Contains((o.At - guess.Data) / guess.Cluster)) ||
                    members.Any(o => { long at = guess.Witnesses[o.Cluster]; return at < tableAt + entry.Length && tableAt < at + o.Length; }) ||
                    directories.Any(c => { long at = guess.Data + c * guess.Cluster; return at < tableAt + entry.Length && tableAt < at + guess.Cluster; })) continue;
                // This side effect lets InferLayouts apply name-hash checks and log the table
                // position for this layout.
                guess.UpcaseMap = map;
                guess.UpcaseAt = tableAt;
                return true;
            }
            return false;
        }

        List<Extent> FatFileChain(Volume v, long cluster, long length, out bool backup)
        {
            backup = false;
            // Without a mirror FAT, or when the file fits in one cluster, only the primary chain
            // is followed. Otherwise each copy is followed separately, and a copy that throws
            // InvalidDataException counts as unreadable.
            if (v.MirrorFat == 0 || length <= v.Cluster) return Chain(v, cluster, length, false);
            List<Extent> primary = null, mirror = null;
            try { primary = ChainAt(v, cluster, length, false, v.Fat, true); } catch (InvalidDataException) { }
            try { mirror = ChainAt(v, cluster, length, false, v.MirrorFat, true); } catch (InvalidDataException) { }
            // When both copies are readable but describe different runs, the file gets no extents.
            // When neither is readable, the result is also null.
            if (primary != null && mirror != null && !SameRuns(primary, mirror)) { log.WriteLine("Conflicting FAT copies for cluster " + cluster + "; skipped."); return null; }
            backup = primary == null && mirror != null;
            return primary ?? mirror;
        }

        static bool SameRuns(List<Extent> a, List<Extent> b)
        {
            // Zip stops at the shorter list, so the count check is what makes lists of different
            // lengths compare unequal.
            return a.Count == b.Count && a.Zip(b, (x, y) => x.Offset == y.Offset && x.Length == y.Length && x.Zero == y.Zero).All(x => x);
        }
    }
}
