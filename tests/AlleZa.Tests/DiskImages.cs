/*
 * Builds the disk images and the expected contents that the recovery tests scan and compare
 * against. Images are made by running external file-system tools through Tool, and raw bytes are
 * written directly where no tool does the job. Files and Carved hold the expected bytes, keyed by
 * the path or type a scan reports, and the builders write those same arrays into the volumes. Disk
 * lays four volumes and the carved files into one MBR image, once per process. Ext4 builds a
 * standalone volume for tests that change it, and Scan runs a recovery over an image and waits for
 * its session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlleZa.Tests
{
    /// Disk images for the engine tests, made with Debian's file-system tools (nothing is mounted).
    static class DiskImages
    {
        internal static string Tool(string file, string arguments)
        {
            // Both streams are redirected so stdout can be returned and the error text placed in
            // the exception; a non-zero exit stops the test with the full command line.
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(file + " " + arguments + ": " + error);
                return output;
            }
        }

        /// <summary>
        /// Builds numbered lines; for example, Text("x", 2) gives the 8 bytes of "x 0\nx 1\n".
        /// </summary>
        static byte[] Text(string line, int lines) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, lines).Select(i => line + " " + i + "\n")));

        /// The files the volumes hold, by the path a scan gives them back under.
        internal static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            [@"FAT16-volume-1048576\DOCS\NOTE.TXT"] = Text("A note kept on the FAT volume", 400),
            [@"NTFS-volume-4194304\report.docx"] = Document(),
            [@"NTFS-volume-4194304\zeros.bin"] = new byte[8192],
            [@"NTFS-volume-4194304\packed.txt"] = Enumerable.Range(0, 8192).Select(i => (byte)('a' + i / 4096)).ToArray(),
            [@"EXT4-volume-6291456\docs\deep\notes.txt"] = Text("Notes kept two folders down on ext4", 600),
        };
        /// <summary>
        /// These 12 lines are written as GONE.TXT on FAT and gone.txt on ext4 and then deleted
        /// there; recovered deleted files are compared with these bytes.
        /// </summary>
        internal static readonly byte[] Deleted = Text("This file was deleted", 12);

        /// A Word document: the three parts the engine and the text preview look for.
        internal static byte[] Document()
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "word/document.xml" })
                        using (var writer = new StreamWriter(zip.CreateEntry(part).Open()))
                            writer.Write(part == "word/document.xml" ? "<w:document xmlns:w=\"w\"><w:body><w:p><w:r><w:t>Quarterly report</w:t></w:r></w:p></w:body></w:document>" : "<Types/>");
                // The zip was opened with leaveOpen so the memory stream outlives it, and its
                // central directory is only written when the zip is disposed, which is why ToArray
                // comes after the inner using ends.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// CRC-32 with the reflected polynomial 0xEDB88320, starting from all ones and inverted at
        /// the end, as PNG chunks require.
        /// </summary>
        static uint Crc(byte[] b, int at, int count)
        {
            uint c = uint.MaxValue;
            // (uint)-(int)(c & 1) is all ones when the low bit is set and zero otherwise, so the
            // polynomial is XORed in without a branch.
            for (int i = at; i < at + count; i++) { c ^= b[i]; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            return ~c;
        }
        /// <summary>
        /// Each value becomes four big-endian bytes by reversing BitConverter's order, which
        /// assumes a little-endian machine; Big(512) gives 00 00 02 00.
        /// </summary>
        static byte[] Big(params uint[] values) => values.SelectMany(v => BitConverter.GetBytes(v).Reverse()).ToArray();
        /// <summary>
        /// An MP4 box is a 32-bit size that counts its own 8-byte header, then the four-letter
        /// type, then the parts; Box("mdat", sample) is 8 + 9 = 17 bytes.
        /// </summary>
        static byte[] Box(string type, params byte[][] parts) => Big((uint)(8 + parts.Sum(p => p.Length))).Concat(Encoding.ASCII.GetBytes(type)).Concat(parts.SelectMany(p => p)).ToArray();
        static byte[] Chunk(string type, byte[] data)
        {
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // A PNG chunk is the data length, then type and data, then a CRC computed over the
            // type and data only.
            return Big((uint)data.Length).Concat(body).Concat(Big(Crc(body, 0, body.Length))).ToArray();
        }

        /// Files for the content search: a JPEG, a PNG, a Word document and an H.264 MP4.
        internal static readonly Dictionary<string, byte[]> Carved = new Dictionary<string, byte[]>
        {
            ["jpg"] = new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 1, 0, 1, 1, 1, 0x11, 0, 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0, 0x12, 0x34, 0x56, 0xFF, 0xD9 },
            ["png"] = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Chunk("IHDR", Big(1, 1).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray()))
                .Concat(Chunk("IDAT", new byte[] { 0x78, 0x9C, 0x63, 0x60, 0, 0, 0, 2, 0, 1 })).Concat(Chunk("IEND", new byte[0])).ToArray(),
            ["docx"] = Document(),
            ["mp4"] = Movie(),
        };

        /// One IDR frame of H.264 in an MP4: ftyp, mdat and a moov whose tables point at it.
        static byte[] Movie()
        {
            // The result is 24 bytes: an 8-byte header plus 4, 4 and 8 bytes of payload. The chunk
            // offset in stco depends on this length.
            byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), Big(512), Encoding.ASCII.GetBytes("isomavc1"));
            byte[] sample = { 0, 0, 0, 5, 0x65, 0x88, 0x84, 0x21, 0xA0 };
            var avc1 = Box("avc1", new byte[78], Box("avcC", new byte[] { 1, 0x42, 0, 0x1E, 0xFF, 0xE0, 0 }));
            // The single chunk offset is ftyp.Length + 8 = 32, the first byte after the mdat
            // header, because mdat follows ftyp directly; stsz records the sample's 9 bytes.
            var stbl = Box("stbl", Box("stsd", Big(0, 1), avc1), Box("stts", Big(0, 1, 1, 1)), Box("stsc", Big(0, 1, 1, 1, 1)),
                Box("stsz", Big(0, 0, 1, (uint)sample.Length)), Box("stco", Big(0, 1, (uint)ftyp.Length + 8)));
            return ftyp.Concat(Box("mdat", sample)).Concat(Box("moov", Box("mvhd", new byte[100]), Box("trak", Box("mdia", Box("minf", stbl))))).ToArray();
        }

        static string Volume(string folder, string name, string size)
        {
            string image = Path.Combine(folder, name + ".img");
            // Sizes are given in megabytes, so "2M" becomes 2 << 20 = 2097152 bytes; the file is
            // only sized, and a format tool fills it.
            using (var file = File.Create(image)) file.SetLength(long.Parse(size.TrimEnd('M')) << 20);
            return image;
        }
        /// <summary>
        /// Writes the data under a random GUID name so each tool copy has its own source file; the
        /// name inside the volume is given separately.
        /// </summary>
        static string Put(string folder, byte[] data) { string file = Path.Combine(folder, Guid.NewGuid().ToString("N")); File.WriteAllBytes(file, data); return file; }

        /// The ext4 volume: docs/deep/notes.txt, an empty later.txt, and gone.txt deleted with debugfs.
        internal static string Ext4(string folder)
        {
            string tree = Path.Combine(folder, "tree"), image = Volume(folder, "ext4", "2M");
            Directory.CreateDirectory(Path.Combine(tree, "docs", "deep"));
            File.WriteAllBytes(Path.Combine(tree, "docs", "deep", "notes.txt"), Files[@"EXT4-volume-6291456\docs\deep\notes.txt"]);
            File.WriteAllBytes(Path.Combine(tree, "gone.txt"), Deleted);
            // later.txt is empty and owns no blocks, so a test can later allocate it into the
            // first free block.
            File.WriteAllBytes(Path.Combine(tree, "later.txt"), new byte[0]);
            // -b 1024 sets 1024-byte blocks, which the inode position arithmetic in the engine
            // tests relies on, and -d copies the tree in while formatting.
            Tool("mke2fs", "-q -t ext4 -b 1024 -d \"" + tree + "\" \"" + image + "\"");
            // Removing gone.txt after formatting leaves its inode and data blocks on the volume as
            // a deleted record.
            Tool("debugfs", "-w -R \"rm /gone.txt\" \"" + image + "\"");
            return image;
        }

        /// Makes a root file that ntfscp wrote NTFS-compressed, as Windows stores it: each 4096-byte
        /// chunk, one repeated byte, becomes an LZNT1 literal and a back-reference in the file's first
        /// cluster, and $DATA becomes one 16-cluster compression unit with a sparse tail.
        static void Compress(string image, string name)
        {
            byte[] volume = File.ReadAllBytes(image), data = Files[@"NTFS-volume-4194304\" + name];
            // The cluster size comes from the boot sector: bytes per sector (the 16-bit value at
            // byte 11) times sectors per cluster (byte 13).
            int cluster = BitConverter.ToUInt16(volume, 11) * volume[13];
            // Starts at the MFT, whose first cluster is the 64-bit value at byte 48, and steps one
            // 1024-byte record at a time until it reaches the record naming the file.
            for (int at = (int)BitConverter.ToInt64(volume, 48) * cluster; ; at += 1024)
            {
                byte[] r = new byte[1024]; Array.Copy(volume, at, r, 0, 1024);
                // usa is the update sequence array's offset, off is the first attribute's offset,
                // and used is the number of bytes in use in the record.
                int usa = BitConverter.ToUInt16(r, 4), off = BitConverter.ToUInt16(r, 20), used = BitConverter.ToInt32(r, 24);
                // Restores the saved words over the last two bytes of each 512-byte sector so the
                // record reads as its true contents; the step is reversed before the record is
                // written back.
                for (int s = 1; s <= 2; s++) Array.Copy(r, usa + s * 2, r, s * 512 - 2, 2);
                // A record whose UTF-16 text contains the name is taken to be the file's record.
                if (!Encoding.Unicode.GetString(r).Contains(name)) continue;
                while (BitConverter.ToInt32(r, off) != 0x80) off += BitConverter.ToInt32(r, off + 4);
                // Having skipped attributes by their lengths to reach the $DATA attribute (type
                // 0x80), this keeps its length, reads head as the first run-list byte at offset
                // 64, and reads lcn as two bytes of the run's start cluster, found after the
                // length bytes counted by head's low nibble.
                int length = BitConverter.ToInt32(r, off + 4), head = r[off + 64], lcn = BitConverter.ToUInt16(r, off + 65 + (head & 15));
                // The new 80-byte attribute keeps the first 64 header bytes and adds a compressed
                // size of one cluster. Then comes a run list: one cluster at lcn, a sparse run of
                // 15 clusters, and a zero end byte with padding.
                var attribute = r.Skip(off).Take(64).Concat(BitConverter.GetBytes((long)cluster)).Concat(new byte[] { 0x21, 1, (byte)lcn, (byte)(lcn >> 8), 0x01, 15, 0, 0 }).ToArray();
                // Sets the length to 80, the compressed flag at byte 12, and the last VCN to 15,
                // since 1 + 15 clusters make up one unit.
                BitConverter.GetBytes(80).CopyTo(attribute, 4); attribute[12] = 1; BitConverter.GetBytes(15L).CopyTo(attribute, 24);
                // The run list starts at byte 72, and a compression unit of 4 means 2^4 = 16
                // clusters. The allocated size is set to 16 clusters.
                attribute[32] = 72; attribute[34] = 4; BitConverter.GetBytes(16L * cluster).CopyTo(attribute, 40);
                // Splices the new attribute in place of the old one and cuts the record back to
                // 1024 bytes.
                var record = r.Take(off).Concat(attribute).Concat(r.Skip(off + length)).Take(1024).ToArray();
                // Bytes in use change by the difference between the new 80 bytes and the old
                // attribute's length.
                BitConverter.GetBytes(used + 80 - length).CopyTo(record, 24);
                // Saves each sector's last two bytes into its slot in the array, then stamps the
                // update sequence number over them, so the record is protected again as it is on
                // disk.
                for (int s = 1; s <= 2; s++) { Array.Copy(record, s * 512 - 2, record, usa + s * 2, 2); Array.Copy(record, usa, record, s * 512 - 2, 2); }
                record.CopyTo(volume, at);
                byte[] chunks = new byte[cluster];
                // The 8192 bytes make two 4096-byte chunks, so 12 bytes are written and the rest
                // of the cluster stays zero.
                for (int c = 0; c < data.Length / 4096; c++) new byte[] { 3, 0xB0, 2, data[c * 4096], 0xFC, 0x0F }.CopyTo(chunks, c * 6);
                // Overwrites the file's first cluster, which the new run list names as its only
                // stored cluster.
                chunks.CopyTo(volume, lcn * cluster);
                File.WriteAllBytes(image, volume);
                return;
            }
        }

        /// An MBR disk: FAT16 at 1 MiB, NTFS at 4 MiB, ext4 at 6 MiB, an empty exFAT at 8 MiB, and
        /// the carved files in free space from 12 MiB, 512-byte aligned.
        internal static readonly Lazy<string> Disk = new Lazy<string>(() =>
        {
            // Built once per test process on the first use of Value, then shared by every test
            // that scans it. The volume offsets become the names a scan reports. FAT starts at 1
            // MiB (1048576), and NTFS follows at 4 MiB after FAT's 3 MiB. Ext4 comes at 6 MiB
            // (6291456) after NTFS's 2 MiB, and exFAT at 8 MiB, ending at 12 MiB.
            string folder = Programs.TempFolder(), disk = Path.Combine(folder, "disk.img");
            string fat = Volume(folder, "fat", "3M"), ntfs = Volume(folder, "ntfs", "2M"), exfat = Volume(folder, "exfat", "4M");
            Tool("mkfs.vfat", "-F 16 -s 1 \"" + fat + "\"");
            Tool("mmd", "-i \"" + fat + "\" ::/DOCS");
            Tool("mcopy", "-i \"" + fat + "\" \"" + Put(folder, Files[@"FAT16-volume-1048576\DOCS\NOTE.TXT"]) + "\" ::/DOCS/NOTE.TXT");
            Tool("mcopy", "-i \"" + fat + "\" \"" + Put(folder, Deleted) + "\" ::/GONE.TXT");
            // Deleting after copying leaves GONE.TXT as a deleted directory entry, with its data
            // still in place.
            Tool("mdel", "-i \"" + fat + "\" ::/GONE.TXT");
            Tool("mkntfs", "-F -Q -q \"" + ntfs + "\"");
            foreach (string name in new[] { "report.docx", "zeros.bin", "packed.txt" })
                Tool("ntfscp", "\"" + ntfs + "\" \"" + Put(folder, Files[@"NTFS-volume-4194304\" + name]) + "\" " + name);
            // Must run after ntfscp has written packed.txt, because it edits that file's record in
            // the finished image.
            Compress(ntfs, "packed.txt");
            Tool("mkfs.exfat", "\"" + exfat + "\"");
            using (var output = File.Create(disk))
            {
                // The image is 13 MiB: the volumes fill 1 to 12 MiB, the carved files go into the
                // last MiB, and the rest stays zero.
                output.SetLength(13 << 20);
                var mbr = new byte[512]; mbr[510] = 0x55; mbr[511] = 0xAA;
                var volumes = new[] { fat, ntfs, Ext4(folder), exfat }; long at = 1 << 20;
                for (int i = 0; i < volumes.Length; i++)
                {
                    byte[] data = File.ReadAllBytes(volumes[i]);
                    output.Position = at; output.Write(data, 0, data.Length);
                    // Partition entry i starts at 446 + 16 × i, and every entry gets the same type
                    // byte.
                    mbr[446 + i * 16 + 4] = 0x83;
                    // Start and length are counted in 512-byte sectors; the FAT volume gets a
                    // start of 1048576 / 512 = 2048 and a length of 3145728 / 512 = 6144.
                    BitConverter.GetBytes((uint)(at / 512)).CopyTo(mbr, 446 + i * 16 + 8);
                    BitConverter.GetBytes((uint)(data.Length / 512)).CopyTo(mbr, 446 + i * 16 + 12);
                    // Volumes are packed back to back, so each one's start follows from the sizes
                    // of those before it.
                    at += data.Length;
                }
                output.Position = 0; output.Write(mbr, 0, 512);
                at = 12 << 20;
                // Each file starts at the next multiple of 4096 after the previous one; the
                // 30-byte JPEG, for example, takes (30 + 4095) / 4096 × 4096 = 4096 bytes.
                foreach (var file in Carved.Values) { output.Position = at; output.Write(file, 0, file.Length); at += (file.Length + 4095) / 4096 * 4096; }
            }
            return disk;
        });

        /// A scan through RecoveryRunner as the Rescue window starts and polls it.
        internal static RecoverySession Scan(string image, bool fileRecords, bool thorough)
        {
            using (var runner = new RecoveryRunner(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Each scan writes into a fresh temporary folder, so runs never share output.
                runner.Start(RecoverySource.Image(image), Programs.TempFolder(), "All files", fileRecords, thorough);
                // Polls every 100 ms and gives up after about 1200 polls, roughly two minutes; the
                // session is returned only after Poll reports that the run ended.
                for (int i = 0; !runner.Poll(); i++) { if (i > 1200) throw new TimeoutException("The scan did not finish."); Thread.Sleep(100); }
                return runner.Session;
            }
        }
    }
}
