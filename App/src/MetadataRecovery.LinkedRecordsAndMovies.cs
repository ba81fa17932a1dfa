/*
 * Rebuilds NTFS files whose attributes are spread across extension records, and checks
 * MP4/QuickTime movie metadata and sample data for video recovery. IndexLinkedRecord fills a
 * shared map from record reference to disk position, a set of ambiguous references and a list of
 * base-record positions. RecoverLinkedRecord later uses that map to follow a record's attribute
 * list to its extension records, decodes their data runs through DecodeNtAttribute and hands the
 * assembled file to Save. ReadMovie turns a moov atom into per-track sample tables that
 * MovieSamples checks against media bytes, and RecoverVideos runs the AVI, movie-metadata and
 * movie passes in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlleZa
{
    public sealed partial class MetadataRecovery
    {
        /// <summary>
        /// Builds a 64-bit file reference with the sequence number from offset 16 in the top 16
        /// bits and the record number from offset 44 in the low 32 bits. For example, sequence 3
        /// and record 0x1234 give 0x0003000000001234.
        /// </summary>
        private static ulong NtReference(byte[] b) { return ((ulong)U16(b, 16) << 48) | U32(b, 44); }

        // Parses the attribute headers of a fixed-up MFT record; every structural field
        // is bounds-checked before an attribute is added to the list.
        private List<NtAttribute> NtAttributes(byte[] b)
        {
            // The first attribute starts at the offset stored at 20, and the used size at 24
            // bounds the walk.
            int at = U16(b, 20), used = checked((int)U32(b, 24));
            List<NtAttribute> found = new List<NtAttribute>();
            while (at <= used - 4)
            {
                // An all-ones type is the end marker; it is the only normal way out of the loop.
                if (U32(b, at) == uint.MaxValue) return found;
                if (at > used - 24) throw new InvalidDataException();
                int length = checked((int)U32(b, at + 4)), nameLength = b[at + 9],
                    nameOffset = U16(b, at + 10);
                bool nonresident = b[at + 8] == 1;
                // Rejects anything but resident (0) or nonresident (1) forms, headers shorter than
                // 24 or 64 bytes, lengths that are not multiples of 8 or that run past the used
                // size, and names that fall outside the attribute header.
                if (b[at + 8] > 1 || length < (nonresident ? 64 : 24) || length % 8 != 0 ||
                    length > used - at || nameLength > 0 && (nameOffset < (nonresident ? 64 : 24) ||
                    nameOffset > length - nameLength * 2)) throw new InvalidDataException();
                byte[] raw = new byte[length]; Buffer.BlockCopy(b, at, raw, 0, length);
                found.Add(new NtAttribute
                {
                    Type = U32(b, at), Id = U16(b, at + 14), Flags = U16(b, at + 12),
                    Name = nameLength == 0 ? "" : Encoding.Unicode.GetString(b, at + nameOffset, nameLength * 2),
                    Bytes = raw, Nonresident = nonresident,
                    Low = nonresident ? U64(raw, 16) : 0
                });
                at += length;
            }
            // Reaching the used size without meeting the end marker means the record is damaged.
            throw new InvalidDataException();
        }

        /// <summary>
        /// Returns true when the record at 'at' is an extension record, or a base record that
        /// carries an attribute list. Such records go into 'links', keyed by their own reference.
        /// Base records with an attribute list are also added to 'bases'. A reference seen twice
        /// with different fixed-up contents is added to 'ambiguous'.
        /// </summary>
        private bool IndexLinkedRecord(Volume v, byte[] raw, long at, Dictionary<ulong, long> links,
            HashSet<ulong> ambiguous, List<long> bases)
        {
            byte[] b = FixedNtRecord(v, raw);
            // A nonzero base-record reference at offset 32 marks this as an extension record.
            bool child = BitConverter.ToUInt64(b, 32) != 0;
            List<NtAttribute> attrs = NtAttributes(b);
            bool hasExtensionList = attrs.Any(a => a.Type == 0x20);
            // In thorough mode the record number is kept even when the record is not indexed
            // below.
            if (thorough) survivingNtIds.Add(U32(b, 44));
            // Base records with flag bit 2 set are skipped; RecoverLinkedRecord refuses the same
            // flag.
            if (!child && (U16(b, 22) & 2) != 0) return false;
            if (child || hasExtensionList)
            {
                ulong reference = NtReference(b);
                long sibling;
                if (links.TryGetValue(reference, out sibling))
                {
                    // The first position stays in the map; a second copy only counts as harmless
                    // if its fixed-up bytes match exactly.
                    if (!FixedNtRecord(v, reader.Read(sibling, v.RecordSize)).SequenceEqual(b))
                        ambiguous.Add(reference);
                }
                else
                {
                    // Very damaged disks can contain very many plausible MFT records. Keep the
                    // candidate set bounded.
                    if (links.Count >= 250000)
                        throw new IOException("The linked-record index reached its limit. Review the partial scan results.");
                    links[reference] = at;
                }
            }
            if (!child && hasExtensionList)
            {
                // The list of base records is bounded as well.
                if (bases.Count >= 100000)
                    throw new IOException("Too many linked base records. Review the partial scan results.");
                bases.Add(at);
            }
            return child || hasExtensionList;
        }

        // Decodes one attribute. Resident values are copied from the record; nonresident
        // run lists are validated against the volume and must cover exactly the attribute's
        // cluster range. Only plain and sparse attributes are accepted.
        private void DecodeNtAttribute(Volume v, NtAttribute a)
        {
            byte[] b = a.Bytes;
            // Any flag other than 0x8000 rejects the attribute; this leaves only plain and sparse
            // attributes.
            if ((a.Flags & ~0x8000) != 0) throw new InvalidDataException("Only plain and sparse attributes are supported.");
            if (!a.Nonresident)
            {
                // For a resident value, the length is at offset 16 and the content offset is at
                // offset 20 of the attribute.
                int contentOffset = U16(b, 20), contentLength = checked((int)U32(b, 16));
                if (contentOffset < 24 || contentOffset > b.Length - contentLength) throw new InvalidDataException();
                a.Value = new byte[contentLength];
                Buffer.BlockCopy(b, contentOffset, a.Value, 0, contentLength);
                a.Length = contentLength;
                return;
            }
            a.High = U64(b, 24);
            // High is the last VCN. The fragment must lie inside the volume and have a zero
            // compression-unit field.
            if (a.Low > a.High || a.High >= v.Clusters || U16(b, 34) != 0) throw new InvalidDataException();
            // Only the fragment that starts at VCN 0 carries the real, initialized sizes. Later
            // fragments keep whatever Length they already had.
            if (a.Low == 0)
            {
                a.Length = U64(b, 48); a.Initialized = U64(b, 56);
                if (a.Length > v.Length || a.Initialized != a.Length) throw new InvalidDataException();
            }
            // The run list offset must point past the 64-byte nonresident header and stay inside
            // the attribute.
            int pos = U16(b, 32);
            if (pos < 64 || pos >= b.Length) throw new InvalidDataException();
            long lcn = 0, covered = 0;
            a.Runs = new List<Extent>();
            bool ended = false;
            while (pos < b.Length)
            {
                token.ThrowIfCancellationRequested();
                int header = b[pos++];
                if (header == 0) { ended = true; break; }
                // Each run header gives the byte count of the run length in its low nibble and of
                // the offset delta in its high nibble. An offset size of 0 marks a sparse run.
                int lengthSize = header & 15, offsetSize = header >> 4;
                if (lengthSize < 1 || lengthSize > 8 || offsetSize > 8 || pos + lengthSize + offsetSize > b.Length)
                    throw new InvalidDataException();
                ulong len = 0;
                for (int i = 0; i < lengthSize; i++) len |= (ulong)b[pos++] << (8 * i);
                if (len == 0 || len > (ulong)v.Clusters) throw new InvalidDataException();
                if (offsetSize > 0)
                {
                    long delta = 0;
                    for (int i = 0; i < offsetSize; i++) delta |= (long)b[pos++] << (8 * i);
                    // Sign-extends a short delta. For example, two bytes 0x00 0xFF read as 0xFF00,
                    // and because the top bit is set the delta becomes -256.
                    if (offsetSize < 8 && (b[pos - 1] & 0x80) != 0) delta |= -1L << (offsetSize * 8);
                    // Deltas are relative to the previous run's LCN. A sparse run leaves lcn
                    // unchanged for the next delta.
                    lcn = checked(lcn + delta);
                    if (lcn < 0 || lcn > v.Clusters - (long)len) throw new InvalidDataException();
                }
                covered = checked(covered + (long)len);
                a.Runs.Add(new Extent
                {
                    Offset = checked(v.Start + lcn * v.Cluster),
                    Length = checked((long)len * v.Cluster), Zero = offsetSize == 0
                });
            }
            // The runs must end with a zero header and cover exactly the fragment's VCN span. For
            // example, VCNs 0 to 9 need 10 clusters of runs.
            if (!ended || covered != a.High - a.Low + 1) throw new InvalidDataException();
        }

        /// <summary>
        /// Returns the whole value of a small attribute. A resident value is returned as copied. A
        /// nonresident value must start at VCN 0, be between 1 byte and 1 MiB long, have no sparse
        /// runs, and be fully covered by its runs.
        /// </summary>
        private byte[] SmallNtValue(Volume v, NtAttribute a)
        {
            DecodeNtAttribute(v, a); if (!a.Nonresident) return a.Value;
            if (a.Low != 0 || a.Length > 1024 * 1024 || a.Length < 1 || a.Runs.Any(r => r.Zero) ||
                a.Runs.Sum(r => r.Length) < a.Length) throw new InvalidDataException();
            byte[] value = new byte[(int)a.Length]; int done = 0;
            foreach (var run in a.Runs)
            {
                token.ThrowIfCancellationRequested();
                // The last run is cut to the remaining length, so slack at the end of its final
                // cluster is never copied.
                int n = (int)Math.Min(run.Length, value.Length - done); if (n == 0) break;
                Buffer.BlockCopy(reader.Read(run.Offset, n), 0, value, done, n); done += n;
            }
            return value;
        }

        private void RecoverLinkedRecord(Volume v, long at, Dictionary<ulong, long> links, HashSet<ulong> ambiguous)
        {
            // The record read here must have exactly one unnamed attribute list (0x20) and no flag
            // bit 2. Otherwise it is counted as unsupported rather than treated as damaged.
            byte[] child = FixedNtRecord(v, reader.Read(at, v.RecordSize)); ulong reference = NtReference(child);
            if (ambiguous.Contains(reference)) throw new InvalidDataException();
            List<NtAttribute> childStandard = NtAttributes(child);
            var childAttrs = childStandard.Where(a => a.Type == 0x20 && a.Name == "").ToList();
            if (childAttrs.Count != 1 || (U16(child, 22) & 2) != 0) { result.Unsupported++; return; }
            byte[] refs = SmallNtValue(v, childAttrs[0]);
            List<NtAttribute> parts = new List<NtAttribute>(), names = new List<NtAttribute>();
            Dictionary<ulong, List<NtAttribute>> records = new Dictionary<ulong, List<NtAttribute>>();
            records[reference] = childStandard;
            var matched = new HashSet<string>();
            int entries = 0, offset = 0;
            while (offset < refs.Length)
            {
                token.ThrowIfCancellationRequested();
                // Caps the list at 4096 entries and needs at least 26 bytes for an entry header.
                if (++entries > 4096 || offset > refs.Length - 26) throw new InvalidDataException();
                uint type = U32(refs, offset);
                // Each entry holds its length at offset 4, its name length and name offset at 6
                // and 7, its starting VCN at 8, the owning record reference at 16 and the
                // attribute id at 24.
                int length = U16(refs, offset + 4), nameLength = refs[offset + 6], nameOffset = refs[offset + 7];
                if (length < 26 || length % 8 != 0 || length > refs.Length - offset || nameLength > 0 &&
                    (nameOffset < 26 || nameOffset > length - nameLength * 2)) throw new InvalidDataException();
                string attrName = nameLength == 0 ? "" : Encoding.Unicode.GetString(refs, offset + nameOffset, nameLength * 2);
                long low = U64(refs, offset + 8);
                ulong target = BitConverter.ToUInt64(refs, offset + 16);
                ushort id = U16(refs, offset + 24);
                // Only unnamed data attributes (0x80) and file names (0x30) are followed. A
                // repeated type, record, id and VCN combination, or a target with conflicting
                // copies, aborts the file.
                if ((type == 0x80 && attrName == "") || type == 0x30)
                {
                    if (!matched.Add(type + ":" + target + ":" + id + ":" + low) || ambiguous.Contains(target))
                        throw new InvalidDataException();
                    List<NtAttribute> standard;
                    if (!records.TryGetValue(target, out standard))
                    {
                        long sibling;
                        if (!links.TryGetValue(target, out sibling)) throw new InvalidDataException();
                        byte[] other = FixedNtRecord(v, reader.Read(sibling, v.RecordSize));
                        // A plausible reference may point at a record from another clone,
                        // a deallocated extension, or ordinary carved data. Validate the full
                        // reference, the base record link, and the record flags.
                        if (NtReference(other) != target || BitConverter.ToUInt64(other, 32) != reference ||
                            (U16(other, 22) & 3) != (U16(child, 22) & 3))
                            throw new InvalidDataException();
                        standard = NtAttributes(other);
                        // Each record is parsed once; later entries pointing to the same record
                        // reuse its attribute list.
                        records[target] = standard;
                    }
                    // The entry must match exactly one attribute in the target record by type,
                    // name, id and starting VCN.
                    Func<NtAttribute, bool> same = a => a.Type == type && a.Name == attrName && a.Id == id && a.Low == low;
                    var found = standard.Where(same).ToList();
                    if (found.Count != 1) throw new InvalidDataException();
                    if (type == 0x80) parts.Add(found[0]); else names.Add(found[0]);
                }
                offset += length;
            }
            // Every unnamed data attribute found in any loaded record must be one that the list
            // pointed to. This stops an unlisted fragment from being left out of the file.
            if (records.Values.SelectMany(x => x).Any(a => a.Type == 0x80 && a.Name == "" && !parts.Contains(a)))
                throw new InvalidDataException();
            if (parts.Count == 0 || names.Count == 0) throw new InvalidDataException();
            // The first name is kept unless it is a DOS-namespace (2) name, in which case a later
            // non-DOS name replaces it.
            string name = null; ulong parent = 0; int priority = -1;
            foreach (var candidate in names)
            {
                if (candidate.Nonresident) throw new InvalidDataException();
                byte[] value = SmallNtValue(v, candidate);
                // A file name value holds the parent reference at offset 0, the name length in
                // characters at 64 and the namespace at 65. The name itself starts at 66.
                if (value.Length < 66 || value[64] * 2 + 66 > value.Length || value[65] > 3) throw new InvalidDataException();
                if (name == null || (priority == 2 && value[65] != 2))
                { name = Encoding.Unicode.GetString(value, 66, value[64] * 2); parent = BitConverter.ToUInt64(value, 0); priority = value[65]; }
            }
            // Names that NameOK rejects, or that start with '$', are skipped silently.
            if (!NameOK(name) || name.StartsWith("$")) return;
            foreach (var a in parts) DecodeNtAttribute(v, a);
            // Fragments are sorted by starting VCN so that their runs join in file order.
            parts = parts.OrderBy(a => a.Low).ToList();
            NtAttribute f = parts[0]; List<Extent> logical = null; byte[] whole = null;
            if (!f.Nonresident) { if (parts.Count != 1) throw new InvalidDataException(); whole = f.Value; }
            else
            {
                long expected = 0; logical = new List<Extent>();
                foreach (var p in parts)
                {
                    // Each fragment must start at the VCN right after the previous one, share the
                    // first fragment's flags and be nonresident. For example, a fragment with VCNs
                    // 0 to 9 must be followed by one starting at 10.
                    if (!p.Nonresident || p.Low != expected || p.Flags != f.Flags) throw new InvalidDataException();
                    expected = checked(p.High + 1); logical.AddRange(p.Runs);
                }
                // The size taken from the VCN-0 fragment must fit in the clusters that the
                // fragments cover.
                if (f.Length > checked(expected * v.Cluster)) throw new InvalidDataException();
                // Physical runs that are not sparse may not overlap on disk, whatever their file
                // order.
                var nonsparse = logical.Where(r => !r.Zero).OrderBy(r => r.Offset).ToList();
                for (int i = 1; i < nonsparse.Count; i++)
                    if (nonsparse[i - 1].Offset + nonsparse[i - 1].Length > nonsparse[i].Offset) throw new InvalidDataException();
            }
            // The recovery key combines the volume start, the reference and the name. The folder
            // comes from the chosen name's parent reference.
            Save(name, "NTFS / " + name + " (linked records)", "Linked NTFS records · check contents",
                f.Length, logical, whole, "nt-linked:" + v.Start + ":" + reference + ":" + name, FolderKey(v, parent),
                Prefix(v), "Linked records", 0);
        }

        /// <summary>
        /// Splits [start, end) into consecutive big-endian size-and-type boxes. A size of 1 means a
        /// 64-bit size follows the type. A size of 0 fails the minimum check, as does any box that
        /// runs past 'end'. At most 10000 atoms are read.
        /// </summary>
        private static List<Atom> Atoms(byte[] data, int start, int end)
        {
            var atoms = new List<Atom>(); int i = start;
            while (i < end)
            {
                if (i > end - 8 || atoms.Count >= 10000) throw new InvalidDataException();
                long size = BE32(data, i); int min = 8;
                if (size == 1)
                {
                    if (i > end - 16) throw new InvalidDataException();
                    size = BE64(data, i + 8); min = 16;
                }
                if (size < min || size > end - i) throw new InvalidDataException();
                atoms.Add(new Atom { At = i, Body = i + min, End = i + (int)size, Type = Ascii(data, i + 4, 4) });
                i += (int)size;
            }
            return atoms;
        }

        /// <summary>
        /// Throws unless exactly one atom of the given type is present.
        /// </summary>
        private static Atom One(List<Atom> atoms, string type)
        {
            var found = atoms.Where(a => a.Type == type).ToList();
            if (found.Count != 1) throw new InvalidDataException(); return found[0];
        }

        /// <summary>
        /// Returns the children of the single atom of the given type.
        /// </summary>
        private static List<Atom> Inside(byte[] data, List<Atom> atoms, string type)
        {
            Atom a = One(atoms, type); return Atoms(data, a.Body, a.End);
        }

        private static void RequireSize(Atom a, int bytes) { if (a.End - a.Body < bytes) throw new InvalidDataException(); }

        // Deep metadata inspection is useful, but a damaged moov atom must not become an
        // unbounded recovery task: the atom is limited to 16 MB, at most 16 tracks are read,
        // and each sample table is limited to one million entries.
        private MovieInfo ReadMovie(long at)
        {
            // Returns null for anything that is not a moov atom of 16 bytes to 16 MiB that fits
            // inside the image. Structural failures deeper in the parse throw instead.
            if (at > reader.Length - 8) return null;
            byte[] head = reader.Read(at, 8); uint size = BE32(head, 0);
            if (size < 16 || size > 16777216 || size > reader.Length - at || Ascii(head, 4, 4) != "moov") return null;
            byte[] data = reader.Read(at, (int)size);
            var atoms = Atoms(data, 8, data.Length); One(atoms, "mvhd");
            var info = new MovieInfo { At = at, Size = data.Length };
            foreach (Atom trak in atoms.Where(a => a.Type == "trak"))
            {
                token.ThrowIfCancellationRequested();
                if (info.Tracks.Count >= 16) return null;
                // Descends trak, mdia, minf and stbl, needing exactly one of each on the way down.
                var media = Inside(data, Inside(data, Inside(data, Atoms(data, trak.Body, trak.End), "mdia"), "minf"), "stbl");
                Atom stsd = One(media, "stsd"); Atom stsz = One(media, "stsz"); Atom stsc = One(media, "stsc");
                Atom stts = One(media, "stts");
                RequireSize(stsd, 16); RequireSize(stsz, 12); RequireSize(stsc, 8); RequireSize(stts, 8);
                // The version and flags of each table must be zero, and the description table must
                // hold exactly one sample entry.
                if (BE32(data, stsd.Body) != 0 || BE32(data, stsd.Body + 4) != 1 || BE32(data, stsz.Body) != 0 ||
                    BE32(data, stsc.Body) != 0 || BE32(data, stts.Body) != 0) return null;
                // SingleOrDefault throws InvalidOperationException when there is more than one
                // child; RecoverVideos catches that.
                Atom entry = Atoms(data, stsd.Body + 8, stsd.End).SingleOrDefault(); if (entry == null) return null;
                var track = new MovieTrack { Codec = entry.Type, FixedSize = BE32(data, stsz.Body + 4), Samples = BE32(data, stsz.Body + 8) };
                if (track.Samples == 0 || track.Samples > 1000000 || track.FixedSize > MaxProbeBytes) return null;
                if (track.FixedSize == 0)
                {
                    // With a fixed sample size of 0, the table must hold exactly one 4-byte size
                    // per sample after its 12-byte header. A zero-sized sample rejects the track.
                    if (stsz.End - stsz.Body != (long)(12 + track.Samples * 4UL)) return null;
                    track.Sizes = new uint[track.Samples];
                    for (int i = 0; i < track.Sizes.Length; i++) { track.Sizes[i] = BE32(data, stsz.Body + 12 + i * 4); if (track.Sizes[i] == 0) return null; }
                }
                else if (stsz.End - stsz.Body != 12) return null;

                uint sttsRuns = BE32(data, stts.Body + 4);
                // Time-to-sample runs are pairs of sample count and delta. Their counts must add
                // up to the sample count, and no delta may be zero.
                if (sttsRuns > 1000000 || stts.End - stts.Body != (long)(8 + sttsRuns * 8UL)) return null;
                long durationSamples = 0;
                for (int i = 0; i < sttsRuns; i++)
                {
                    durationSamples += BE32(data, stts.Body + 8 + i * 8);
                    if (BE32(data, stts.Body + 12 + i * 8) == 0) return null;
                }
                if (durationSamples != track.Samples) return null;

                var offsetAtoms = media.Where(a => a.Type == "stco" || a.Type == "co64").ToList(); if (offsetAtoms.Count != 1) return null;
                // Exactly one chunk-offset table is allowed; stco uses 32-bit offsets and co64
                // uses 64-bit offsets.
                Atom co = offsetAtoms[0]; int offsetSize = co.Type == "stco" ? 4 : 8; RequireSize(co, 8);
                uint chunks = BE32(data, co.Body + 4);
                if (BE32(data, co.Body) != 0 || chunks == 0 || chunks > 1000000 || co.End - co.Body != 8 + chunks * offsetSize) return null;
                track.Offsets = new long[chunks];
                for (int i = 0; i < chunks; i++) track.Offsets[i] = offsetSize == 4 ? BE32(data, co.Body + 8 + i * 4) : BE64(data, co.Body + 8 + i * 8);

                uint stscRuns = BE32(data, stsc.Body + 4);
                // Sample-to-chunk runs start at chunk 1 and their first-chunk numbers increase
                // strictly. Each run has a nonzero sample count and uses description 1.
                if (stscRuns == 0 || stscRuns > chunks || stsc.End - stsc.Body != (long)(8 + stscRuns * 12UL)) return null;
                track.Chunks = new uint[stscRuns][];
                for (int i = 0; i < stscRuns; i++)
                {
                    int r = stsc.Body + 8 + i * 12;
                    uint first = BE32(data, r), count = BE32(data, r + 4), desc = BE32(data, r + 8);
                    if (first == 0 || first > chunks || (i == 0 ? first != 1 : first <= track.Chunks[i - 1][0]) ||
                        count == 0 || count > track.Samples || desc != 1) return null;
                    track.Chunks[i] = new[] { first, count };
                }

                bool h264 = track.Codec == "avc1" || track.Codec == "avc3";
                bool hevc = track.Codec == "hvc1" || track.Codec == "hev1";
                if (h264 || hevc)
                {
                    // In a visual sample entry, child boxes begin 86 bytes from the entry start.
                    if (entry.End - entry.At < 86) return null;
                    Atom config = One(Atoms(data, entry.At + 86, entry.End), h264 ? "avcC" : "hvcC");
                    RequireSize(config, h264 ? 5 : 22);
                    if (data[config.Body] != 1) return null;
                    // NAL length prefix size is the low two bits plus one, taken from byte 4 of
                    // avcC or byte 21 of hvcC. It gives 1 to 4 bytes.
                    track.NalBytes = (data[config.Body + (h264 ? 4 : 21)] & 3) + 1;
                }
                else if (track.Codec != "jpeg" && track.Codec != "mp4a" && track.Codec != "sowt" &&
                    track.Codec != "twos" && track.Codec != "alac") return null;
                info.Tracks.Add(track);
            }
            return info.Tracks.Count > 0 ? info : null;
        }

        // Samples must be sequential and lie inside the media data. Encoded samples must
        // contain length-prefixed NAL units and at least one real video coding slice, not
        // merely metadata that looks like a box.
        private bool MovieSamples(long fileAt, long dataStart, long dataEnd, MovieInfo info)
        {
            // Wraps a single contiguous media range as one extent.
            return MovieSamples(fileAt, new List<Extent> { new Extent { Offset = dataStart,
                Length = dataEnd - dataStart } }, info);
        }

        /// <summary>
        /// Walks every chunk of every track in order and checks that its samples fit inside the
        /// media extent holding the chunk start. Samples are read back-to-back from the chunk
        /// offset, and chunk offsets are added to fileAt. Returns true only if at least one H.264,
        /// HEVC or JPEG sample passed a content check.
        /// </summary>
        private bool MovieSamples(long fileAt, List<Extent> media, MovieInfo info)
        {
            bool content = false;
            long total = 0;
            var extents = new List<Extent>();
            foreach (MovieTrack track in info.Tracks)
            {
                int chunkIndex = 0; long sample = 0;
                for (int c = 0; c < track.Offsets.Length; c++)
                {
                    // Before each chunk, chunkIndex moves to the last sample-to-chunk run whose
                    // 1-based first chunk is at most c+1. For example, with runs [1,3] and [4,2],
                    // chunks 1 to 3 hold 3 samples each and later chunks hold 2.
                    token.ThrowIfCancellationRequested();
                    while (chunkIndex + 1 < track.Chunks.Length && track.Chunks[chunkIndex + 1][0] <= c + 1) chunkIndex++;
                    long pos = track.Offsets[c], chunkStart = pos; uint count = track.Chunks[chunkIndex][1];
                    Extent media0 = media.FirstOrDefault(r => pos >= r.Offset && pos < r.Offset + r.Length);
                    if (count > track.Samples - sample || media0 == null) return false;
                    for (int s = 0; s < count; s++)
                    {
                        uint size = track.FixedSize != 0 ? track.FixedSize : track.Sizes[(int)sample];
                        // The byte total is summed over all tracks and is capped at MaxProbeBytes.
                        if (size > media0.Offset + media0.Length - pos || (total += size) > MaxProbeBytes) return false;
                        if (track.NalBytes > 0)
                        {
                            long local = 0;
                            ProbeBytes sampleBytes = new ProbeBytes(reader, fileAt + pos, size);
                            bool slice = false;
                            while (local < size)
                            {
                                token.ThrowIfCancellationRequested();
                                if (track.NalBytes > size - local) return false;
                                long length = 0;
                                // Reads the big-endian NAL length prefix, which must leave a
                                // non-empty NAL inside the sample.
                                for (int i = 0; i < track.NalBytes; i++) length = length * 256 + sampleBytes.Byte(local++);
                                if (length < 1 || length > size - local) return false;
                                byte nal = sampleBytes.Byte(local);
                                // The forbidden zero bit must be clear.
                                if ((nal & 0x80) != 0) return false;
                                if (track.Codec == "avc1" || track.Codec == "avc3")
                                {
                                    int type = nal & 31; if (type < 1 || type > 23) return false;
                                    if (type <= 5) slice = true; // coded slice types
                                }
                                else
                                {
                                    // HEVC needs a two-byte header whose temporal-id field is
                                    // nonzero. Types 0 to 31 count as coded slices.
                                    if (length < 2 || (sampleBytes.Byte(local + 1) & 7) == 0) return false;
                                    int type = (nal >> 1) & 63; if (type <= 31) slice = true;
                                }
                                local += length;
                            }
                            if (!slice) return false; content = true;
                        }
                        else if (track.Codec == "jpeg")
                        {
                            // A JPEG sample must be a complete image of exactly the sample's size.
                            ContentHit jpeg = Jpeg(fileAt + pos, size); if (jpeg == null || jpeg.Length != size) return false;
                            content = true;
                        }
                        pos += size; sample++;
                    }
                    extents.Add(new Extent { Offset = chunkStart, Length = pos - chunkStart });
                }
                // Every sample declared in the size table must have been consumed by the chunks.
                if (sample != track.Samples) return false;
            }
            long last = -1;
            // Chunks from all tracks, sorted by offset, may not overlap.
            foreach (Extent extent in extents.OrderBy(x => x.Offset))
            {
                if (extent.Offset < last) return false;
                last = extent.Offset + extent.Length;
            }
            return content;
        }

        /// <summary>
        /// Each call counts one matching attempt. Past 50,000 it throws an IOException, which
        /// RecoverVideos does not catch, so the whole video search stops.
        /// </summary>
        private void ComparisonBudget()
        {
            token.ThrowIfCancellationRequested();
            // A disk image can contain millions of candidate bytes; keep the
            // video verifier finite. Earlier results remain.
            if (++videoComparisons > 50000)
                throw new IOException("The video search reached its 50,000 matching-attempt limit. Earlier results remain available.");
        }

        /// <summary>
        /// Each candidate is tried on its own, and format or overflow errors only drop that
        /// candidate. Movie metadata is collected before any movie start is tried, so RecoverMovie
        /// sees every moov atom that parsed.
        /// </summary>
        private void RecoverVideos()
        {
            foreach (long start in aviStarts)
            {
                try { RecoverAvi(start); } catch (InvalidDataException) { } catch (OverflowException) { }
            }
            List<MovieInfo> metadata = new List<MovieInfo>();
            foreach (long start in movieMetadata)
            {
                try { MovieInfo info = ReadMovie(start); if (info != null) metadata.Add(info); }
                catch (InvalidDataException) { } catch (OverflowException) { } catch (InvalidOperationException) { }
            }
            foreach (long start in movieStarts)
            {
                try { RecoverMovie(start, metadata); } catch (InvalidDataException) { } catch (OverflowException) { }
            }
        }
    }
}
