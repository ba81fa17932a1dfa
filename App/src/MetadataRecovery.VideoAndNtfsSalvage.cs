/*
 * Salvages video files and damaged NTFS metadata from a raw byte reader. RecoverMovie walks
 * top-level ISO media boxes at a candidate offset; it reports HEIF or intact movies in place, or
 * rejoins media data with the single separately found movie header that passes MovieSamples.
 * RecoverAvi reads the RIFF header of an MJPG stream and maps each index entry onto chunk copies
 * seen elsewhere, using EquivalentAviChunk to pick among identical copies. SalvageNtRecord
 * rebuilds FILE records with torn sectors. ObserveJournal collects $J streams during record
 * processing, which FinishNtfsSalvage later turns into USN-journal name and parent hints, so that
 * order matters. TransportSection extracts CRC-checked MPEG transport table sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace AlleZa {
    public sealed partial class MetadataRecovery {
        /// <summary>
        /// off is the cursor relative to at, mdat the first media payload start, end the end of the
        /// last mdat box, and inlineMoov the absolute moov position. Example: ftyp of 32 bytes then
        /// mdat of 1000 gives mdat = 40, end = 1032.
        /// </summary>
        void RecoverMovie(long at, List<MovieInfo> movies) { long off = 0, mdat = -1, end = -1; long inlineMoov = -1; string ext = "mp4"; bool heif = false; bool heifMeta = false; List<Extent> media = new List<Extent>();
            // At most 1024 boxes are walked, stopping once fewer than 8 header bytes remain inside
            // the probe window min(remaining bytes, MaxProbeBytes).
            for (int i = 0; i < 1024 && off <= Math.Min(reader.Length - at, MaxProbeBytes) - 8; i++) { token.ThrowIfCancellationRequested();
                byte[] h = reader.Read(at + off, (int)Math.Min(16, reader.Length - at - off)); long n = BE32(h, 0); int len = 8; string t = Ascii(h, 4, 4);
                // A 32-bit size of 1 means a 64-bit size follows at bytes 8..15 and the header
                // grows to 16 bytes; without those bytes the candidate is dropped.
                if (n == 1) { if (h.Length < 16) { return; } n = BE64(h, 8); len = 16; }
                // These conditions end the walk rather than reject it, so off marks the end of the
                // recognised box run. A size of 0 fails n < len and also ends it.
                if ((i != 0 && t == "ftyp") || n < len || n > Math.Min(reader.Length - at, MaxProbeBytes) - off || !new[] { "ftyp", "moov", "mdat", "free", "skip", "wide", "meta", "uuid" }.Contains(t)) { break; }
                // The first box must be ftyp of 16 to 4096 bytes, and its major brand sits at
                // bytes 8..11.
                if (i == 0) { if (t != "ftyp" || n < 16 || n > 4096) { return; } string brand = Ascii(h, 8, 4);
                    heif = new[] { "heic", "heix", "hevc", "hevx", "mif1", "msf1" }.Contains(brand); ext = heif ? "heic" : brand == "qt  " ? "mov" : "mp4"; }
                // A second moov makes the layout ambiguous. The absolute position is kept so it
                // can be matched against MovieInfo.At.
                if (t == "moov") { if (inlineMoov >= 0) { return; } inlineMoov = at + off; }
                if (t == "meta") { heifMeta = true; }
                // An empty mdat aborts. Every mdat payload becomes a media extent relative to at,
                // while end always follows the latest mdat.
                if (t == "mdat") { if (n <= len) { return; } if (mdat < 0) { mdat = off + len; } end = off + n; media.Add(new Extent { Offset = off + len, Length = n - len }); } off += n; }
            if (heif) {
                // HEIF is reported only with both a meta box and media data, and no samples are
                // checked.
                if (heifMeta && mdat >= 0) { AddHit(new ContentHit { At = at, Length = off, Extension = ext, Check = "HEIF container boundaries (image not decoded)" }); }
                return; }
            if (mdat < 0) { return; }
            if (inlineMoov >= 0) {
                // The movie header found in place must already be in the movies list, and
                // MovieSamples must accept the collected media extents.
                var m = movies.FirstOrDefault(x => x.At == inlineMoov);
                if (m != null && MovieSamples(at, media, m)) { AddHit(new ContentHit { At = at, Length = off, Extension = ext, Check = "Movie sample tables, media ranges and video framing (not decoded)" }); }
            } else if (off == end) { var matches = new List<MovieInfo>();
                foreach (var movie in movies) { if (movie.At < at + off && movie.At + movie.Size > at) { continue; }
                    ComparisonBudget();
                    // Scanning stops at a second match because only a unique match is used.
                    if (MovieSamples(at, media, movie)) { matches.Add(movie); } if (matches.Count > 1) { break; } }
                if (matches.Count != 1) { if (matches.Count > 1) { log.WriteLine("Ambiguous MP4 metadata match at byte " + at + "; reconstruction skipped."); } return; }
                // The output is the walked boxes followed by the moov. Example: off 1032 and
                // m.Size 500 give length 1532.
                var m = matches[0]; string name = "Reassembled-" + at.ToString("X") + "." + ext; string path = "Video at byte " + at + " / original folder unknown"; string state = "Separated movie metadata rejoined · check playback"; long length = off + m.Size;
                var extents = new List<Extent> { new Extent { Offset = at, Length = off }, new Extent { Offset = m.At, Length = m.Size } };
                Save(name, path, state, length, extents, null, "movie:" + at + ":" + m.At, null, null, "Video reconstruction"); log.WriteLine("Movie candidate: intact media at " + at + ", separated moov at " + m.At + "; sample framing checked, decoding still required."); } }
        /// <summary>
        /// riff is the RIFF size field plus its 8-byte header. Files under 128 bytes or beyond the
        /// probe limit or reader length are rejected.
        /// </summary>
        void RecoverAvi(long at) { byte[] top = reader.Read(at, 12); long riff = U32(top, 4) + 8; if (riff < 128 || riff > MaxProbeBytes || riff > reader.Length) { return; }
            long off = 12, movi = -1, moviEnd = -1; bool hdrl = false, mjpg = false;
            // Top-level chunks are walked after the 12-byte RIFF header, at most 128 of them and
            // within the first 8 MiB. A size under 4 or past the RIFF end aborts.
            for (int i = 0; i < 128 && off < riff - 12 && off < 8388608 && at + off <= reader.Length - 12; i++) { byte[] h = reader.Read(at + off, 12); long size = U32(h, 4); if (size < 4 || size > riff - off - 8) { return; }
                string id = Ascii(h, 0, 4), type = Ascii(h, 8, 4);
                // Chunks are padded to even size. Example: size 1001 gives moviEnd = off + 1010.
                // The walk stops here, so hdrl must come before movi.
                if (id == "LIST" && type == "movi") { movi = off; moviEnd = off + 8 + size + (size & 1); break; }
                if (id == "LIST" && type == "hdrl") { if (size > 1048576 || size > reader.Length - at - off - 8) { return; } hdrl = true; byte[] list = reader.Read(at + off + 8, (int)size);
                    // A byte-by-byte scan of hdrl for a strh chunk whose type is vids and handler
                    // MJPG.
                    for (int p = 0; p + 16 <= list.Length; p++) { if (Ascii(list, p, 4) == "strh" && U32(list, p + 4) >= 48 && Ascii(list, p + 8, 4) == "vids" && Ascii(list, p + 12, 4) == "MJPG") { mjpg = true; } } }
                off += 8 + size + (size & 1); }
            // movi must end at least 8 bytes before the RIFF end, leaving room for an index chunk
            // header.
            if (!hdrl || !mjpg || movi < 0 || moviEnd > riff - 8) { return; }
            var candidates = new List<List<Extent>>();
            foreach (long idxPos in aviIndexes) { if (idxPos > reader.Length - 8) { continue; } byte[] h = reader.Read(idxPos, 8); uint size = U32(h, 4);
                // An index position qualifies only if its 16-byte entries exactly fill the space
                // from moviEnd to the RIFF end (size + 8 == riff - moviEnd).
                if (size < 48 || size > 16777216 || size % 16 != 0 || size + 8 != riff - moviEnd || size > reader.Length - idxPos - 8) { continue; }
                ComparisonBudget();
                byte[] ix = reader.Read(idxPos + 8, (int)size);
                // Entry offsets are tried relative to the movi fourcc (movi + 8) and relative to
                // the RIFF start (0). used starts with the header up to and including the movi
                // fourcc.
                foreach (long baseMode in new[] { movi + 8, 0L }) { var used = new List<Extent> { new Extent { Offset = at, Length = movi + 12 } }; long cursor = movi + 12; bool ok = true;
                    // Entries must claim exactly the cursor position, so chunks are consecutive
                    // with no gaps. The length must be nonzero and fit before moviEnd.
                    for (int p = 0; p < (int)size; p += 16) { token.ThrowIfCancellationRequested(); string tag = Ascii(ix, p, 4); uint len = U32(ix, p + 12); long claimed = U32(ix, p + 8) + baseMode; if (claimed != cursor || len == 0 || len > moviEnd - cursor - 8) { ok = false; break; }
                        List<long> versions; if (!aviChunks.TryGetValue(tag + ":" + len, out versions)) { ok = false; break; }
                        // span includes the 8-byte header and padding. The first two entries (p <
                        // 32) must be the copy at their in-place position, which ties the chain to
                        // this RIFF start; later entries may come from any identical, unused copy.
                        long span = 8 + len + (len & 1); long actual = EquivalentAviChunk(versions, span, p < 32 ? at + claimed : -1, used); if (actual < 0) { ok = false; break; }
                        if (actual > reader.Length - span || (p < 32 && actual != at + claimed)) { ok = false; break; }
                        // Video (dc) chunks must parse as a JPEG of exactly len bytes. Audio (wb)
                        // chunks are accepted unchecked, and any other tag fails.
                        if (tag.EndsWith("dc", StringComparison.Ordinal)) { var h2 = Jpeg(actual + 8, len); if (h2 == null || h2.Length != len) { ok = false; break; } } else if (!tag.EndsWith("wb", StringComparison.Ordinal)) { ok = false; break; }
                        used.Add(new Extent { Offset = actual, Length = span }); cursor += span; }
                    // The chain must end exactly at moviEnd. After the index extent is added, the
                    // extents sorted by offset must not overlap.
                    if (ok && cursor == moviEnd) { used.Add(new Extent { Offset = idxPos, Length = size + 8 }); long last = -1; foreach (var u in used.OrderBy(r => r.Offset)) { if (u.Offset < last) { ok = false; break; } last = u.Offset + u.Length; }
                        if (ok) { candidates.Add(used); } } }
                if (candidates.Count > 1) { break; } }
            if (candidates.Count != 1) { if (candidates.Count > 1) { log.WriteLine("Ambiguous AVI index at byte " + at + "; reconstruction skipped."); } return; }
            // If the extents, laid end to end from at, match their disk positions, the file is
            // intact in place and is reported rather than reassembled.
            var extents = candidates[0]; long emit = at; bool contiguous = true; foreach (var e in extents) { if (e.Offset != emit) { contiguous = false; } emit += e.Length; }
                if (contiguous) { AddHit(new ContentHit { At = at, Length = riff, Extension = "avi", Check = "AVI index and JPEG frame structure (not decoded)" }); return; }
                Save("Reassembled-" + at.ToString("X") + ".avi", "Video at byte " + at + " / original folder unknown", "AVI fragments matched to index · check playback", riff, extents, null, "avi:" + at, null, null, "Video reconstruction");
                log.WriteLine("AVI candidate at byte " + at + ": " + extents.Count + " source extents; index and JPEG markers checked, decoding still required."); }
        /// <summary>
        /// Returns the disk offset of a copy to use, or -1. Every copy must be byte-identical to
        /// the first, compared in 64 KiB blocks. More than 64 copies are refused, and
        /// aviComparedBytes caps total comparison across all calls at 128 MiB.
        /// </summary>
        long EquivalentAviChunk(List<long> offsets, long span, long anchor, List<Extent> used) {
            if (offsets.Count == 0 || offsets.Count > 64) { return -1; }
            long first = offsets[0]; if (first > reader.Length - span) { return -1; }
            foreach (long o in offsets.Skip(1)) {
                if (o > reader.Length - span || aviComparedBytes > 134217728 - span) { return -1; } aviComparedBytes += span; ComparisonBudget();
                for (long c = 0; c < span; ) { token.ThrowIfCancellationRequested(); int count = (int)Math.Min(65536, span - c); if (!reader.Read(first + c, count).SequenceEqual(reader.Read(o + c, count))) { return -1; } c += count; } }
            // Picks the first copy that equals the anchor, when one is given, and does not overlap
            // any extent already used.
            foreach (long at in offsets) { if ((anchor < 0 || at == anchor)
                    && !used.Any(x => x.Offset < at + span && x.Offset + x.Length > at)) { return at; } }
            return -1; }
        /// <summary>
        /// True only when every 512-byte sector touched by [at, at + size) is flagged. Example: at
        /// 508, size 8 checks sectors 0 and 1. Size 0 only checks bounds.
        /// </summary>
        static bool TrustedNtRange(bool[] sectors, int at, int size) {
            if (at < 0 || size < 0 || at > sectors.Length * 512 - size) { return false; }
            for (int s = at / 512; size > 0 && s <= (at + size - 1) / 512; s++) { if (!sectors[s]) { return false; } }
            return true; }
        bool SalvageNtRecord(Volume v, byte[] raw, long recordAt) {
            // Header fields checked below: update sequence offset (4), count (6), hard-link count
            // (18), first attribute offset (20), flags (22), used size (24), allocated size (28),
            // base reference (32).
            if (!thorough || raw.Length != v.RecordSize || raw.Length < 1024 || Ascii(raw, 0, 4) != "FILE") { return false; }
            int usa = U16(raw, 4), count = U16(raw, 6), first = U16(raw, 20), usedBytes = checked((int)U32(raw, 24));
            // The count must equal sectors + 1 (3 for 1024 bytes). Only the in-use flag may be
            // set, and the base reference must be zero.
            if (count != raw.Length / 512 + 1 || usa < 48 || usa + count * 2 > Math.Min(first, 510) || first < 56 || first % 8 != 0 || usedBytes < first + 4 || usedBytes > raw.Length || U32(raw, 28) != raw.Length || (U16(raw, 22) & ~1) != 0 || BitConverter.ToUInt64(raw, 32) != 0) { return false; }
            byte[] fixedRecord = (byte[])raw.Clone(); bool[] trusted = new bool[raw.Length / 512];
            // A sector is usable when its last two bytes equal the sequence number. Its original
            // bytes are then restored from array entry i + 1, while failing sectors stay raw.
            for (int i = 0; i < trusted.Length; i++) { int pos = (i + 1) * 512 - 2; trusted[i] = U16(raw, pos) == U16(raw, usa); if (trusted[i]) { fixedRecord[pos] = raw[usa + (i + 1) * 2]; fixedRecord[pos + 1] = raw[usa + (i + 1) * 2 + 1]; } }
            // The first sector must be intact and at least one sector torn; fully intact records
            // are not handled here.
            if (!trusted[0] || trusted.All(x => x)) { return false; }
            var survived = new List<byte[]>(); int realNames = 0, unnamed = 0; bool foundEnd = false;
            // Attributes are walked only while each header lies in usable sectors. Stopping before
            // the end marker makes foundEnd false, which rejects the record.
            for (int p = first; p <= usedBytes - 4 && TrustedNtRange(trusted, p, 4); ) {
                uint type = U32(fixedRecord, p); if (type == 0xFFFFFFFF) { foundEnd = true; break; }
                if (!TrustedNtRange(trusted, p, 24)) { break; }
                int length = checked((int)U32(fixedRecord, p + 4));
                if (length < 24 || length % 8 != 0 || length > usedBytes - p || fixedRecord[p + 8] > 1) { return false; }
                // An attribute list (0x20) means the record depends on other records, so it is
                // rejected.
                if (type == 0x20u) { return false; }
                // Exactly one unnamed data attribute (name length byte at 9 is 0) is allowed, and
                // it must be wholly intact.
                if (type == 0x80u && fixedRecord[p + 9] == 0 && (++unnamed != 1 || !TrustedNtRange(trusted, p, length))) { return false; }
                // Only file names (0x30) and the intact unnamed data attribute are kept; every
                // other attribute is dropped.
                if (TrustedNtRange(trusted, p, length) && (type == 0x30u || (type == 0x80u && fixedRecord[p + 9] == 0))) {
                    byte[] attribute = new byte[length]; Buffer.BlockCopy(fixedRecord, p, attribute, 0, length);
                    survived.Add(attribute); if (type == 0x30u) { realNames++; } }
                p += length;
            }
            // Rejects the record unless the walk reached the end marker and found one unnamed data
            // attribute, at least one name and a hard-link count of 1.
            if (!foundEnd || unnamed != 1 || realNames == 0 || U16(fixedRecord, 18) != 1) { return false; }
            byte[] rebuilt = new byte[fixedRecord.Length]; Buffer.BlockCopy(fixedRecord, 0, rebuilt, 0, U16(fixedRecord, 20));
            int fill = U16(fixedRecord, 20);
            // The record is rebuilt as the header up to the first attribute plus the kept
            // attributes, always leaving 8 bytes for the end marker.
            foreach (byte[] attribute in survived) { if (fill > rebuilt.Length - attribute.Length - 8) { return false; } attribute.CopyTo(rebuilt, fill); fill += attribute.Length; }
            // The used size covers the 4-byte end marker plus 4 padding bytes.
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(rebuilt, fill); BitConverter.GetBytes((uint)(fill + 8)).CopyTo(rebuilt, 24);
            // Re-applies update-sequence protection so NtfsRecord sees a consistent record: each
            // sector tail moves into the array and is replaced by the sequence number.
            for (int i = 1; i < count; i++) { int pos = i * 512 - 2; rebuilt[usa + i * 2] = rebuilt[pos]; rebuilt[usa + i * 2 + 1] = rebuilt[pos + 1]; rebuilt[pos] = rebuilt[usa]; rebuilt[pos + 1] = rebuilt[usa + 1]; }
            // Success is measured by growth in result.Files, which is also added to AdvancedFiles.
            int filesBefore = result.Files; NtfsRecord(v, rebuilt, recordAt, "Damaged NTFS record", null, false); result.AdvancedFiles += result.Files - filesBefore;
            if (result.Files > filesBefore) { log.WriteLine("Damaged NTFS record at " + recordAt + ": recovered attributes from intact sectors only; verify contents."); } return result.Files > filesBefore;
        }
        void ObserveJournal(byte[] fixedRecord) {
            // Flags & 3 == 1 selects in-use non-directory records. Collection stops at two
            // streams, which ReadJournalHints treats as a conflict.
            if (!thorough || (U16(fixedRecord, 22) & 3) != 1 || journalStreams.Count >= 2) { return; }
            var attributes = NtAttributes(fixedRecord);
            if (attributes.Any(a => a.Type == 0x20)) { return; }
            // Candidates are non-resident $J data attributes whose Low is 0. Duplicates are
            // detected by comparing raw attribute bytes.
            var candidates = attributes.Where(a => a.Type == 0x80 && a.Name == "$J" && a.Nonresident && a.Low == 0).ToList();
            foreach (var a in candidates) { if (!journalStreams.Any(x => x.Bytes.SequenceEqual(a.Bytes))) { journalStreams.Add(a); } } }
        /// <summary>
        /// Maps a stream offset through the runs and copies count bytes. Zero runs stay
        /// zero-filled. Example: runs 4096 and 8192 with offset 5000 read from byte 904 of the
        /// second run. It throws if the runs end too soon.
        /// </summary>
        byte[] JournalRange(NtAttribute a, long offset, int count) {
            var data = new byte[count]; long pos = 0; int done = 0;
            foreach (var e in a.Runs) { token.ThrowIfCancellationRequested(); if (offset >= pos + e.Length) { pos += e.Length; continue; }
                long inner = Math.Max(0, offset - pos); int n = (int)Math.Min(count - done, e.Length - inner);
                if (!e.Zero) { Buffer.BlockCopy(reader.Read(e.Offset + inner, n), 0, data, done, n); }
                done += n; offset += n; pos += e.Length; if (done == count) { return data; } }
            throw new InvalidDataException(); }
        void ReadJournalHints(Volume v) { if (journalStreams.Count != 1) { if (journalStreams.Count > 1) { log.WriteLine("Conflicting NTFS journal streams; journal hints skipped."); } return; }
            // The decoded runs must cover the whole stream length.
            var a = journalStreams[0]; DecodeNtAttribute(v, a); if (a.Runs == null || a.Length <= 0 || a.Runs.Sum(r => r.Length) < a.Length) { return; }
            var located = a.Runs.Where(r => !r.Zero).OrderBy(r => r.Offset).ToList();
            // Overlapping physical runs throw, and FinishNtfsSalvage catches that and clears the
            // hints.
            for (int i = 1; i < located.Count; i++) { if (located[i - 1].Offset + located[i - 1].Length > located[i].Offset) { throw new InvalidDataException(); } }
            // Only the final 64 MiB are scanned, with start rounded up to a multiple of 8 because
            // records are 8-byte aligned.
            long start = Math.Max(0, a.Length - 64L * 1024 * 1024); start = (start + 7) / 8 * 8; if (start != 0) { log.WriteLine("Journal scan bounded to the final 64 MiB of the surviving stream."); }
            for (long at = start; at < a.Length; at += 1024 * 1024) { token.ThrowIfCancellationRequested(); int main = (int)Math.Min(1024 * 1024, a.Length - at);
                // Each 1 MiB window reads 1024 extra bytes, so a record of up to 1024 bytes
                // starting near the window end is complete.
                byte[] data = JournalRange(a, at, (int)Math.Min(main + 1024, a.Length - at));
                // Fields are read at each aligned offset as a version 2.0 USN record: length 0,
                // version 4/6, name length 56, name offset 58.
                for (int i = 0; i < main && i <= data.Length - 60; i += 8) { uint len = U32(data, i); int name = U16(data, i + 56), nameOff = U16(data, i + 58);
                    if (len < 64 || len > 1024 || (len & 7) != 0 || len > data.Length - i || U16(data, i + 4) != 2 || U16(data, i + 6) != 0
                            || nameOff < 60 || (nameOff & 1) != 0 || name < 2 || name > 510 || (name & 1) != 0 || nameOff + name > len) { continue; }
                    long recordStart = BitConverter.ToInt64(data, i + 24), seconds = BitConverter.ToInt64(data, i + 32);
                    // The record's USN must equal its own stream offset, and reason bit 0x200
                    // (file delete) must be set. The timestamp must lie between a fixed lower
                    // bound and one day past now.
                    uint reason = U32(data, i + 40), attributes = U32(data, i + 52); if (recordStart != at + i || (reason & 0x200) == 0
                        || seconds < 119600064000000000L || seconds > DateTime.UtcNow.AddDays(1).ToFileTimeUtc()) { continue; }
                    ulong reference = BitConverter.ToUInt64(data, i + 8), parent = BitConverter.ToUInt64(data, i + 16);
                    var name16 = Encoding.Unicode.GetString(data, i + nameOff, name);
                    // The top 16 bits of a reference hold the sequence number and must be nonzero.
                    // Self-parents, names rejected by NameOK and $-prefixed names are dropped.
                    if (reference >> 48 == 0 || parent >> 48 == 0 || reference == parent || !NameOK(name16) || name16.StartsWith("$")) { continue; }
                    var candidate = new JournalHint { Reference = reference, Parent = parent, Name = name16, Usn = recordStart, Directory = (attributes & 16) != 0 };
                    // A repeated reference with a different name, parent or directory flag is
                    // marked as a conflict, and the highest USN is kept.
                    JournalHint old; if (journalHints.TryGetValue(reference, out old)) { if (old.Name != name16 || old.Parent != parent || old.Directory != candidate.Directory) { old.Conflict = true; } old.Usn = Math.Max(old.Usn, recordStart); }
                    else { if (journalHints.Count >= 100000) { log.WriteLine("Journal hint limit reached; retaining earlier candidates."); return; } journalHints[reference] = candidate; } } } }
        void FinishNtfsSalvage(Volume v) {
            if (!thorough) { return; }
            int filesBefore = result.Files;
            // Journal failures clear every hint but do not stop the remaining salvage steps.
            try { ReadJournalHints(v); }
            catch (InvalidDataException) { journalHints.Clear(); log.WriteLine("Unsupported or damaged NTFS journal stream; skipped."); }
            catch (OverflowException) { journalHints.Clear(); log.WriteLine("Invalid NTFS journal bounds; skipped."); }
            foreach (long recordAt in unnamedNtRecords) { token.ThrowIfCancellationRequested();
                // A hint applies only when it is unique and free of conflict, the record is not in
                // use, it has at most one link, and its directory flag matches.
                try { byte[] rec = reader.Read(recordAt, v.RecordSize); if (ambiguousUnnamed.Contains(NtReference(rec))) { continue; } JournalHint hint; if (!journalHints.TryGetValue(NtReference(rec), out hint) || hint.Conflict || (U16(rec, 22) & 1) != 0 || U16(rec, 18) > 1 || hint.Directory != ((U16(rec, 22) & 2) != 0)) { continue; }
                    NtfsRecord(v, rec, recordAt, "Journal metadata", hint, false); }
                catch (InvalidDataException) { result.Rejected++; } catch (OverflowException) { result.Rejected++; } }
            foreach (var loc in locations.Where(l => l.Name != null && l.State.Contains("without reachable folder"))) {
                ulong reference;
                // Orphaned locations are re-parented only when the hint names the same file and
                // the current parent is not a known or ambiguous folder. The updated entry is
                // appended to the index.
                if (ntLocationReferences.TryGetValue(loc.Directory, out reference) && journalHints.TryGetValue(reference, out JournalHint hint) && !hint.Conflict && !hint.Directory && hint.Name == loc.Name && loc.Parent != FolderKey(v, hint.Parent) && !folders.ContainsKey(loc.Parent) && !ambiguousFolders.Contains(loc.Parent)) { loc.Parent = FolderKey(v, hint.Parent); loc.Method = "Journal metadata"; loc.State += " · parent from deletion journal; verify"; index.WriteLine(loc.Directory + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(loc.Location)) + "\t" + loc.State + "\t\t" + loc.Method); } }
            log.WriteLine("NTFS journal: " + journalHints.Count + " reference/sequence-matched hint candidates; conflicts excluded."); result.AdvancedFiles += result.Files - filesBefore; }
        static uint TransportCrc(byte[] b, int start, int count) {
            // MSB-first CRC-32 with polynomial 0x04C11DB7, all-ones start and no final XOR. Run
            // over a section that includes its stored CRC, it yields 0 when the section is intact.
            uint c = 0xFFFFFFFF; for (int i = start; i < start + count; i++) { c ^= (uint)b[i] << 24;
                for (int j = 0; j < 8; j++) { c = ((c & 0x80000000) != 0) ? (c << 1) ^ 0x04C11DB7u : c << 1; } }
            return c; }
        static byte[] TransportSection(byte[] packet, int payload, int table) {
            // Requires the payload-unit-start bit, then skips the pointer field to reach the table
            // id.
            if ((packet[1] & 0x40) == 0 || payload >= 187) { return null; } int pointer = payload + 1 + packet[payload];
            // The table id must match. 0xB0 in the high nibble means section syntax set and
            // reserved bits set, and pointer ≤ 185 keeps the 3-byte header inside the packet.
            if (pointer > 185 || packet[pointer] != table || (packet[pointer + 1] & 0xF0) != 0xB0) { return null; }
            int length = 3 + ((packet[pointer + 1] & 0x0F) << 8) + packet[pointer + 2];
            // The section must fit in this packet and be current. Section number and last section
            // number must be 0, so it is a single-section table.
            if (length < 12 || length > 188 - pointer || (packet[pointer + 5] & 1) == 0 || packet[pointer + 6] != 0 || packet[pointer + 7] != 0) { return null; }
            // A checksum failure throws rather than returning null, so callers must catch
            // InvalidDataException.
            if (TransportCrc(packet, pointer, length) != 0) { throw new InvalidDataException("Transport table checksum failed."); }
            var s = new byte[length]; Buffer.BlockCopy(packet, pointer, s, 0, length); return s; }
    }
}
