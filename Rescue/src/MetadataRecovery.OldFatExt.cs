/*
 * Recovers files from FAT and ext volumes by checking on-disk metadata that the live tables may no
 * longer reach. FinishOldFat scans the start of a FAT16 or FAT32 volume for sector-aligned copies
 * of older allocation tables. It keeps a file's chain only when the file's checks pass and no
 * other candidate table gives that file a different chain. For ext, ExtVolume turns a validated
 * superblock into a Volume, and ExtGroups must run next: it loads the group descriptors and the
 * sorted list of reserved metadata blocks that ExtBitmap and ExtPhysical depend on. ScanExt then
 * walks the inode tables twice, folders first to collect live and removed names, then files. Each
 * file's block map or extent tree becomes byte runs, with every mapped block checked against the
 * allocation bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlleZa {
    public sealed partial class MetadataRecovery {
        void FinishOldFat(Volume v) {
            // Needs thorough mode, at least two pending files and a 16- or 32-bit table. The table
            // holds Clusters + 2 entries, so 1000 clusters at 16 bits gives 1002 * 2 = 2004 bytes.
            if (!thorough || oldFatFiles.Count < 2 || (v.Bits != 16 && v.Bits != 32)) return;
            long bytes = (v.Clusters + 2) * (v.Bits / 8);
            // Candidates must start within the first 64 MiB and leave room for a whole table
            // before the volume ends.
            long end = Math.Min(v.Start + v.Length - bytes, v.Start + (64L << 20));
            if (bytes > (16L << 20)) return;
            // The first byte of a genuine table must repeat this media byte from the boot sector.
            byte mediaId = reader.Read(v.BootAt + 21, 1)[0];
            var selected = new Dictionary<OldFatFile, List<Extent>>();
            var conflicted = new HashSet<OldFatFile>();
            int candidates = 0, attempts = 0;
            long routed = 0, last;
            // The volume is read in 1 MiB blocks, and each sector start inside a block is tested
            // as a possible table start.
            for (last = v.Start; last <= end; last += 1 << 20) {
                token.ThrowIfCancellationRequested();
                int count = (int)Math.Min(1 << 20, v.Start + v.Length - last);
                byte[] block = reader.Read(last, count);
                for (int q = 0; q <= block.Length - 8 && last + q <= end;
                    q += v.Sector) {
                    // The live FAT and its mirror are skipped, so only older copies are
                    // considered.
                    if (last + q == v.Fat || last + q == v.MirrorFat) continue;
                    // The first two entries of a table have most bits set. Both masked patterns
                    // must match before the costlier chain checks run.
                    bool shape = v.Bits == 16
                        ? ((U16(block, q) & 0xFFF0) == 0xFFF0 && (U16(block, q + 2) & 0x3FFF) == 0x3FFF)
                        : ((U32(block, q) & 0x0FFFFFF0u) == 0x0FFFFFF0u && (U32(block, q + 4) & 0x03FFFFFFu) == 0x03FFFFFFu);
                    if (!shape || block[q] != mediaId) continue;
                    // Past 64 matching sectors the search is treated as unreliable and the volume
                    // yields nothing.
                    if (++candidates > 64) {
                        log.WriteLine("Old FAT search exceeded its candidate limit; no historical tables selected.");
                        return;
                    }
                    byte[] old = reader.Read(last + q, (int)bytes);
                    var matches = new Dictionary<OldFatFile, List<Extent>>();
                    foreach (OldFatFile file in oldFatFiles) {
                        if (file.Length > (64L << 20)) continue;
                        // The cluster count is rounded up: a 10000-byte file with 4096-byte
                        // clusters adds (10000 + 4095) / 4096 = 3. The total grows across all
                        // candidates, so the 4,000,000 limit below applies to the whole volume.
                        routed += (file.Length + v.Cluster - 1) / v.Cluster;
                        // Exceeding any budget abandons the volume entirely, discarding even
                        // chains already selected.
                        if (++attempts > 10000 || routed > 4000000 || oldFatCheckedBytes > MaxProbeBytes - file.Length) {
                            log.WriteLine("Old FAT validation budget reached; no historical tables selected for this volume.");
                            return;
                        }
                        token.ThrowIfCancellationRequested();
                        List<Extent> chain = null;
                        try {
                            // A chain that cannot be followed in this table shows up as one of
                            // these exceptions and simply does not match.
                            chain = OldFatChain(v, file, old);
                        } catch (InvalidDataException) {
                        } catch (OverflowException) {
                        }
                        // A chain is dropped if any run overlaps the candidate table's own bytes
                        // or if the file's checks fail.
                        if (chain == null || chain.Any(r => r.Offset < last + q + bytes && r.Offset + r.Length > last + q) || !CheckedOldFat(file, chain)) {
                            continue;
                        }
                        matches[file] = chain;
                    }
                    // A candidate counts only when at least two files match it and they start at
                    // two or more distinct clusters.
                    if (matches.Count < 2 || matches.Keys.Select(x => x.Cluster).Distinct().Count() < 2) continue;
                    // Every run from every matched file is sorted by offset. Adjacent runs that
                    // overlap mean two files claim the same space, which rejects the whole
                    // candidate.
                    var ordered = matches.Values.SelectMany(x => x).OrderBy(x => x.Offset).ToList();
                    bool overlap = false;
                    for (int i = 1; i < ordered.Count; i++) {
                        if (ordered[i].Offset < ordered[i - 1].Offset + ordered[i - 1].Length) overlap = true;
                    }
                    if (overlap) continue;
                    foreach (KeyValuePair<OldFatFile, List<Extent>> item in matches) {
                        List<Extent> prior;
                        // The first chain accepted for a file is kept. A later candidate giving
                        // the same file a different chain marks the file as conflicted, and
                        // conflicted files are skipped when saving.
                        if (selected.TryGetValue(item.Key, out prior) && !SameRuns(prior, item.Value)) {
                            conflicted.Add(item.Key);
                        } else {
                            selected[item.Key] = item.Value;
                        }
                    }
                }
            }
            int before = result.Files;
            foreach (KeyValuePair<OldFatFile, List<Extent>> item in selected) {
                if (conflicted.Contains(item.Key)) continue;
                OldFatFile file = item.Key;
                Save(file.Name, file.Location, "Historical FAT chain; file checksums passed · verify original version",
                    file.Length, item.Value, null, file.Key, file.Parent, Prefix(v),
                    "Old FAT table", 0);
            }
            // The difference in result.Files counts only the files saved by this pass.
            result.AdvancedFiles += result.Files - before;
            log.WriteLine("Old FAT: " + candidates + " table candidates; "
                + (result.Files - before) + " checksum-verified files recovered; conflicting chains skipped.");
        }
        /// <summary>
        /// Builds the byte lookup table for reflected CRC-32C (polynomial 0x82F63B78), shifting
        /// each byte value through eight bit steps.
        /// </summary>
        static uint[] MakeExtCrcTable() {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ ((c & 1) == 0 ? 0 : 0x82F63B78u);
                t[n] = c;
            }
            return t;
        }
        /// <summary>
        /// Runs table-driven CRC-32C over count bytes from at. The seed passes in and out
        /// unmodified, with no final inversion, so calls can be chained.
        /// </summary>
        static uint ExtCrc(uint seed, byte[] b, int at, int count) {
            for (int i = at; i < at + count; i++) seed = (seed >> 8) ^ extCrcTable[(seed ^ b[i]) & 255];
            return seed;
        }
        /// <summary>
        /// Runs bitwise reflected CRC-16 with polynomial 0xA001, eight shifts per byte. Descriptors
        /// use it when only the older group checksums are enabled.
        /// </summary>
        static ushort ExtCrc16(ushort seed, byte[] b, int at, int count) {
            for (int i = at; i < at + count; i++) {
                seed ^= b[i];
                for (int k = 0; k < 8; k++) seed = (ushort)((seed >> 1) ^ ((seed & 1) == 0 ? 0 : 0xA001));
            }
            return seed;
        }
        /// <summary>
        /// Chains the volume seed over the four BitConverter bytes of the inode number and then the
        /// generation. Inode and extent-block checksums start from this seed.
        /// </summary>
        static uint ExtInodeSeed(ExtInfo e, uint id, uint generation) {
            return ExtCrc(ExtCrc(e.Seed, BitConverter.GetBytes(id), 0, 4),
                BitConverter.GetBytes(generation), 0, 4);
        }
        /// <summary>
        /// Returns a Volume when the 1024 bytes at superAt form a consistent ext superblock,
        /// otherwise null. Overflow or a failed read inside the try also gives null.
        /// </summary>
        Volume ExtVolume(long superAt, long? expectedStart = null, long available = long.MaxValue) {
            if (superAt < 0 || superAt > reader.Length - 1024) return null;
            try {
            byte[] s = reader.Read(superAt, 1024);
            // 0xEF53 is the ext superblock magic.
            if (U16(s, 56) != 0xEF53) return null;
            uint rev = U32(s, 76), logBlockSize = U32(s, 24);
            if (rev > 1 || logBlockSize > 2 || U32(s, 72) != 0) return null;
            // A shift of 0 to 2 gives blocks of 1024, 2048 or 4096 bytes.
            int cluster = 1024 << (int)logBlockSize;
            long group = U16(s, 90);
            long first = U32(s, 20), per = U32(s, 32);
            // The first data block must be 1 for 1 KiB blocks and 0 otherwise. Blocks per group
            // must fit a one-block bitmap of cluster * 8 bits, and the fields at 28 and 36 must
            // repeat the shift and the per-group count.
            if (first != (cluster == 1024 ? 1 : 0) || per <= 0 || per > cluster * 8 || U32(s, 28) != logBlockSize
                || U32(s, 36) != per) return null;
            // Works back from this copy to the volume start. The primary copy sits 1024 bytes in,
            // and a backup sits at the start of its group: group 1 with first 0, 32768 blocks per
            // group and 4096-byte blocks lies 134217728 bytes after the start.
            long start = checked(superAt - (group == 0 ? 1024 : (first + group * per) * cluster));
            if (start < 0 || start % 512 != 0 || expectedStart != null && start != expectedStart.Value) return null;
            uint compat = rev == 0 ? 0 : U32(s, 92), incompat = rev == 0 ? 0 : U32(s, 96), ro = rev == 0 ? 0 : U32(s, 100);
            // Any feature bit outside these masks rejects the superblock.
            if ((ro & ~0x1B57Bu) != 0 || (incompat & ~0x1A3C6u) != 0 || (compat & ~0x163Du) != 0) return null;
            long fullBlocks = U32(s, 4);
            // With bit 0x80 of the incompatible features set, the block count gains a high word,
            // and descriptors take their size from offset 254.
            if ((incompat & 0x80u) != 0) fullBlocks |= ((long)U32(s, 336) << 32);
            long bytes = checked(fullBlocks * cluster);
            if (bytes > available || start > reader.Length - bytes) return null;
            long inodes = U32(s, 0), filesPerGroup = U32(s, 40);
            int inodeSize = rev == 0 ? 128 : U16(s, 88), descSize = (incompat & 0x80u) != 0 ? U16(s, 254) : 32;
            // Rounds up: 262144 blocks of 4096 bytes at 32768 per group gives 8 groups.
            long groups = (fullBlocks - first + per - 1) / per;
            // The inode count must reach into the last group without exceeding all groups. The
            // descriptor size must be 32 or 64, and the inode size a power of two from 128 up to
            // one block.
            if (fullBlocks <= first || filesPerGroup == 0 || filesPerGroup > cluster * 8 || inodes < 11 || inodes > filesPerGroup * groups || inodes <= (groups - 1) * filesPerGroup || groups < 1 || groups > 65536 || group >= groups || (descSize != 32 && descSize != 64) || !Power(inodeSize) || inodeSize < 128 || inodeSize > cluster) return null;
            var e = new ExtInfo { Blocks = fullBlocks, First = first, PerGroup = per, Inodes = inodes, InodesPerGroup = filesPerGroup, InodeSize = inodeSize, DescriptorSize = descSize, Compat = compat, Incompat = incompat, ReadOnly = ro, Checksums = (ro & 0x0400u) != 0, GroupChecksums = (ro & 0x10u) != 0, FirstInode = rev == 0 ? 11u : U32(s, 84), Super = s, Uuid = s.Skip(104).Take(16).ToArray() };
            if (e.FirstInode < 11 || e.FirstInode > inodes || ((incompat & 0x2000u) != 0 && !e.Checksums)) return null;
            if (e.Checksums) {
                // With metadata checksums, byte 373 must be 1 and the CRC of the first 1020 bytes,
                // seeded with 0xFFFFFFFF, must equal the value stored at 1020.
                if (s[373] != 1 || ExtCrc(0xFFFFFFFFu, s, 0, 1020) != U32(s, 1020)) return null;
            }
            // Bit 0x2000 supplies a stored seed; without it the seed is the CRC of the UUID.
            e.Seed = (incompat & 0x2000u) != 0 ? U32(s, 624) : ExtCrc(0xFFFFFFFFu, e.Uuid, 0, 16);
            // Descriptors follow the block holding this superblock: at start + 2048 for 1 KiB
            // blocks with the primary copy, or one block after a backup.
            e.DescriptorAt = group == 0 ? start + (first + 1) * cluster : superAt + cluster;
            if (e.DescriptorAt > start + bytes - groups * descSize) return null;
            var v = new Volume { Start = start, Length = bytes, BootAt = superAt, Cluster = cluster, Sector = 512, Ext = e, Kind = (incompat & 0xA2C0u) != 0 || e.Checksums ? "EXT4" : ((compat & 4) != 0 ? "EXT3" : "EXT2") };
            // A copy found in a group that should not hold one is rejected.
            if (group != 0 && !ExtHasSuper(e, group)) return null;
            return v;
            } catch (OverflowException) { return null; }
            catch (InvalidDataException) { return null; }
        }
        /// <summary>
        /// Divides out p while it divides n and reports whether 1 remains: 25 with 5 gives 5, then
        /// 1, so true; 15 gives 3, so false. Zero gives false.
        /// </summary>
        static bool ExtPowerOf(long n, int p) {
            while (n > 1 && n % p == 0) n /= p;
            return n == 1;
        }
        /// <summary>
        /// Group 0 always has a superblock copy. With compat bit 0x200 only the two groups listed
        /// in the superblock also have one. If read-only bit 1 is clear every group has one;
        /// otherwise only group 1 and powers of 3, 5 or 7 do.
        /// </summary>
        static bool ExtHasSuper(ExtInfo e, long group) {
            if (group == 0) return true;
            if ((e.Compat & 0x200u) != 0) {
                return group == U32(e.Super, 588) || group == U32(e.Super, 592);
            }
            return (e.ReadOnly & 1u) == 0 || group == 1 || ExtPowerOf(group, 3) || ExtPowerOf(group, 5) || ExtPowerOf(group, 7);
        }
        static void ExtBlockBounds(ExtInfo e, long block, long count) {
            // The end test is written as block > Blocks - count so the sum cannot overflow.
            if (block < e.First || count < 1 || block > e.Blocks - count) throw new InvalidDataException("EXT block outside volume.");
        }
        void ExtReserve(ExtInfo e, long block, long count) {
            ExtBlockBounds(e, block, count);
            // Reserved ranges are kept in block numbers, not bytes.
            e.Reserved.Add(new Extent { Offset = block, Length = count });
        }
        void ExtGroups(Volume v) {
            ExtInfo e = v.Ext;
            long groups = (e.Blocks - e.First + e.PerGroup - 1) / e.PerGroup;
            // Inode-table blocks are rounded up: 8192 inodes of 256 bytes in 4096-byte blocks need
            // 512 blocks.
            long table = (e.InodesPerGroup * e.InodeSize + v.Cluster - 1) / v.Cluster;
            long descBlocks = (groups * e.DescriptorSize + v.Cluster - 1) / v.Cluster;
            for (uint n = 0; n < groups; n++) {
                token.ThrowIfCancellationRequested();
                byte[] b = reader.Read(e.DescriptorAt + n * e.DescriptorSize, e.DescriptorSize);
                // The stored checksum is read first and its two bytes are zeroed, because the
                // CRC-32C form covers the whole descriptor including that field.
                ushort stored = U16(b, 30); b[30] = b[31] = 0;
                if (e.Checksums) {
                    // The CRC-32C form seeds with the group number and compares only the low 16
                    // bits.
                    uint seed = ExtCrc(e.Seed, BitConverter.GetBytes(n), 0, 4);
                    if ((ushort)ExtCrc(seed, b, 0, b.Length) != stored) throw new InvalidDataException("EXT group descriptor checksum failed.");
                } else if (e.GroupChecksums) {
                    // The CRC-16 form covers UUID, group number and descriptor, skipping the
                    // checksum bytes 30 and 31.
                    ushort crc = ExtCrc16(0xFFFF, e.Uuid, 0, 16);
                    crc = ExtCrc16(crc, BitConverter.GetBytes(n), 0, 4);
                    crc = ExtCrc16(crc, b, 0, 30);
                    if (b.Length > 32) crc = ExtCrc16(crc, b, 32, b.Length - 32);
                    if (crc != stored) throw new InvalidDataException("EXT group descriptor checksum failed.");
                }
                var g = new ExtGroup { BlockMap = U32(b, 0), InodeMap = U32(b, 4), Table = U32(b, 8), Flags = U16(b, 18), BlockChecksum = U16(b, 24), InodeChecksum = U16(b, 26) };
                if (b.Length == 64) {
                    g.BlockMap |= (long)U32(b, 32) << 32; g.InodeMap |= (long)U32(b, 36) << 32; g.Table |= (long)U32(b, 40) << 32;
                    g.BlockChecksum |= (uint)U16(b, 56) << 16; g.InodeChecksum |= (uint)U16(b, 58) << 16;
                }
                // Only the low three flag bits are accepted.
                if ((g.Flags & ~7) != 0) throw new InvalidDataException();
                // Each group's bitmaps and inode table are reserved so that file data overlapping
                // them is refused later.
                ExtReserve(e, g.BlockMap, 1); ExtReserve(e, g.InodeMap, 1); ExtReserve(e, g.Table, table);
                e.Groups.Add(g);
                // Groups with a superblock copy also reserve the descriptor blocks and, with
                // compat bit 0x10, the extra count stored at offset 206.
                if (ExtHasSuper(e, n)) ExtReserve(e, e.First + n * e.PerGroup, 1 + descBlocks + ((e.Compat & 0x10u) == 0 ? 0 : U16(e.Super, 206)));
            }
            if ((e.Incompat & 0x100u) != 0) ExtReserve(e, U64(e.Super, 360), 1);
            // Sorting and rejecting overlaps keeps Reserved ordered and disjoint, which the binary
            // search in ExtPhysical requires.
            e.Reserved = e.Reserved.OrderBy(x => x.Offset).ToList();
            for (int n = 1; n < e.Reserved.Count; n++) {
                if (e.Reserved[n].Offset < e.Reserved[n - 1].Offset + e.Reserved[n - 1].Length) {
                    throw new InvalidDataException("EXT metadata ranges overlap.");
                }
            }
        }
        byte[] ExtBitmap(Volume v, int group, bool inode) {
            ExtInfo e = v.Ext; ExtGroup g = e.Groups[group];
            // Cache key: group 3 gives 6 for its block bitmap and 7 for its inode bitmap.
            long key = (long)group * 2 + (inode ? 1 : 0);
            byte[] b;
            if (e.Bitmaps.TryGetValue(key, out b)) return b;
            // Flag bit 1 marks an uninitialised inode bitmap and bit 2 an uninitialised block
            // bitmap. ExtInodes treats this exception as "skip the group".
            if ((g.Flags & (inode ? 1u : 2u)) != 0) throw new InvalidDataException("Uninitialized EXT allocation bitmap.");
            b = reader.Read(v.Start + (inode ? g.InodeMap : g.BlockMap) * v.Cluster, v.Cluster);
            if (e.Checksums) {
                // Only the bytes covering one group's bits are checked: 8192 inodes per group give
                // 1024 bytes. With 32-byte descriptors only the low 16 bits are stored.
                uint crc = ExtCrc(e.Seed, b, 0, (int)((inode ? e.InodesPerGroup : e.PerGroup) + 7) / 8);
                uint expected = inode ? g.InodeChecksum : g.BlockChecksum;
                if ((e.DescriptorSize == 32 ? crc & 0xFFFFu : crc) != expected) throw new InvalidDataException("EXT allocation bitmap checksum failed.");
            }
            // At most 256 bitmaps are cached, and the oldest is evicted first.
            if (e.Bitmaps.Count >= 256) e.Bitmaps.Remove(e.BitmapOrder.Dequeue());
            e.Bitmaps[key] = b; e.BitmapOrder.Enqueue(key);
            return b;
        }
        static bool ExtBit(byte[] b, long bit) {
            // Bits run least significant first: bit 10 is byte 1, mask 1 << 2.
            return (b[bit / 8] & (1 << (int)(bit % 8))) != 0;
        }
        void ExtPhysical(Volume v, ExtNode node, long block, long count, List<Extent> physical) {
            ExtInfo e = v.Ext; ExtBlockBounds(e, block, count);
            int low = 0, high = e.Reserved.Count;
            // Binary search for the first reserved range ending after block. Reserved [100, 105)
            // and a request for blocks 103 to 106 find it, and since 100 < 107 the request is
            // refused.
            while (low < high) { int m = (low + high) / 2; if (e.Reserved[m].Offset + e.Reserved[m].Length <= block) low = m + 1; else high = m; }
            if (low < e.Reserved.Count && e.Reserved[low].Offset < block + count) throw new InvalidDataException("EXT data overlaps filesystem metadata.");
            for (long b = block; b < block + count; ) {
                token.ThrowIfCancellationRequested();
                // The range is split at group boundaries. With first 0 and 32768 per group, block
                // 32760 count 20 gives 8 blocks in group 0, then 12 from bit 0 of group 1.
                int grp = (int)((b - e.First) / e.PerGroup);
                long start = (b - e.First) % e.PerGroup;
                long n = Math.Min(count - (b - block), e.PerGroup - start);
                byte[] map = ExtBitmap(v, grp, false);
                for (long bit = 0; bit < n; bit++) {
                    // A live inode needs every bit set and a deleted one needs every bit clear.
                    // Otherwise the block was freed or has been reused.
                    if (ExtBit(map, start + bit) == node.Deleted) throw new InvalidDataException("EXT block allocation disagrees with inode; possible reuse.");
                }
                b += n;
            }
            // Every block accepted here is recorded, so ExtRuns can reject any block claimed
            // twice.
            physical.Add(new Extent { Offset = block, Length = count });
        }
        ExtNode ExtReadInode(Volume v, uint id, byte[] b, bool allocated) {
            ExtInfo e = v.Ext;
            // Only the regular-file and folder mode types are accepted.
            int mode = U16(b, 0) & 0xF000;
            bool directory = mode == 0x4000;
            if (mode != 0x8000 && !directory) return null;
            bool deleted = !allocated;
            uint flags = U32(b, 32), generation = U32(b, 100);
            // A deleted candidate needs thorough mode, must not be a folder, and needs a zero
            // 16-bit value at 26 and a nonzero one at 20. A live inode needs the reverse.
            if (deleted && (!thorough || directory || U16(b, 26) != 0 || U32(b, 20) == 0)
                || !deleted && (U16(b, 26) == 0 || U32(b, 20) != 0)) return null;
            // Inodes with any of these flag bits are counted as unsupported rather than rejected.
            if ((flags & 0x10300C04u) != 0) { result.Unsupported++; return null; }
            int extra = b.Length <= 128 ? 0 : U16(b, 128);
            // The extra-size field must be a multiple of 4 that fits inside the inode.
            if (extra > b.Length - 128 || extra % 4 != 0) throw new InvalidDataException();
            if (e.Checksums) {
                // The CRC runs over a copy with the checksum bytes zeroed. The high half at 130
                // exists only when the extra area is at least 4 bytes; otherwise 16 bits are
                // compared.
                var tail = (byte[])b.Clone(); uint stored = U16(b, 124); tail[124] = tail[125] = 0; bool high = extra >= 4;
                if (high) { stored |= (uint)U16(b, 130) << 16; tail[130] = tail[131] = 0; }
                uint crc = ExtCrc(ExtInodeSeed(e, id, generation), tail, 0, tail.Length);
                if ((high ? crc : crc & 0xFFFFu) != stored) throw new InvalidDataException("EXT inode checksum failed.");
            }
            long length = U32(b, 4);
            // Folder sizes use the high word only when incompat bit 0x4000 is set.
            if (!directory || (e.Incompat & 0x4000u) != 0) length |= (long)U32(b, 108) << 32;
            // Folders must be non-empty, at most 64 MiB and a whole number of blocks, and deleted
            // files must be non-empty.
            if (length < 0 || length > v.Length || (deleted && length == 0) || (directory && (length == 0 || length > 64L << 20 || length % v.Cluster != 0))) return null;
            return new ExtNode { Id = id, Bytes = b, Generation = generation, Flags = flags, Length = length, Deleted = deleted, Directory = directory };
        }
        void ExtExtentTree(Volume v, ExtNode node, byte[] b, int depth, long lower, long upper, List<ExtMap> maps, HashSet<long> visited, List<Extent> physical, bool root) {
            token.ThrowIfCancellationRequested();
            // Capacity follows the buffer: the 60-byte root holds (60 - 12) / 12 = 4 entries, and
            // a 4096-byte node holds 340.
            int entries = U16(b, 2), max = U16(b, 4), capacity = (b.Length - 12) / 12;
            // 0xF30A is the extent header magic. The stored depth must match the depth expected
            // from the parent, and index nodes cannot be empty.
            if (U16(b, 0) != 0xF30A || depth < 0 || depth > 5 || U16(b, 6) != depth || max == 0 || max > capacity || entries > max || (depth > 0 && entries == 0)) throw new InvalidDataException();
            if (!root && v.Ext.Checksums) {
                // The checksum follows the last possible entry: max 340 puts it at 12 + 4080 =
                // 4092 in a 4096-byte node. The root inside the inode is covered by the inode
                // checksum instead.
                int tail = 12 + max * 12;
                if (tail > b.Length - 4 || ExtCrc(ExtInodeSeed(v.Ext, node.Id, node.Generation), b, 0, tail) != U32(b, tail)) throw new InvalidDataException("EXT extent checksum failed.");
            }
            long end = lower;
            for (int i = 0; i < entries; i++) {
                int h = 12 + i * 12;
                // Logical starts must rise past the previous entry's end and stay below the range
                // the parent gave this node.
                long logical = U32(b, h); if (logical < end || logical >= upper) throw new InvalidDataException();
                if (depth == 0) {
                    // Lengths above 32768 mark unwritten extents holding raw - 32768 blocks;
                    // exactly 32768 is a written extent.
                    int raw = U16(b, h + 4), count = raw > 32768 ? raw - 32768 : raw;
                    long block = U32(b, h + 8) | ((long)U16(b, h + 6) << 32);
                    if (count == 0 || count > upper - logical || maps.Count >= 65536) throw new InvalidDataException();
                    maps.Add(new ExtMap { Logical = logical, Block = block, Count = count, Unwritten = raw > 32768 }); end = logical + count;
                } else {
                    // A child's range ends where the next index entry starts, or at this node's
                    // upper bound for the last entry.
                    long child = U32(b, h + 4) | ((long)U16(b, h + 8) << 32), next = (i + 1 == entries ? upper : U32(b, h + 12));
                    // visited stops cycles and caps the tree at 8192 nodes.
                    if (next <= logical || !visited.Add(child) || visited.Count > 8192) throw new InvalidDataException();
                    // Index blocks pass the same allocation and metadata checks as data blocks
                    // before they are read.
                    ExtPhysical(v, node, child, 1, physical);
                    ExtExtentTree(v, node, reader.Read(v.Start + child * v.Cluster, v.Cluster), depth - 1, logical, next, maps, visited, physical, false);
                    end = next;
                }
            }
        }
        void ExtPointers(Volume v, ExtNode node, long block, int depth, long logical, long count, List<ExtMap> maps, HashSet<long> visited, List<Extent> physical) {
            token.ThrowIfCancellationRequested();
            // A zero pointer is a hole: nothing is mapped and ExtRuns fills the gap with zeros.
            if (count <= 0 || block == 0) return;
            if (depth == 0) {
                if (maps.Count >= 1000000) throw new InvalidDataException();
                maps.Add(new ExtMap { Logical = logical, Block = block, Count = 1 }); return;
            }
            if (!visited.Add(block) || visited.Count > 8192) throw new InvalidDataException();
            ExtPhysical(v, node, block, 1, physical);
            byte[] b = reader.Read(v.Start + block * v.Cluster, v.Cluster);
            long per = 1;
            // Blocks covered by each pointer in this block: with 4096-byte blocks, 1024 pointers
            // per block, so depth 2 gives 1024 each.
            for (int k = 1; k < depth; k++) per *= (v.Cluster / 4);
            for (int i = 0; i < b.Length && count > 0; i += 4) {
                long portion = Math.Min(per, count);
                ExtPointers(v, node, U32(b, i), depth - 1, logical, portion, maps, visited, physical);
                logical += portion; count -= portion;
            }
        }
        List<Extent> ExtRuns(Volume v, ExtNode node) {
            // Blocks needed are rounded up from the byte length.
            long wanted = (node.Length + v.Cluster - 1) / v.Cluster; if (wanted > 4000000) throw new InvalidDataException("EXT file exceeds the four-million-block verification limit.");
            var maps = new List<ExtMap>(); var visited = new HashSet<long>(); var physical = new List<Extent>();
            // Inode flag 0x80000 selects an extent tree, which incompat bit 0x40 must permit.
            if ((node.Flags & 0x80000u) != 0) {
                if ((v.Ext.Incompat & 0x40u) == 0) throw new InvalidDataException();
                var root = node.Bytes.Skip(40).Take(60).ToArray();
                ExtExtentTree(v, node, root, U16(root, 6), 0, 1L << 32, maps, visited, physical, true);
            } else {
                long logical = 0;
                for (int i = 0; i < 15 && logical < wanted; i++) {
                    // Slots 0 to 11 are direct, and slots 12, 13 and 14 have depth 1, 2 and 3.
                    // With 4096-byte blocks they span 1, 1024, 1048576 and 1073741824 blocks.
                    int depth = i < 12 ? 0 : i - 11;
                    long span = 1;
                    for (int k = 0; k < depth; k++) span *= (v.Cluster / 4);
                    ExtPointers(v, node, U32(node.Bytes, 40 + i * 4), depth, logical, Math.Min(span, wanted - logical), maps, visited, physical);
                    logical += span;
                }
                // A file larger than all 15 slots can map is rejected.
                if (logical < wanted) throw new InvalidDataException();
            }
            var runs = new List<Extent>(); long end = 0, mapped = 0;
            foreach (ExtMap m in maps) {
                if ((mapped += m.Count) > 4000000) throw new InvalidDataException();
                ExtPhysical(v, node, m.Block, m.Count, physical);
                if (m.Logical < end) throw new InvalidDataException();
                // Maps past the end of the file are allowed only when unwritten.
                if (m.Logical >= wanted) { if (!m.Unwritten) throw new InvalidDataException(); continue; }
                // Gaps become zero runs measured in bytes. With 4096-byte blocks, maps at logical
                // 0 (2 blocks) and 5 (1 block) give 8192 bytes of data, 12288 zero bytes, then
                // 4096 bytes.
                if (m.Logical > end) runs.Add(new Extent { Zero = true, Length = (m.Logical - end) * v.Cluster });
                long count = Math.Min(m.Count, wanted - m.Logical);
                var add = new Extent { Zero = m.Unwritten, Offset = v.Start + m.Block * v.Cluster, Length = count * v.Cluster };
                // Written runs that continue on disk are merged into one extent.
                if (runs.Count > 0 && !add.Zero && !runs.Last().Zero && runs.Last().Offset + runs.Last().Length == add.Offset) runs.Last().Length += add.Length;
                else runs.Add(add);
                end = m.Logical + count;
            }
            var sorted = physical.OrderBy(x => x.Offset).ToList();
            // physical holds both index and data blocks, so any overlap means a block is used
            // twice or the tree loops.
            for (int i = 1; i < sorted.Count; i++) if (sorted[i].Offset < sorted[i - 1].Offset + sorted[i - 1].Length) throw new InvalidDataException("EXT repeated/cyclic physical blocks.");
            if (node.Deleted && maps.Count == 0) throw new InvalidDataException();
            if (end < wanted) runs.Add(new Extent { Zero = true, Length = (wanted - end) * v.Cluster });
            // Folders with holes or unwritten parts are refused.
            if (node.Directory && runs.Any(x => x.Zero)) throw new InvalidDataException();
            return runs;
        }
        /// <summary>
        /// Reads the directories into the folder tree, then saves each regular file under the
        /// name a directory gives it. In thorough mode a deleted inode is saved too when a
        /// directory still holds its removed entry.
        /// </summary>
        void ScanExt(Volume v) {
            // Failing descriptors or overlapping metadata rejects the whole volume.
            try { ExtGroups(v); }
            catch (InvalidDataException x) { result.Rejected++; log.WriteLine(v.Kind + " at byte " + v.Start + " skipped: " + x.Message); return; }
            // Inode 2 is the root folder.
            folders[FolderKey(v, 2)] = new FolderNode { Root = true };
            var names = new Dictionary<uint, KeyValuePair<string, uint>>();
            var removed = new Dictionary<uint, KeyValuePair<string, uint>>();
            var directories = new List<ExtNode>();
            // All folder inodes are collected before any are read, so names gathered from every
            // folder are available to the file pass.
            ExtInodes(v, "Reading EXT folders", true, directories.Add);
            foreach (ExtNode d in directories) {
                try {
                    foreach (Extent run in ExtRuns(v, d))
                        for (long o = 0; o < run.Length; o += v.Cluster) ExtDirectory(reader.Read(run.Offset + o, v.Cluster), d.Id, names, removed);
                } catch (InvalidDataException) { result.Rejected++; } catch (OverflowException) { result.Rejected++; }
            }
            KeyValuePair<string, uint> entry;
            // Folders are registered only after every folder is read, so a parent's name is known
            // regardless of inode order.
            foreach (ExtNode d in directories)
                if (names.TryGetValue(d.Id, out entry)) RegisterFolder(FolderKey(v, d.Id), new FolderNode { Name = entry.Key, Parent = FolderKey(v, entry.Value) });
            ExtInodes(v, "Searching EXT file records", false, f => {
                // A live name is used first; a removed name is used only for a deleted inode.
                // Inodes without a name are not saved, and errors thrown by ExtRuns here are
                // counted as rejected by ExtInodes.
                if (!names.TryGetValue(f.Id, out entry) && !(f.Deleted && removed.TryGetValue(f.Id, out entry))) return;
                Save(entry.Key, v.Kind + " / " + entry.Key + " (folder unknown)", (f.Deleted ? "Deleted record" : "Surviving record") + " · check contents",
                    f.Length, ExtRuns(v, f), null, "ext:" + v.Start + ":" + f.Id + ":" + f.Generation, FolderKey(v, entry.Value), Prefix(v), f.Deleted ? "EXT deleted records" : "File records", 0);
            });
        }
        /// <summary>
        /// Walks every inode table and hands each folder inode, or each other inode, that
        /// ExtReadInode accepts to the action. A damaged inode, or one the action finds damaged,
        /// is counted as rejected.
        /// </summary>
        void ExtInodes(Volume v, string message, bool directories, Action<ExtNode> each) {
            ExtInfo e = v.Ext;
            for (int g = 0; g < e.Groups.Count; g++) {
                // Reports progress using the byte offset of the group's first block.
                Update((e.First + g * e.PerGroup) * v.Cluster, message);
                byte[] map;
                // A group whose inode bitmap was never initialised has never held an inode.
                try { map = ExtBitmap(v, g, true); } catch (InvalidDataException) { continue; }
                // Tables are read 4096 inodes at a time: with 256-byte inodes that is 1 MiB per
                // read.
                for (long i = 0; i < e.InodesPerGroup; i += 4096) {
                    long count = Math.Min(4096, e.InodesPerGroup - i);
                    byte[] table = reader.Read(v.Start + e.Groups[g].Table * v.Cluster + i * e.InodeSize, (int)(count * e.InodeSize));
                    for (long k = 0; k < count; k++) {
                        // Inode numbers start at 1: with 8192 inodes per group, the first inode of
                        // group 1 is 8193.
                        long id = g * e.InodesPerGroup + i + k + 1;
                        // Inodes below the first ordinary one are reserved, except the root folder.
                        // Each walk takes either the folder inodes or all the others.
                        if (id > e.Inodes || (id < e.FirstInode && id != 2) || ((U16(table, (int)(k * e.InodeSize)) & 0xF000) == 0x4000) != directories) continue;
                        byte[] b = new byte[e.InodeSize]; Buffer.BlockCopy(table, (int)(k * e.InodeSize), b, 0, b.Length);
                        // The inode bitmap bit decides whether the inode is treated as live or
                        // deleted.
                        try { ExtNode node = ExtReadInode(v, (uint)id, b, ExtBit(map, i + k)); if (node != null) each(node); }
                        catch (InvalidDataException) { result.Rejected++; } catch (OverflowException) { result.Rejected++; }
                    }
                }
            }
        }
        /// <summary>
        /// Reads one directory block. A live entry names its inode. Removing an entry only adds
        /// its length to the entry before it, so whole entries found in the space after a live
        /// name are removed ones, kept apart as names for deleted inodes.
        /// </summary>
        static void ExtDirectory(byte[] b, uint folder, Dictionary<uint, KeyValuePair<string, uint>> names, Dictionary<uint, KeyValuePair<string, uint>> removed) {
            for (int p = 0; p <= b.Length - 12; ) {
                uint id = U32(b, p); int length = U16(b, p + 4), n = b[p + 6];
                // Entry lengths are 4-byte multiples of at least 12 that hold the name and stay in
                // the block; anything else ends the block.
                if (length < 12 || length % 4 != 0 || length > b.Length - p || 8 + n > length) return;
                string name = Encoding.UTF8.GetString(b, p + 8, n);
                // The first live name found for an inode is kept, and dot entries are ignored.
                if (id != 0 && n > 0 && name != "." && name != ".." && !names.ContainsKey(id)) names[id] = new KeyValuePair<string, uint>(name, folder);
                // The slack begins after the live name rounded up to 4 bytes: a 5-byte name ends
                // at 8 + 5 = 13, rounded to 16.
                for (int q = p + ((8 + n + 3) & ~3); q <= p + length - 12; q += 4) {
                    uint lost = U32(b, q); int size = U16(b, q + 4), m = b[q + 6];
                    // File types run from 1 to 7.
                    if (lost == 0 || m == 0 || size < 8 + m || size % 4 != 0 || 8 + m > p + length - q || b[q + 7] < 1 || b[q + 7] > 7) continue;
                    string old = Encoding.UTF8.GetString(b, q + 8, m);
                    // Names that NameOK refuses are ignored, and the first removed name seen for
                    // an inode wins.
                    if (NameOK(old) && !removed.ContainsKey(lost)) removed[lost] = new KeyValuePair<string, uint>(old, folder);
                    // Together with the loop's own 4-byte step, this moves q past the rounded
                    // entry just read.
                    q += ((8 + m + 3) & ~3) - 4;
                }
                p += length;
            }
        }
    }
}
