/*
 * Recovers file and folder metadata directly from NTFS FILE records and FAT12/16/32 directory
 * entries, and rebuilds NTFS-compressed contents. NtfsRecord validates one record, then either
 * registers a folder or hands a named file to Save with its cluster runs or resident bytes.
 * ScanFat walks directories from the root and from any cluster that starts with "." and ".."
 * entries, queueing subdirectories through DrainFatDirs and FatDirectory. WriteCompressed
 * reassembles each compression unit from its runs and decodes LZNT1 chunks, using ntdll on Windows
 * and LzntDecode elsewhere. InspectRecoveredStructure separately checks whether a recovered JPEG,
 * PNG or ZIP-based file parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading;

namespace AlleZa
{
    /// <summary>Direct NTFS FILE and FAT12/16/32 directory metadata scanning.</summary>
    public sealed partial class MetadataRecovery
    {
        /// <summary>
        /// Parses one NTFS FILE record in b, which was read from recordAt, and throws
        /// InvalidDataException on any structural inconsistency. hint supplies a name and parent
        /// only when the record yields no name. When deferUnnamed is false, nameless records are
        /// never queued for a later pass.
        /// </summary>
        private void NtfsRecord(Volume v, byte[] b, long recordAt, string salvageMethod = null, JournalHint hint = null, bool deferUnnamed = true)
        {
            // The update sequence array holds one check word plus one saved word per 512-byte
            // sector, so a 1024-byte record needs 3 words, and the array must fit inside the first
            // sector.
            int updateOffset = U16(b, 4), updateWords = U16(b, 6);
            if (updateWords != b.Length / 512 + 1 || updateOffset < 8 || updateOffset + updateWords * 2 > 510) throw new InvalidDataException();
            for (int i = 1; i < updateWords; i++)
            {
                // Each sector's last two bytes must equal the check word; for i = 1 these are
                // bytes 510–511. They are restored from the array before any attribute that spans
                // a sector end is read.
                int at = i * 512 - 2;
                if (U16(b, at) != U16(b, updateOffset)) throw new InvalidDataException();
                b[at] = b[updateOffset + i * 2];
                b[at + 1] = b[updateOffset + i * 2 + 1];
            }
            // Reads bytes in use (24), first attribute offset (20) and flags (22). The size at 28
            // must equal the buffer length, the update array must end before the first attribute,
            // and only flag values 1 and 2 may be set.
            int used = checked((int)U32(b, 24));
            int off = U16(b, 20);
            ushort flags = U16(b, 22);
            if (used > b.Length || used < 48 || off < 48 || off % 8 != 0 || updateOffset < 42 || updateOffset + updateWords * 2 > off || (flags & ~3) != 0 || U32(b, 28) != b.Length)
                throw new InvalidDataException();
            // A record with a nonzero value in these eight bytes is skipped quietly rather than
            // rejected.
            if (BitConverter.ToUInt64(b, 32) != 0) return;
            string name = null;
            int nameType = -1;
            long dataLength = -1;
            byte[] resident = null;
            List<Extent> runs = null;
            ulong parent = 0;
            int unit = 0;
            bool unsupported = false, seenEnd = false;
            // Attributes are walked until the 0xFFFFFFFF end marker; running out of used bytes
            // without it rejects the record after the loop.
            while (off <= used - 4)
            {
                uint type = U32(b, off);
                if (type == uint.MaxValue) { seenEnd = true; break; }
                if (off > used - 24) throw new InvalidDataException();
                int length = checked((int)U32(b, off + 4));
                // Every attribute header is at least 24 bytes, 8-aligned and inside the used part,
                // and its non-resident byte is 0 or 1.
                if (length < 24 || length % 8 != 0 || length > used - off || b[off + 8] > 1) throw new InvalidDataException();
                // A type-32 attribute marks the file unsupported, but parsing continues so that
                // its name and folder can still be used.
                if (type == 32) unsupported = true;
                // In a resident type-48 value, the first 8 bytes are the parent reference, byte 64
                // is the name length in characters, byte 65 the namespace, and the UTF-16 name
                // starts at byte 66.
                if (type == 48 && b[off + 8] == 0)
                {
                    int valueOffset = U16(b, off + 20);
                    int valueLength = checked((int)U32(b, off + 16));
                    if (valueOffset < 24 || valueLength < 66 || valueOffset > length - valueLength) throw new InvalidDataException();
                    int len = b[off + valueOffset + 64], namespaceValue = b[off + valueOffset + 65];
                    if (len * 2 + 66 > valueLength || namespaceValue > 3) throw new InvalidDataException();
                    // Prefer a non-DOS name when several names survive.
                    if (name == null || (nameType == 2 && namespaceValue != 2))
                    {
                        name = Encoding.Unicode.GetString(b, off + valueOffset + 66, len * 2);
                        nameType = namespaceValue;
                        parent = BitConverter.ToUInt64(b, off + valueOffset);
                    }
                }
                // Only a type-128 attribute whose byte at +9 is zero is taken as the contents; a
                // second such attribute marks the file unsupported.
                if (type == 128 && b[off + 9] == 0)
                {
                    if (dataLength >= 0) unsupported = true;
                    ushort attributeFlags = U16(b, off + 12);
                    // A low flag byte of 1 means compressed, and any flag bit outside 0x8001 marks
                    // the file unsupported.
                    bool compressed = (attributeFlags & 0xff) == 1;
                    if ((attributeFlags & ~0x8001) != 0) unsupported = true;
                    // Resident contents are copied out directly, while resident compressed data is
                    // treated as unsupported.
                    if (b[off + 8] == 0)
                    {
                        if (compressed) unsupported = true;
                        int valueOffset = U16(b, off + 20);
                        dataLength = U32(b, off + 16);
                        if (valueOffset < 24 || dataLength > length - valueOffset) throw new InvalidDataException();
                        resident = new byte[(int)dataLength];
                        Buffer.BlockCopy(b, off + valueOffset, resident, 0, resident.Length);
                    }
                    else
                    {
                        // Only non-resident attributes whose starting cluster index at offset 16
                        // is zero are used, so runs split across records are never saved
                        // partially.
                        if (length < 64 || U64(b, off + 16) != 0) { unsupported = true; off += length; continue; }
                        int unitExponent = U16(b, off + 34);
                        if (compressed)
                        {
                            // Compressed files need a unit exponent of 4, making one unit 16
                            // clusters; clusters of at most 4096 bytes keep the unit at most 65536
                            // bytes, the largest WriteCompressed accepts.
                            if (length < 72 || unitExponent != 4 || v.Cluster > 4096) { unsupported = true; off += length; continue; }
                            unit = checked(v.Cluster * 16);
                        }
                        else if (unitExponent != 0) { unsupported = true; off += length; continue; }
                        dataLength = U64(b, off + 48);
                        long allocated = U64(b, off + 56), last = U64(b, off + 24);
                        int mappingPairs = U16(b, off + 32);
                        // Mapping pairs must start after the fixed header, and the allocated size
                        // must equal the data length; otherwise the attribute is skipped as
                        // unsupported.
                        if (mappingPairs < (compressed ? 72 : 64) || mappingPairs >= length || allocated != dataLength) { unsupported = true; off += length; continue; }
                        runs = new List<Extent>();
                        long clusterNumber = 0, total = 0;
                        int pos = off + mappingPairs;
                        bool terminated = false;
                        // Each run starts with a header byte whose low nibble is the size of the
                        // length field and whose high nibble is the size of the signed relative
                        // offset. For example, 21 10 00 01 gives 16 clusters at 256, and a
                        // following 11 08 F0 gives 8 clusters at 256 − 16 = 240. A zero header
                        // ends the list.
                        while (pos < off + length)
                        {
                            int head = b[pos++];
                            if (head == 0) { terminated = true; break; }
                            int lenBytes = head & 15, offBytes = head >> 4;
                            if (lenBytes < 1 || lenBytes > 8 || offBytes > 8 || pos + lenBytes + offBytes > off + length) throw new InvalidDataException();
                            ulong len0 = 0;
                            for (int i = 0; i < lenBytes; i++) len0 |= ((ulong)b[pos++] << (8 * i));
                            if (len0 == 0 || len0 > (ulong)v.Clusters) throw new InvalidDataException();
                            long relative = 0;
                            // A run with no offset bytes keeps the previous cluster number and is
                            // saved with Zero set, marking it sparse.
                            if (offBytes > 0)
                            {
                                for (int i = 0; i < offBytes; i++) relative |= ((long)b[pos++] << (8 * i));
                                // The offset is sign-extended when bit 7 of its top byte is set;
                                // an 8-byte field already carries its sign.
                                if (offBytes < 8 && (b[pos - 1] & 0x80) != 0) relative |= -1L << (offBytes * 8);
                                clusterNumber = checked(clusterNumber + relative);
                                // Every run must lie wholly inside the volume's clusters.
                                if (clusterNumber < 0 || clusterNumber > v.Clusters - (long)len0) throw new InvalidDataException();
                            }
                            total = checked(total + (long)len0);
                            runs.Add(new Extent { Offset = checked(v.Start + clusterNumber * v.Cluster), Length = checked((long)len0 * v.Cluster), Zero = offBytes == 0 });
                        }
                        // The list must end with a zero header, its cluster count must equal the
                        // last cluster index plus one, and those clusters must hold the whole data
                        // length.
                        if (!terminated || total != last + 1 || dataLength > checked(total * v.Cluster)) throw new InvalidDataException();
                    }
                }
                off += length;
            }
            if (!seenEnd) throw new InvalidDataException();
            // The journal and log records reach their observers here, before the later check drops
            // names beginning with '$'.
            if (name == "$UsnJrnl") ObserveJournal(b);
            if (name == "$LogFile") ObserveNtLog(b);
            // A hint only fills a missing name; a name found in the record itself always wins.
            if (name == null && hint != null)
            {
                name = hint.Name; parent = hint.Parent;
            }
            // In thorough mode, nameless directories and records with contents are remembered by
            // reference for a later pass, up to 100000 of them. When a reference repeats, the
            // earlier record is re-read and fixed up; if its bytes differ from this record, the
            // reference is marked ambiguous.
            if (name == null && thorough && deferUnnamed && !unsupported && ((flags & 2) != 0 || dataLength >= 0) && unnamedNtRecords.Count < 100000)
            {
                ulong reference = NtReference(b); long previous;
                if (unnamedReferences.TryGetValue(reference, out previous))
                {
                    // Different reuse of one sequence number remains ambiguous.
                    if (!FixedNtRecord(v, reader.Read(previous, v.RecordSize)).SequenceEqual(b)) ambiguousUnnamed.Add(reference);
                }
                else { unnamedReferences[reference] = recordAt; unnamedNtRecords.Add(recordAt); }
            }
            else if (name == null && thorough && deferUnnamed && !unsupported && ((flags & 2) != 0 || dataLength >= 0) && !unnamedLimitReported)
            {
                // The limit message is written only once per scan.
                log.WriteLine("Unnamed NTFS record limit reached; later unnamed records skipped."); unnamedLimitReported = true;
            }
            if ((flags & 2) != 0)
            {
                // Folder key: the sequence number at offset 16 goes in the top 16 bits and the
                // record number at 44 in the low bits. Record 5 is registered as the root even
                // without a valid name. Directories return here and are never saved as files.
                ulong directoryReference = ((ulong)U16(b, 16) << 48) | U32(b, 44);
                if (U32(b, 44) == 5 || NameOK(name)) RegisterFolder(FolderKey(v, directoryReference), new FolderNode { Root = U32(b, 44) == 5, Name = name, Parent = FolderKey(v, parent) });
                return;
            }
            // Files need a valid name that does not begin with '$'; unsupported files are only
            // counted.
            if (name == null || name.StartsWith("$") || !NameOK(name)) return;
            if (unsupported) { result.Unsupported++; return; }
            // Text follows salvageMethod when it names one of the three salvage paths; otherwise a
            // clear flag bit 1 gives "Deleted record".
            string method = salvageMethod == "NTFS log metadata" ? "Historical committed log snapshot · verify original version and contents" : salvageMethod == "Damaged NTFS record" ? "Intact attributes from damaged metadata · verify contents" : salvageMethod == "Journal metadata" ? "Name/folder from deletion journal · verify contents" : ((flags & 1) == 0 ? "Deleted record" : "Surviving record") + " · check contents";
            int before = locations.Count;
            // The key joins the volume start, record number, sequence number and name. A unit of 0
            // means the file is not compressed.
            Save(name, "NTFS / " + name + " (folder unknown)", method, dataLength, runs, resident, "nt:" + v.Start + ":" + U32(b, 44) + ":" + U16(b, 16) + ":" + name, FolderKey(v, parent), Prefix(v), salvageMethod ?? (unit == 0 ? "File records" : "Compressed NTFS"), unit);
            // For a deleted record whose sequence number is at most 1, if Save added a location,
            // that location's Directory is mapped to the record's reference.
            if ((flags & 1) == 0 && U16(b, 18) <= 1 && locations.Count > before) ntLocationReferences[locations[locations.Count - 1].Directory] = NtReference(b);
        }

        /// <summary>
        /// Registers folders and saves files for one FAT volume, then calls FinishOldFat with the
        /// entries deferred in oldFatFiles.
        /// </summary>
        private void ScanFat(Volume v)
        {
            // oldFatFiles is filled by FatDirectory for the current volume, so it is cleared
            // first.
            oldFatFiles.Clear();
            var seenDirs = new HashSet<long>();
            var queue = new Queue<long>();
            // FAT32 keeps its root in a cluster chain and uses that cluster as the key; FAT12/16
            // use key 0 and read their fixed root area in one piece.
            long rootKey = v.Bits == 32 ? v.Root : 0;
            folders[FolderKey(v, (ulong)rootKey)] = new FolderNode { Root = true };
            if (v.Bits != 32) FatDirectory(v, reader.Read(v.Root, (int)v.RootLength), v.Kind + " root", queue, rootKey);
            else queue.Enqueue(v.Root);
            // Also find directory clusters anywhere in the data area by their "." and ".." entries.
            // Four-MiB chunks bound memory use.
            for (long at = v.Data; at < v.Data + v.Clusters * v.Cluster; at += 4 * 1024 * 1024)
            {
                // Progress is reported as a byte offset from the volume start.
                Update((at - v.Start), "Searching FAT directory records");
                byte[] data = reader.Read(at, (int)Math.Min(4 * 1024 * 1024, v.Data + v.Clusters * v.Cluster - at));
                // Only cluster starts are tested: a "." entry followed by a ".." entry, both with
                // directory bit 0x10. The cluster number is the data-area offset divided by the
                // cluster size, plus 2; for example, an offset of 3 × Cluster gives cluster 5.
                for (int i = 0; i + 64 <= data.Length; i += v.Cluster)
                {
                    if (data[i] == '.' && data[i + 1] == ' ' && data[i + 11] == 0x10 && data[i + 32] == '.' && data[i + 33] == '.' && data[i + 43] == 0x10)
                        queue.Enqueue((at + i - v.Data) / v.Cluster + 2);
                }
                // Draining after each chunk parses the directories found so far and keeps the
                // queue short, while seenDirs stops any cluster from being parsed twice.
                DrainFatDirs(v, queue, seenDirs);
            }
            // Handles anything still queued, such as the FAT32 root when the chunk loop body never
            // runs.
            DrainFatDirs(v, queue, seenDirs);
            FinishOldFat(v);
        }
        /// <summary>
        /// Follows each queued cluster's FAT chain and parses the directory it holds;
        /// subdirectories found during parsing are queued and handled in the same loop.
        /// </summary>
        private void DrainFatDirs(Volume v, Queue<long> queue, HashSet<long> seenDirs)
        {
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                long cluster = queue.Dequeue();
                // Cluster numbers outside the data area, and clusters already parsed, are dropped.
                if (cluster < 2 || cluster >= v.Clusters + 2 || !seenDirs.Add(cluster)) continue;
                using (var ms = new MemoryStream())
                {
                    long c = cluster; var chainSeen = new HashSet<long>();
                    // chainSeen stops a looping chain and the 32 MiB cap bounds a damaged one;
                    // reading also ends when Next leaves the data area or Eof reports the end of
                    // the chain.
                    while (c >= 2 && c < v.Clusters + 2 && chainSeen.Add(c) && ms.Length + v.Cluster <= 32 * 1024 * 1024)
                    {
                        byte[] data = reader.Read(ClusterAt(v, c), v.Cluster);
                        ms.Write(data, 0, data.Length);
                        c = Next(v, c);
                        if (Eof(v, c)) break;
                    }
                    FatDirectory(v, ms.ToArray(), v.Kind + " directory cluster " + cluster, queue, cluster);
                }
            }
        }
        /// <summary>
        /// Parses raw 32-byte directory entries, gathers long-name parts before each short entry,
        /// queues subdirectories, and saves or defers files. directoryCluster becomes the parent
        /// key for everything found.
        /// </summary>
        private void FatDirectory(Volume v, byte[] buffer, string location, Queue<long> directories, long directoryCluster)
        {
            var parts = new List<byte[]>();
            for (int i = 0; i + 32 <= buffer.Length; i += 32)
            {
                token.ThrowIfCancellationRequested();
                byte first = buffer[i], attrs = buffer[i + 11];
                // A zero first byte drops any pending long-name parts, but scanning continues past
                // it because deleted or stale entries may follow.
                if (first == 0) { parts.Clear(); continue; }
                // Entries with attribute 0x0f are long-name parts; at most 20 are kept, matching
                // FatLongName's limit.
                if (attrs == 0x0f) { if (parts.Count >= 20) parts.Clear(); byte[] part = new byte[32]; Buffer.BlockCopy(buffer, i, part, 0, 32); parts.Add(part); continue; }
                // Any other entry consumes the pending parts, even when it is skipped on the next
                // line.
                var lfns = parts.ToArray(); parts.Clear();
                // Entries with attribute bits 0x08, 0x40 or 0x80 are skipped, as are dot entries.
                if ((attrs & 0xc8) != 0 || first == 46) continue;
                // A first byte of 229 marks a deleted entry. Its first name character is lost, so
                // it is excluded from the character check and later shown as '_'.
                bool deleted = first == 229;
                byte[] shortName = new byte[11]; Buffer.BlockCopy(buffer, i, shortName, 0, 11);
                if (shortName.Skip(deleted ? 1 : 0).Any(x => x < 32 || x == 127 || "\"*+,/:;<=>?[\\]|".IndexOf((char)x) >= 0)) continue;
                // Short names are decoded with code page 437 and their padding is trimmed, so
                // "README  TXT" becomes README.TXT.
                string baseName = Encoding.GetEncoding(437).GetString(shortName, 0, 8).TrimEnd(' ');
                string ext = Encoding.GetEncoding(437).GetString(shortName, 8, 3).TrimEnd(' ');
                if (deleted && baseName.Length > 0) baseName = "_" + baseName.Substring(1);
                string name = baseName + (ext.Length == 0 ? "" : "." + ext);
                string lfn = FatLongName(lfns, shortName, deleted);
                if (lfn != null) name = lfn;
                if (!NameOK(name)) continue;
                // The first cluster takes its low 16 bits from offset 26; FAT32 adds 12 bits from
                // offset 20, giving a 28-bit number.
                long cluster = U16(buffer, i + 26);
                if (v.Bits == 32) cluster |= ((long)(U16(buffer, i + 20) & 0x0fff)) << 16;
                if ((attrs & 0x10) != 0)
                {
                    // A directory that points at itself or at the FAT32 root is not queued, which
                    // avoids loops and duplicate roots.
                    if (cluster >= 2 && cluster != directoryCluster && (v.Bits != 32 || cluster != v.Root)) { directories.Enqueue(cluster); RegisterFolder(FolderKey(v, (ulong)cluster), new FolderNode { Name = name, Parent = FolderKey(v, (ulong)directoryCluster) }); }
                    continue;
                }
                long size = U32(buffer, i + 28);
                // Zero sizes and sizes beyond the volume length are ignored.
                if (size <= 0 || size > v.Length) continue;
                try
                {
                    bool backup = false; List<Extent> runs = null;
                    // A stale chain leaves runs null, and backup selects the "Backup file table"
                    // method text.
                    try { runs = FatFileChain(v, cluster, size, out backup); }
                    catch (InvalidDataException) { /* stale entry may point to a reused FAT chain */ }
                    // PNG and ZIP-based entries without a usable cluster chain are kept for a later pass.
                    if (runs == null && thorough && size > v.Cluster && oldFatFiles.Count < 1000 && new[] { ".png", ".zip", ".docx", ".xlsx", ".pptx" }.Contains(Path.GetExtension(name).ToLowerInvariant()))
                    {
                        // Deferred entries are deduplicated by volume start, cluster, size and
                        // name, and at most 1000 are kept.
                        string oldKey = "fat:" + v.Start + ":" + cluster + ":" + size + ":" + name;
                        if (!oldFatFiles.Any(oldFile => oldFile.Key == oldKey)) oldFatFiles.Add(new OldFatFile { Name = name, Location = location + " / " + name, Cluster = cluster, Length = size, Key = oldKey, Parent = FolderKey(v, (ulong)directoryCluster) });
                        continue;
                    }
                    // Files that were not deferred are saved here, including those whose runs are
                    // still null.
                    Save(name, location + " / " + name + " (folder unknown)", (deleted ? "Deleted record" : "Surviving record") + " · check contents",
                        size, runs, null, "fat:" + v.Start + ":" + cluster + ":" + size + ":" + name, FolderKey(v, (ulong)directoryCluster), Prefix(v), backup ? "Backup file table" : "File records", 0);
                }
                catch (InvalidDataException) { result.Rejected += 1; }
                catch (OverflowException) { result.Rejected += 1; }
            }
        }
        /// <summary>
        /// Rebuilds a long name from the parts stored before a short entry, in disk order, and
        /// returns null when they do not belong to that entry. Part 0 is stored first and holds the
        /// end of the name.
        /// </summary>
        private static string FatLongName(byte[][] entries, byte[] shortName, bool deleted)
        {
            if (entries.Length == 0 || entries.Length > 20) return null;
            // Every part carries the short name's checksum at byte 13.
            byte expected = entries[0][13]; byte checksum;
            if (!deleted)
            {
                // The checksum rotates right by one bit, then adds the next byte, over all 11
                // short-name bytes. The first stored part must have a sequence number equal to the
                // part count with 0x40 set, for example 0x43 for three parts.
                checksum = 0;
                foreach (byte x in shortName)
                    checksum = (byte)(((checksum & 1) != 0 ? 0x80 : 0) + (checksum >> 1) + x);
                if (checksum != expected || entries[0][0] != (entries.Length | 0x40)) return null;
            }
            else // first name character was destroyed; checksum still binds the long-name chain
            {
                // For a deleted entry the first byte is unknown. The first step from 0 yields just
                // that byte, so each value 1–255 is tried as the starting state over bytes 1–10,
                // and any match accepts the chain.
                bool found = false;
                for (int first = 1; first < 256 && !found; first++)
                {
                    byte candidate = (byte)first;
                    for (int j = 1; j < 11; j++)
                        candidate = (byte)(((candidate & 1) != 0 ? 0x80 : 0) + (candidate >> 1) + shortName[j]);
                    if (candidate == expected) found = true;
                }
                if (!found) return null;
            }
            var sb = new StringBuilder();
            // Parts are read from last to first, each giving 13 UTF-16 characters. Live parts must
            // carry sequence numbers 1, 2, … in that order, while deleted parts only need the 229
            // marker.
            for (int j = entries.Length - 1; j >= 0; j--)
            {
                byte[] e = entries[j]; int number = entries.Length - j;
                if (e[13] != expected || e[12] != 0 || U16(e, 26) != 0 || (deleted ? e[0] != 229 : (e[0] & 31) != number)) return null;
                int[] offsets = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
                foreach (int o in offsets) sb.Append((char)U16(e, o));
            }
            // The name stops at the first NUL; 0xFFFF fill is trimmed when no NUL comes before it.
            string value = sb.ToString().Split('\0')[0].TrimEnd('\uffff');
            return NameOK(value) ? value : null;
        }

        /// <summary>
        /// Computes how many bytes one LZNT1 chunk payload decodes to without writing them, and
        /// throws on a malformed token stream. An uncompressed chunk decodes to its own length.
        /// </summary>
        private static int LzntChunkLength(byte[] input, int start, int payload, bool compressed)
        {
            if (!compressed) return payload;
            int i = start, end = start + payload, output = 0;
            while (i < end)
            {
                // Each flag byte governs up to eight tokens: a clear bit is one literal byte, and
                // a set bit is a two-byte back-reference.
                int flags = input[i++];
                if (i == end) throw new InvalidDataException("Empty LZNT1 token group.");
                for (int bit = 0; bit < 8 && i < end; bit++)
                {
                    if ((flags & (1 << bit)) == 0) { i++; output++; }
                    else
                    {
                        if (end - i < 2) throw new InvalidDataException("Truncated LZNT1 token.");
                        int token = input[i] | (input[i + 1] << 8); i += 2;
                        int mask = 0x0fff, shift = 12;
                        // Offset and length share 16 bits, and the offset gains bits as output
                        // grows. With output 100, n runs 99, 49, 24, 12, so shift is 9: offset =
                        // (token >> 9) + 1 and length = (token & 0x1ff) + 3.
                        for (int n = output - 1; n >= 0x10; n >>= 1) { mask >>= 1; shift--; }
                        // A back-reference may not reach before the start of the chunk.
                        if (((token >> shift) + 1) > output) throw new InvalidDataException("Invalid LZNT1 back-reference.");
                        output += (token & mask) + 3;
                    }
                    // One chunk never decodes to more than 4096 bytes.
                    if (output > 4096) throw new InvalidDataException("LZNT1 chunk exceeds its limit.");
                }
            }
            return output;
        }

        /// <summary>
        /// Off Windows there is no ntdll, so one chunk that LzntChunkLength has already checked is
        /// decoded here, with the same result and status as RtlDecompressBuffer.
        /// </summary>
        private static int LzntDecode(byte[] chunk, byte[] destination, out uint actual)
        {
            int i = 2, output = 0;
            // When bit 7 of the header's high byte is clear, the chunk is stored and is copied
            // without decoding.
            if ((chunk[1] & 0x80) == 0) { Buffer.BlockCopy(chunk, 2, destination, 0, chunk.Length - 2); actual = (uint)(chunk.Length - 2); return 0; }
            while (i < chunk.Length)
            {
                int flags = chunk[i++];
                for (int bit = 0; bit < 8 && i < chunk.Length; bit++)
                {
                    if ((flags & (1 << bit)) == 0) { destination[output++] = chunk[i++]; continue; }
                    int token = chunk[i] | (chunk[i + 1] << 8), shift = 12; i += 2;
                    // Uses the same offset/length split as LzntChunkLength. Bytes are copied one
                    // at a time, so a reference whose back distance is smaller than its count
                    // repeats recent output.
                    for (int n = output - 1; n >= 0x10; n >>= 1) shift--;
                    int back = (token >> shift) + 1, count = (token & ((1 << shift) - 1)) + 3;
                    for (int k = 0; k < count; k++, output++) destination[output] = destination[output - back];
                }
            }
            actual = (uint)output;
            return 0;
        }

        /// <summary>
        /// Decodes one compression unit of count stored bytes into unitBytes of output, chunk by
        /// chunk; needed is how many of those bytes the file uses.
        /// </summary>
        private static byte[] DecodeLzntUnit(byte[] input, int count, int unitBytes, int needed)
        {
            var output = new byte[unitBytes]; int a = 0, produced = 0;
            while (a < count)
            {
                if (count - a < 2) throw new InvalidDataException("Truncated LZNT1 header.");
                // Chunk header: the low 12 bits are the payload size minus 1, bits 12–14 must
                // equal 3, and bit 15 marks a compressed payload. For example, 0xB123 is a
                // compressed chunk with 292 payload bytes.
                int head = input[a] | (input[a + 1] << 8);
                // A zero header ends the chunks, and everything after it must be zero.
                if (head == 0)
                {
                    for (int i = a; i < count; i++) if (input[i] != 0) throw new InvalidDataException("Invalid LZNT1 padding.");
                    break;
                }
                int payload = (head & 0x0fff) + 1;
                // The produced % 4096 check requires each earlier chunk to have decoded to exactly
                // 4096 bytes, so only the last chunk may be short.
                if ((head & 0x7000) != 0x3000 || payload > count - a - 2 || produced % 4096 != 0 || produced >= unitBytes)
                    throw new InvalidDataException("Invalid LZNT1 chunk.");
                byte[] chunk = new byte[payload + 2];
                Buffer.BlockCopy(input, a, chunk, 0, chunk.Length);
                int expected = LzntChunkLength(input, a + 2, payload, (head & 0x8000) != 0);
                var destination = new byte[4096];
                uint actual;
                // Format 2 asks RtlDecompressBuffer for LZNT1, and on Unix LzntDecode is used
                // instead. Either result must match the length LzntChunkLength computed.
                int status = Environment.OSVersion.Platform == PlatformID.Unix ? LzntDecode(chunk, destination, out actual) : RtlDecompressBuffer(2, destination, 4096, chunk, (uint)chunk.Length, out actual);
                if (status < 0 || actual == 0 || actual != (uint)expected || actual > 4096 || actual > unitBytes - produced)
                    throw new InvalidDataException("Damaged LZNT1 data.");
                Buffer.BlockCopy(destination, 0, output, produced, (int)actual);
                produced += (int)actual;
                a += chunk.Length;
            }
            // The unit may end early only if it still covers every byte the file needs from it.
            if (produced < needed) throw new InvalidDataException("Compressed contents end before the file does.");
            return output;
        }

        /// <summary>
        /// Writes length bytes of an NTFS-compressed file from its runs to output, and returns
        /// whether any written unit held data according to ContentInspector.HasData.
        /// </summary>
        private bool WriteCompressed(Stream output, List<Extent> runs, long length, int unitBytes)
        {
            // The unit must be a power of two from 8192 to 65536, which is what NtfsRecord's
            // 16-cluster units give for clusters of 512 to 4096 bytes.
            if (unitBytes < 8192 || unitBytes > 65536 || !Power(unitBytes)) throw new InvalidDataException();
            long total = 0;
            foreach (var run in runs) total = checked(total + run.Length);
            // The runs must cover whole units and at least the file length.
            if (total % unitBytes != 0 || total < length) throw new InvalidDataException("Incomplete compression units.");
            long previousEnd = -1;
            // Stored runs, sorted by offset, must not overlap and must lie inside the source.
            foreach (var run in runs.Where(e => !e.Zero).OrderBy(e => e.Offset))
            {
                if (run.Offset < previousEnd || run.Offset > reader.Length - run.Length) throw new InvalidDataException("Overlapping or invalid compressed data runs.");
                previousEnd = checked(run.Offset + run.Length);
            }

            int run0 = 0; long consumed = 0, remaining = length; bool nonzero = false;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                byte[] unit = new byte[unitBytes]; int unitLength = 0, unitOffset = 0; bool sparse = false;
                // Fills one unit from consecutive runs. A run may span units, and consumed tracks
                // the position inside runs[run0].
                while (unitOffset < unitBytes)
                {
                    if (run0 >= runs.Count) throw new InvalidDataException("Missing compressed data run.");
                    var run = runs[run0];
                    int n = (int)Math.Min(unitBytes - unitOffset, run.Length - consumed);
                    if (n <= 0) throw new InvalidDataException();
                    // Within a unit, stored clusters come first and sparse ones after, so stored
                    // data that follows a sparse run is rejected.
                    if (run.Zero) sparse = true;
                    else
                    {
                        if (sparse) throw new InvalidDataException("Data follows sparse padding inside a compression unit.");
                        byte[] data = reader.Read(checked(run.Offset + consumed), n);
                        Buffer.BlockCopy(data, 0, unit, unitLength, n);
                        unitLength += n;
                    }
                    unitOffset += n; consumed += n;
                    if (consumed == run.Length) { run0++; consumed = 0; }
                }
                int expected = (int)Math.Min(remaining, unitBytes);
                // No stored bytes gives a zero unit, a fully stored unit is raw data, and a partly
                // stored unit is LZNT1. For example, a 65536-byte unit with three stored 4096-byte
                // clusters has unitLength 12288 and is decoded.
                byte[] decoded = unitLength == 0 || unitLength == unitBytes ? unit : DecodeLzntUnit(unit, unitLength, unitBytes, expected);
                if (!nonzero) nonzero = ContentInspector.HasData(decoded, expected);
                // Only the file's own bytes are written, so the last unit is cut to remaining.
                output.Write(decoded, 0, expected); remaining -= expected;
            }
            return nonzero;
        }

        /// <summary>
        /// Structural validation of a recovered JPEG, PNG or ZIP-based file. This answers
        /// "does the content parse/verify?" rather than merely "does a signature exist?".
        /// </summary>
        public static string InspectRecoveredStructure(string path, string extension, CancellationToken token)
        {
            var size = new FileInfo(path).Length;
            if (size > MaxProbeBytes) return null; // avoid large additional memory/time use
            // The file is opened as an image source so the scanner's Jpeg, Png and ZipEnd routines
            // can parse it from offset 0.
            using (var reader = new RecoveryReader(new RecoverySource { Path = path, IsImage = true, Size = size }))
            {
                var scanner = new MetadataRecovery(reader, null, null, token, null);
                if (extension == "jpg" || extension == "jpeg")
                {
                    var hit = scanner.Jpeg(0, size);
                    if (hit == null) throw new InvalidDataException("JPEG marker layout or end marker is missing/invalid.");
                    return "JPEG marker structure checked; pixels were not fully decoded.";
                }
                if (extension == "png")
                {
                    var hit = scanner.Png(0);
                    if (hit == null) throw new InvalidDataException("PNG structure or a chunk checksum is invalid.");
                    return "PNG chunk lengths and checksums checked.";
                }
                // Any other extension is checked as a ZIP archive. The end record is 22 bytes plus
                // a comment of at most 65535, so the last 65557 bytes must contain it.
                if (size < 22) throw new InvalidDataException("Archive end directory is missing.");
                int fetch = (int)Math.Min(65557, size);
                byte[] buffer = reader.Read(size - fetch, fetch);
                int eocd = -1;
                // Searches backwards for the end signature whose comment length reaches exactly to
                // the end of the file, passing over signatures that appear inside a comment.
                for (int i = buffer.Length - 22; i >= 0; i--)
                {
                    if (U32(buffer, i) == 0x06054b50 && i + 22 + U16(buffer, i + 20) == buffer.Length) { eocd = i; break; }
                }
                if (eocd < 0) throw new InvalidDataException("Archive end directory is missing or truncated.");
                // An all-ones entry count, directory size or directory offset means the real
                // values are stored elsewhere.
                if (U16(buffer, eocd + 10) == 0xffff || U32(buffer, eocd + 12) == uint.MaxValue || U32(buffer, eocd + 16) == uint.MaxValue)
                    return null; // ZIP64/multi-disk archive: the basic local checker cannot prove it.
                // ZipEnd receives the end record's absolute offset in the file.
                var hit2 = scanner.ZipEnd(size - fetch + eocd);
                if (hit2 == null) throw new InvalidDataException("Archive directory, entry length or checksum failed (encrypted/unsupported archives also cannot pass this check).");
                // The archive found must start at offset 0 and end exactly at the end of the file.
                if (hit2.At != 0 || hit2.Length != size) throw new NotSupportedException("This archive contains a prefix or additional layout not covered by the checker.");
                // For any extension other than zip, the Extension that ZipEnd reports must match
                // it.
                if (extension != "zip" && hit2.Extension != extension) throw new InvalidDataException("The archive does not contain the expected Office document parts.");
                return "Archive directory, entry lengths and every entry checksum checked.";
            }
        }
    }
}
