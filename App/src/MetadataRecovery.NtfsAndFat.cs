/*
 * Recovers file and folder metadata from raw NTFS file records and FAT directory entries, rebuilds
 * NTFS compressed file contents, and re-checks the structure of a recovered file. NtfsRecord
 * validates one record, then registers it as a folder, defers it as an unnamed record, counts it
 * as unsupported, or passes its name, size and data runs to Save. ScanFat queues the root and any
 * cluster that starts with "." and ".." entries; DrainFatDirs follows each queued cluster's chain
 * and hands the bytes to FatDirectory, which queues subdirectories and saves or defers files,
 * using FatLongName for long names. WriteCompressed reads compression units and decodes them
 * through DecodeLzntUnit and LzntChunkLength. The shared collections (locations, folders,
 * unnamedReferences, unnamedNtRecords, oldFatFiles) and result counters carry state between these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Text;
using System.Threading;

namespace AlleZa
{
    public sealed partial class MetadataRecovery
    {
        /// <summary>
        /// b is fixed up in place and then parsed; recordAt is kept only when an unnamed record is
        /// deferred, salvageMethod picks the note and method text passed to Save, hint supplies a
        /// name and parent when the record has no file name attribute, and deferUnnamed set to
        /// false stops the record from being queued again.
        /// </summary>
        void NtfsRecord(Volume v, byte[] b, long recordAt, string salvageMethod = null,
            JournalHint hint = null, bool deferUnnamed = true)
        {
            // The update sequence count must be one more than the number of 512-byte sectors, so a
            // 1024-byte record needs 3, and the array must end before byte 510 of the first
            // sector.
            int usa = U16(b, 4), usc = U16(b, 6);
            if (usc != b.Length / 512 + 1 || usa < 8 || usa + usc * 2 > 510)
                throw new InvalidDataException();
            // The last two bytes of each sector must hold the sequence number stored at usa and
            // are replaced by the saved originals; for i = 1 the bytes at 510 and 511 come from
            // usa + 2 and usa + 3.
            for (int i = 1; i < usc; i++)
            {
                int at = i * 512 - 2;
                if (U16(b, at) != U16(b, usa)) throw new InvalidDataException();
                b[at] = b[usa + i * 2]; b[at + 1] = b[usa + i * 2 + 1];
            }
            // used is the in-use size, off the first attribute offset, and flags bit 1 marks an
            // in-use record while bit 2 marks a directory, as tested below.
            int used = checked((int)U32(b, 24));
            int off = U16(b, 20);
            ushort flags = U16(b, 22);
            // Any flag bit besides those two, or an allocated size at offset 28 that differs from
            // the buffer length, rejects the record.
            if (used > b.Length || used < 48 || off < 48 || (off % 8) != 0 || usa < 42 ||
                usa + usc * 2 > off || (flags & ~(1 | 2)) != 0 || U32(b, 28) != b.Length)
                throw new InvalidDataException();
            // A nonzero base reference at offset 32 marks an extension record, which is dropped
            // without registering anything.
            if (BitConverter.ToUInt64(b, 32) != 0) return; // attribute list/extension: do not guess
            string name = null;
            int ns = -1;
            long dataLen = -1;
            byte[] resident = null;
            List<Extent> runs = null;
            ulong parent = 0;
            int compressionUnit = 0;
            bool extended = false;
            // The walk needs 4 bytes for a type and stops at the 0xffffffff end marker; any other
            // exit is caught after the loop.
            while (off <= used - 4)
            {
                uint type = U32(b, off);
                if (type == 0xffffffff) break;
                if (off > used - 24) throw new InvalidDataException();
                int length = checked((int)U32(b, off + 4));
                // Byte 8 is the non-resident flag, so only 0 or 1 is valid; every length must be a
                // multiple of 8 and stay inside the used size.
                if (length < 24 || (length % 8) != 0 || length > used - off || b[off + 8] > 1)
                    throw new InvalidDataException();
                // Type 0x20 is an attribute list, so the file's attributes may live elsewhere and
                // the record is treated as incomplete.
                if (type == 0x20) extended = true;
                if (type == 0x30 && b[off + 8] == 0)
                {
                    // The resident file name value holds the parent reference at 0, the name
                    // length in characters at 64, the namespace at 65 and UTF-16 text from 66.
                    int valueOffset = U16(b, off + 20); int valueLength = checked((int)U32(b, off + 16));
                    if (valueOffset < 24 || valueLength < 66 || valueOffset > length - valueLength)
                        throw new InvalidDataException();
                    int chars = b[off + valueOffset + 64], nameNs = b[off + valueOffset + 65];
                    if (chars * 2 + 66 > valueLength || nameNs > 3) throw new InvalidDataException();
                    // The first name is kept unless it is namespace 2, DOS-only, and a later name
                    // is from another namespace.
                    if (name == null || (ns == 2 && nameNs != 2)) // prefer the long name over DOS 8.3
                    { name = Encoding.Unicode.GetString(b, off + valueOffset + 66, chars * 2); ns = nameNs; parent = BitConverter.ToUInt64(b, off + valueOffset); }
                }
                // Type 0x80 with a name length of zero is the unnamed data stream; a second one
                // marks the record extended.
                if (type == 0x80 && b[off + 9] == 0)
                {
                    if (dataLen >= 0) extended = true; // multiple unnamed data streams
                    // A low byte of 1 means compressed; any flag bits outside 0x8001 mark the
                    // record extended.
                    ushort flags80 = U16(b, off + 12);
                    bool compressed = (flags80 & 0xff) == 1;
                    if ((flags80 & ~0x8001) != 0) extended = true;
                    // Resident contents are copied out whole, and dataLen becomes the value
                    // length.
                    if (b[off + 8] == 0)
                    {
                        if (compressed) extended = true;
                        int valueOffset = U16(b, off + 20); dataLen = U32(b, off + 16);
                        if (valueOffset < 24 || dataLen > length - valueOffset) throw new InvalidDataException();
                        resident = new byte[(int)dataLen];
                        Buffer.BlockCopy(b, off + valueOffset, resident, 0, resident.Length);
                    }
                    else
                    {
                        // A starting VCN other than zero means this attribute describes only part
                        // of the stream, so the record is marked extended and the attribute is
                        // skipped.
                        if (length < 64 || U64(b, off + 16) != 0) { extended = true; off += length; continue; }
                        int runOffset = U16(b, off + 34);
                        // The exponent at offset 34 must be 4, giving 16 clusters per unit; with
                        // 4096-byte clusters the unit is 65536 bytes.
                        if (compressed)
                        {
                            // Only default 4 KB x 16 NTFS compression is understood.
                            if (length < 72 || runOffset != 4 || v.Cluster > 4096) { extended = true; off += length; continue; }
                            compressionUnit = checked(v.Cluster * 16);
                        }
                        else if (runOffset != 0) { extended = true; off += length; continue; }
                        // Offsets 48, 56, 24 and 32 hold the data size, allocated size, last VCN
                        // and mapping pairs offset.
                        dataLen = U64(b, off + 48); long alloc = U64(b, off + 56);
                        long last = U64(b, off + 24);
                        int data = U16(b, off + 32);
                        if (data < (compressed ? 72 : 64) || data >= length || alloc != dataLen)
                        { extended = true; off += length; continue; }
                        runs = new List<Extent>();
                        long lcn = 0, clusters = 0;
                        int p = off + data; bool terminator = false;
                        // Each mapping pair starts with a byte whose low nibble counts length
                        // bytes and high nibble counts offset bytes; for example, 0x21 followed by
                        // 10 00 04 is 16 clusters at an LCN 0x400 beyond the previous run.
                        while (p < off + length)
                        {
                            int head = b[p++];
                            if (head == 0) { terminator = true; break; }
                            int lenSize = head & 15, offSize = head >> 4;
                            if (lenSize < 1 || lenSize > 8 || offSize > 8 || p + lenSize + offSize > off + length)
                                throw new InvalidDataException();
                            ulong run = 0;
                            for (int i = 0; i < lenSize; i++) run |= (ulong)b[p++] << (8 * i);
                            if (run == 0 || run > (ulong)v.Clusters) throw new InvalidDataException();
                            long delta = 0;
                            if (offSize > 0)
                            {
                                for (int i = 0; i < offSize; i++) delta |= (long)b[p++] << (8 * i);
                                // Offsets are signed little-endian deltas, so with two bytes 00 FF
                                // the top bit of the last byte sign-extends 0xFF00 to -256.
                                if (offSize < 8 && (b[p - 1] & 0x80) != 0) delta |= -1L << (offSize * 8);
                                lcn = checked(lcn + delta);
                                if (lcn < 0 || lcn > v.Clusters - (long)run) throw new InvalidDataException();
                            }
                            // A pair with no offset bytes is a sparse run: the LCN stays put and
                            // the extent is flagged Zero.
                            clusters = checked(clusters + (long)run);
                            runs.Add(new Extent { Offset = checked(v.Start + lcn * v.Cluster), Length = checked((long)run * v.Cluster),
                                                  Zero = offSize == 0 });
                        }
                        // The list must end with a zero byte, cover exactly last VCN + 1 clusters,
                        // and hold at least dataLen bytes.
                        if (!terminator || clusters != last + 1 || dataLen > checked(clusters * v.Cluster))
                            throw new InvalidDataException();
                    }
                }
                off += length;
            }
            // A loop that ran out of space without meeting the end marker leaves off past used -
            // 4.
            if (off > used - 4) throw new InvalidDataException(); // unterminated/truncated attribute chain
            if (name == "$UsnJrnl") ObserveJournal(b);
            if (name == "$LogFile") ObserveNtLog(b);
            if (name == null && hint != null) { name = hint.Name; parent = hint.Parent; }
            // Unnamed records that are directories or carry data are deferred in thorough mode, up
            // to 100000; a repeated reference re-reads the first copy and marks the reference
            // ambiguous if the fixed-up bytes differ.
            if (name == null && thorough && deferUnnamed && !extended &&
                ((flags & 2) != 0 || dataLen >= 0) && unnamedNtRecords.Count < 100000)
            {
                ulong reference = NtReference(b);
                long existing;
                if (unnamedReferences.TryGetValue(reference, out existing))
                {
                    byte[] old = FixedNtRecord(v, reader.Read(existing, v.RecordSize));
                    if (!old.SequenceEqual(b)) ambiguousUnnamed.Add(reference);
                }
                else
                {
                    unnamedReferences[reference] = recordAt;
                    unnamedNtRecords.Add(recordAt);
                }
            }
            else if (name == null && thorough && deferUnnamed && !extended && unnamedNtRecords.Count >= 100000 &&
                ((flags & 2) != 0 || dataLen >= 0) && !unnamedLimitReported)
            {
                log.WriteLine("Unnamed NTFS record limit reached; later unnamed records skipped.");
                unnamedLimitReported = true;
            }

            // The folder reference packs the sequence number from offset 16 into the top 16 bits
            // over the record number from offset 44; record 5 is treated as the root, and folders
            // always return here instead of being saved.
            if ((flags & 2) != 0) // folder
            {
                ulong reference = (ulong)U16(b, 16) << 48 | U32(b, 44);
                bool root = U32(b, 44) == 5;
                if (root || NameOK(name))
                    RegisterFolder(FolderKey(v, reference), new FolderNode { Root = root, Name = name,
                        Parent = FolderKey(v, parent) });
                return;
            }
            // Names beginning with "$" are skipped as metadata files.
            if (name == null || name.StartsWith("$") || !NameOK(name)) return;
            if (extended) { result.Unsupported++; return; } // uncertain complete unit

            // added is compared with locations.Count afterwards to tell whether Save appended a
            // location.
            int added = locations.Count;
            // The key combines volume start, record number, sequence number and name; the method
            // defaults to "Compressed NTFS" when a compression unit was found.
            Save(name, "NTFS / " + name + " (folder unknown)",
                salvageMethod == "NTFS log metadata" ? "Historical committed log snapshot · verify original version and contents" :
                salvageMethod == "Damaged NTFS record" ? "Intact attributes from damaged metadata · verify contents" :
                salvageMethod == "Journal metadata" ? "Name/folder from deletion journal · verify contents" :
                ((flags & 1) == 0 ? "Deleted record" : "Surviving record") + " · check contents",
                dataLen, runs, resident, "nt:" + v.Start + ":" + U32(b, 44) + ":" +
                    U16(b, 16) + ":" + name, FolderKey(v, parent), Prefix(v),
                salvageMethod ?? (compressionUnit == 0 ? "File records" : "Compressed NTFS"), compressionUnit);
            // A deleted record with a link count at offset 18 of at most one maps the new
            // location's Directory to this record's reference.
            if ((flags & 1) == 0 && U16(b, 18) <= 1 && locations.Count > added)
                ntLocationReferences[locations[locations.Count - 1].Directory] = NtReference(b);
        }

        /// <summary>
        /// FAT32 keeps the root in a cluster that is queued like any other directory; FAT12 and
        /// FAT16 read a fixed root area at v.Root and use folder key 0.
        /// </summary>
        void ScanFat(Volume v)
        {
            oldFatFiles.Clear();
            var seenDirs = new HashSet<long>();
            var dirs = new Queue<long>();
            long rootCluster = v.Bits == 32 ? v.Root : 0;
            folders[FolderKey(v, (ulong)rootCluster)] = new FolderNode { Root = true };
            if (v.Bits != 32)
                FatDirectory(v, reader.Read(v.Root, (int)v.RootLength), v.Kind + " root", dirs, rootCluster);
            else dirs.Enqueue(v.Root);
            // The data area is read in 4 MB blocks and probed at each cluster step, so a match at
            // data + 8192 with 4096-byte clusters is cluster 8192 / 4096 + 2 = 4.
            for (long a = v.Data; a < v.Data + v.Clusters * v.Cluster; a += 4L << 20)
            {
                Update(a - v.Start, "Searching FAT directory records");
                byte[] b = reader.Read(a, (int)Math.Min(4L << 20, v.Data + v.Clusters * v.Cluster - a));
                for (int i = 0; i + 64 <= b.Length; i += v.Cluster)
                {
                    // Self and parent directory records identify directory clusters.
                    if (b[i] == 46 && b[i + 1] == 32 && b[i + 11] == 16 && b[i + 32] == 46 &&
                        b[i + 33] == 46 && b[i + 43] == 16)
                        dirs.Enqueue((a + i - v.Data) / v.Cluster + 2);
                }
                // Draining after each block keeps the queue from growing with the whole volume.
                DrainFatDirs(v, dirs, seenDirs);
            }
            // Directories queued by the last block are drained before deferred old FAT candidates
            // are handled.
            DrainFatDirs(v, dirs, seenDirs);
            FinishOldFat(v);
        }

        /// <summary>
        /// seenDirs ensures each start cluster is parsed once; entries that FatDirectory queues
        /// during parsing are taken by this same loop.
        /// </summary>
        void DrainFatDirs(Volume v, Queue<long> queue, HashSet<long> seenDirs)
        {
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                long cluster = queue.Dequeue();
                if (cluster < 2 || cluster >= v.Clusters + 2 || !seenDirs.Add(cluster)) continue;
                using (var copy = new MemoryStream())
                {
                    // chainSeen stops a looping cluster chain, and a directory is read to at most
                    // 32 MB.
                    long current = cluster; var chainSeen = new HashSet<long>();
                    while (current >= 2 && current < v.Clusters + 2 && chainSeen.Add(current) &&
                           copy.Length + v.Cluster <= 32 << 20)
                    {
                        byte[] b = reader.Read(ClusterAt(v, current), v.Cluster);
                        copy.Write(b, 0, b.Length);
                        current = Next(v, current);
                        if (Eof(v, current)) break;
                    }
                    FatDirectory(v, copy.ToArray(), v.Kind + " directory cluster " + cluster, queue, cluster);
                }
            }
        }

        /// <summary>
        /// LFN entries gather until a short entry consumes them; a zero first byte discards them
        /// and scanning continues past it, and more than 20 pending entries restart the list.
        /// </summary>
        void FatDirectory(Volume v, byte[] b, string location, Queue<long> directories, long directoryCluster)
        {
            var lfn = new List<byte[]>();
            for (int i = 0; i + 32 <= b.Length; i += 32)
            {
                token.ThrowIfCancellationRequested();
                byte first = b[i], attr = b[i + 11];
                if (first == 0) { lfn.Clear(); continue; }
                if (attr == 0x0f) { if (lfn.Count >= 20) lfn.Clear(); var e = new byte[32]; Buffer.BlockCopy(b, i, e, 0, 32); lfn.Add(e); continue; }
                var entries = lfn.ToArray(); lfn.Clear();
                // Mask 0xc8 rejects volume labels and entries with either top attribute bit; names
                // starting with "." are the self and parent entries.
                if ((attr & 0xc8) != 0 || first == 46) continue;
                bool deleted = first == 0xe5;
                byte[] sb = new byte[11]; Buffer.BlockCopy(b, i, sb, 0, 11);
                // The deleted marker byte is excluded from the character check; control
                // characters, DEL and the listed punctuation reject the entry.
                if (sb.Skip(deleted ? 1 : 0).Any(x => x < 32 || x == 127 || "\"*+,/:;<=>?[\\]|".IndexOf((char)x) >= 0))
                    continue;
                string s8 = Encoding.GetEncoding(437).GetString(sb, 0, 8).TrimEnd(' ');
                string ext = Encoding.GetEncoding(437).GetString(sb, 8, 3).TrimEnd(' ');
                // A deleted short name has lost its first character, which is shown as "_".
                if (deleted && s8.Length > 0) s8 = "_" + s8.Substring(1);
                string name = s8 + (ext.Length == 0 ? "" : "." + ext);
                string recovered = FatLongName(entries, sb, deleted);
                if (recovered != null) name = recovered;
                if (!NameOK(name)) continue;
                // The low word of the start cluster is at 26 and, on FAT32, twelve bits of the
                // high word at 20 are added; high 0x0001 and low 0x0002 give 0x10002.
                long cluster = U16(b, i + 26);
                if (v.Bits == 32) cluster |= (long)(U16(b, i + 20) & 0x0fff) << 16;
                if ((attr & 16) != 0)
                {
                    // Subdirectories pointing back at the current directory, at the FAT32 root or
                    // below cluster 2 are neither queued nor registered.
                    if (cluster >= 2 && cluster != directoryCluster && (v.Bits != 32 || cluster != v.Root))
                    {
                        directories.Enqueue(cluster);
                        RegisterFolder(FolderKey(v, (ulong)cluster), new FolderNode { Name = name, Parent = FolderKey(v, (ulong)directoryCluster) });
                    }
                }
                else
                {
                    long len = U32(b, i + 28);
                    // A zero size or one larger than the volume skips the entry.
                    if (len > v.Length || len == 0) continue;
                    try
                    {
                        bool fromBackupTable = false;
                        List<Extent> runs = null;
                        try { runs = FatFileChain(v, cluster, len, out fromBackupTable); }
                        catch (InvalidDataException) { }
                        // When the chain cannot be followed, thorough mode defers files of these
                        // types and larger than one cluster as old FAT candidates, deduplicated by
                        // key and capped at 1000, instead of saving them.
                        if (runs == null && thorough && len > v.Cluster && oldFatFiles.Count < 1000 &&
                            new[] { ".png", ".zip", ".docx", ".xlsx", ".pptx" }
                                .Contains(Path.GetExtension(name).ToLowerInvariant()))
                        {
                            string oldKey = "fat:" + v.Start + ":" + cluster + ":" + len + ":" + name;
                            if (!oldFatFiles.Any(x => x.Key == oldKey))
                                oldFatFiles.Add(new OldFatFile { Name = name,
                                    Location = location + " / " + name, Cluster = cluster,
                                    Length = len, Key = oldKey, Parent = FolderKey(v, (ulong)directoryCluster) });
                            continue;
                        }
                        Save(name, location + " / " + name + " (folder unknown)", (deleted ? "Deleted record" : "Surviving record") + " · check contents",
                            len, runs, null, "fat:" + v.Start + ":" + cluster + ":" + len + ":" + name,
                            FolderKey(v, (ulong)directoryCluster), Prefix(v),
                            fromBackupTable ? "Backup file table" : "File records", 0);
                    }
                    catch (InvalidDataException) { result.Rejected++; }
                    catch (OverflowException) { result.Rejected++; }
                }
            }
        }

        /// <summary>
        /// The checksum rotates the running byte right by one and adds each of the 11 short-name
        /// bytes; live entries must match it and the first stored entry must carry the 0x40
        /// last-entry flag with the entry count.
        /// </summary>
        static string FatLongName(byte[][] entries, byte[] shortName, bool deleted)
        {
            if (entries.Length == 0 || entries.Length > 20) return null;
            byte checksum = entries[0][13];
            if (!deleted)
            {
                byte actual = 0;
                foreach (byte x in shortName)
                    actual = (byte)(((actual & 1) == 0 ? 0 : 0x80) + (actual >> 1) + x);
                if (actual != checksum || entries[0][0] != (entries.Length | 0x40)) return null;
            }
            else
            {
                // A deleted short name loses its first byte; accept any first byte that matches the checksum.
                bool found = false;
                // Starting value at candidate equals having already summed a first byte of that
                // value, since the first step from zero yields the byte itself; the loop stops at
                // the first matching candidate.
                for (int candidate = 1; candidate < 256 && !found; candidate++)
                {
                    byte value = (byte)candidate;
                    for (int j = 1; j < 11; j++)
                        value = (byte)(((value & 1) == 0 ? 0 : 0x80) + (value >> 1) + shortName[j]);
                    found = value == checksum;
                }
                if (!found) return null;
            }
            var chars = new StringBuilder();
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                byte[] e = entries[i];
                // Entries are read backwards, so the one stored just before the short entry is
                // order 1; deleted entries carry 0xE5 where the order would be.
                int order = entries.Length - i;
                if (e[13] != checksum || e[12] != 0 || U16(e, 26) != 0 ||
                    (deleted ? e[0] != 0xe5 : (e[0] & 31) != order)) return null;
                // Each entry holds 13 UTF-16 characters at these offsets; the name ends at the
                // first NUL and trailing 0xFFFF padding is trimmed.
                foreach (int off in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
                    chars.Append((char)U16(e, off));
            }
            string name = chars.ToString().Split('\0')[0].TrimEnd('\uffff');
            return NameOK(name) ? name : null;
        }

        /// <summary>
        /// Computes a chunk's decoded length by walking its tokens without producing bytes; an
        /// uncompressed chunk decodes to its payload size.
        /// </summary>
        static int LzntChunkLength(byte[] input, int start, int payload, bool compressed)
        {
            if (!compressed) return payload;
            int src = start, end = start + payload, output = 0;
            while (src < end)
            {
                int flags = input[src++];
                if (src == end) throw new InvalidDataException("Empty LZNT1 token group.");
                for (int bit = 0; bit < 8 && src < end; bit++)
                {
                    if ((flags & (1 << bit)) == 0) { src++; output++; }
                    else
                    {
                        if (end - src < 2) throw new InvalidDataException("Truncated LZNT1 token.");
                        int token = input[src] | (input[src + 1] << 8); src += 2;
                        // The back-reference split depends on output so far: at output 100, pos
                        // shrinks 99, 49, 24, 12, leaving shift 9, so distance is (token >> 9) + 1
                        // and length (token & 511) + 3.
                        int pos = output - 1, shift = 12;
                        for (; pos >= 0x10; pos >>= 1) shift--;
                        int distance = (token >> shift) + 1, length = (token & ((1 << shift) - 1)) + 3;
                        if (distance > output) throw new InvalidDataException("Invalid LZNT1 back-reference.");
                        output += length;
                    }
                    if (output > 4096) throw new InvalidDataException("LZNT1 chunk exceeds its limit.");
                }
            }
            return output;
        }

        /// <summary>
        /// Each chunk header holds the size minus one in its low 12 bits, signature 3 in bits 12 to
        /// 14 and the compressed flag in bit 15; a zero header ends the data, and everything after
        /// it must be zero.
        /// </summary>
        static byte[] DecodeLzntUnit(byte[] input, int count, int unitBytes, int needed)
        {
            var unit = new byte[unitBytes];
            int src = 0, used = 0;
            while (src < count)
            {
                // Single-buffer decompression must not be used on a whole unit;
                // split each record and validate the claimed output size.
                if (count - src < 2) throw new InvalidDataException("Truncated LZNT1 header.");
                int header = input[src] | (input[src + 1] << 8);
                if (header == 0)
                {
                    for (int p = src; p < count; p++) if (input[p] != 0) throw new InvalidDataException("Invalid LZNT1 padding.");
                    break;
                }
                int payload = (header & 4095) + 1;
                // used % 4096 requires every earlier chunk to have filled a full 4096 bytes before
                // another may follow.
                if ((header & 0x7000) != 0x3000 || payload > count - src - 2 ||
                    used % 4096 != 0 || used >= unitBytes) throw new InvalidDataException("Invalid LZNT1 chunk.");
                var chunk = new byte[payload + 2]; Buffer.BlockCopy(input, src, chunk, 0, chunk.Length);
                int declared = LzntChunkLength(input, src + 2, payload, (header & 0x8000) != 0);
                var scratch = new byte[4096]; uint final;
                // Format 2 is LZNT1; each chunk decodes alone into 4096 bytes and must match the
                // length walked by LzntChunkLength.
                int rc = RtlDecompressBuffer(2, scratch, 4096, chunk, (uint)chunk.Length, out final);
                if (rc < 0 || final == 0 || final != declared || final > 4096 || final > unitBytes - used)
                    throw new InvalidDataException("Damaged LZNT1 data.");
                Buffer.BlockCopy(scratch, 0, unit, used, (int)final);
                used += (int)final; src += chunk.Length;
            }
            // Bytes past used stay zero, but the file's own part of the unit must be covered.
            if (used < needed) throw new InvalidDataException("Compressed contents end before the file does.");
            return unit;
        }

        /// <summary>
        /// Units must be a power of two from 8 to 64 KB, and the runs together must fill whole
        /// units; the return value says whether any written content held data.
        /// </summary>
        bool WriteCompressed(Stream output, List<Extent> runs, long length, int unitBytes)
        {
            if (unitBytes < 8192 || unitBytes > 65536 || !Power(unitBytes)) throw new InvalidDataException();
            long available = runs.Sum(x => x.Length);
            if (available % unitBytes != 0 || available < length) throw new InvalidDataException("Incomplete compression units.");
            long previous = -1;
            // Non-sparse extents, sorted by offset, must not overlap and must lie inside the
            // source.
            foreach (Extent e in runs.Where(e => !e.Zero).OrderBy(e => e.Offset))
            {
                if (e.Offset < previous || e.Offset > reader.Length - e.Length) throw new InvalidDataException("Overlapping or invalid compressed data runs.");
                previous = checked(e.Offset + e.Length);
            }
            int run = 0;
            bool hasData = false;
            long inRun = 0, remaining = length;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                var compressed = new byte[unitBytes];
                int used = 0, bytesInUnit = 0;
                bool sparse = false;
                // bytesInUnit gathers one unit's worth
                // across as many runs as needed.
                while (bytesInUnit < unitBytes)
                {
                    if (run >= runs.Count) throw new InvalidDataException("Missing compressed data run.");
                    Extent e = runs[run];
                    int take = (int)Math.Min(unitBytes - bytesInUnit, e.Length - inRun);
                    if (take <= 0) throw new InvalidDataException();
                    if (e.Zero) sparse = true;
                    else
                    {
                        if (sparse) throw new InvalidDataException("Data follows sparse padding inside a compression unit.");
                        byte[] data = reader.Read(checked(e.Offset + inRun), take);
                        Buffer.BlockCopy(data, 0, compressed, used, take);
                        used += take;
                    }
                    bytesInUnit += take; inRun += take;
                    if (inRun == e.Length) { run++; inRun = 0; }
                }
                // The last unit writes only the bytes left, so a 70000-byte file with 65536-byte
                // units writes 65536 and then 4464.
                int clearLength = (int)Math.Min(remaining, unitBytes);
                // An all-sparse unit yields zeros and a fully filled unit is stored raw;
                // otherwise, as with 3 data clusters in a 16-cluster unit, the 12288 bytes read
                // are decoded.
                byte[] clear = used == 0 || used == unitBytes ? compressed :
                    DecodeLzntUnit(compressed, used, unitBytes, clearLength);
                if (!hasData) hasData = ContentInspector.HasData(clear, clearLength);
                output.Write(clear, 0, clearLength);
                remaining -= clearLength;
            }
            return hasData;
        }

        /// <summary>
        /// Reopens a written file as an image and checks it; returns a message when it passes, null
        /// when it is too large or uses ZIP64 fields, and throws on failure.
        /// </summary>
        public static string InspectRecoveredStructure(string path, string extension, CancellationToken token)
        {
            long size = new FileInfo(path).Length;
            if (size > MaxProbeBytes) return null;
            var source = new RecoverySource { Path = path, IsImage = true, Size = size };
            using (var reader = new RecoveryReader(source))
            {
                var scan = new MetadataRecovery(reader, null, null, token, null);
                ContentHit hit = null;
                if (extension == "jpg" || extension == "jpeg")
                {
                    hit = scan.Jpeg(0, size);
                    if (hit == null) throw new InvalidDataException("JPEG marker layout or end marker is missing/invalid.");
                    return "JPEG marker structure checked; pixels were not fully decoded.";
                }
                if (extension == "png")
                {
                    hit = scan.Png(0);
                    if (hit == null) throw new InvalidDataException("PNG structure or a chunk checksum is invalid.");
                    return "PNG chunk lengths and checksums checked.";
                }
                if (size < 22) throw new InvalidDataException("Archive end directory is missing.");
                // The end record is 22 bytes plus a comment of up to 65535 bytes, so only the last
                // 65557 bytes are searched, from the end, for the signature whose comment ends
                // exactly at the end of the file.
                int window = (int)Math.Min(65557, size);
                byte[] b = reader.Read(size - window, window);
                int end = -1;
                for (int i = b.Length - 22; i >= 0; i--)
                    if (U32(b, i) == 0x06054b50 && i + 22 + U16(b, i + 20) == b.Length) { end = i; break; }
                if (end < 0) throw new InvalidDataException("Archive end directory is missing or truncated.");
                // Avoid guessing the ZIP64 locator/offset layout here;
                // ordinary Office/ZIP footers remain fully inspected.
                if (U16(b, end + 10) == 0xffff || U32(b, end + 12) == 0xffffffff || U32(b, end + 16) == 0xffffffff) return null;
                hit = scan.ZipEnd(size - window + end);
                if (hit == null) throw new InvalidDataException("Archive directory, entry length or checksum failed (encrypted/unsupported archives also cannot pass this check).");
                // The archive must start at offset 0 and span the whole file, and an Office
                // extension must match the type detected from its contents.
                if (hit.At != 0 || hit.Length != size) throw new NotSupportedException("This archive contains a prefix or additional layout not covered by the checker.");
                if (extension != "zip" && hit.Extension != extension) throw new InvalidDataException("The archive does not contain the expected Office document parts.");
                return "Archive directory, entry lengths and every entry checksum checked.";
            }
        }
    }
}
