using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace AlleZa
{
    public static class DiskImaging
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MBDRIMG1");
        internal const int BlockSize = 4 * 1024 * 1024;
        private const int MinimumRead = 4 * 1024;
        /// <summary>
        /// Free space that must remain on the destination beyond the image, 128 MiB.
        /// </summary>
        private const long Reserve = 128L << 20;

        private static byte[] Hash(byte[] bytes) { using (var h = SHA256.Create()) return h.ComputeHash(bytes); }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        /// <summary>
        /// Low word of the HRESULT, treated here as a media error. Only these codes lead to
        /// zero-filling. Every other IOException stops imaging.
        /// </summary>
        internal static bool MediaError(IOException ex) { int code = ex.HResult & 0xFFFF; return code == 0x17 || code == 0x1B || code == 1117; }

        private static string SafePath(string path)
        {
            path = Path.GetFullPath(path);
            Safety.RequireLocalPath(path);
            Safety.RejectReparsePoints(path);
            return path;
        }

        public static ImageCopyResult Run(RecoverySource source, string parent, string resumeManifest, string appDirectory, System.Threading.CancellationToken token, Action<ImageProgress> progress)
        {
            string folder = resumeManifest == null ? null : Path.GetDirectoryName(SafePath(resumeManifest));
            if (resumeManifest != null && !string.Equals(Path.GetFileName(resumeManifest), "image.xml", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose the image.xml file in the saved image folder.");
            string destination = folder ?? SafePath(parent);
            Safety.Validate(source, destination, appDirectory);
            using (var input = new ImageInput(source))
            {
                if (folder == null)
                {
                    // The whole source length is checked up front, and each block is checked again
                    // during the copy through available().
                    if (new DriveInfo(Safety.VolumeRoot(destination)).AvailableFreeSpace < input.Length + Reserve)
                        throw new IOException("The image needs room for the whole source device, plus 128 MiB. Choose a larger destination.");
                    folder = Path.Combine(destination, "Image-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                }
                return Copy(input, source, folder, resumeManifest != null, token, progress, () => new DriveInfo(Safety.VolumeRoot(destination)).AvailableFreeSpace);
            }
        }

        private static long[] SampleOffsets(long length)
        {
            // Samples are taken at the start, the middle and the last 4 KiB-aligned offset, all
            // rounded down to 4 KiB. Distinct drops repeats on small sources. For example, a
            // 6000-byte source gives 0, 0 and 4096, which leaves two samples.
            return new[] { 0L, length / 2 / MinimumRead * MinimumRead, (length - 1) / MinimumRead * MinimumRead }.Distinct().ToArray();
        }

        private static string[] Fingerprints(IImageInput input, System.Threading.CancellationToken token)
        {
            var values = new List<string>();
            foreach (long offset in SampleOffsets(input.Length))
            {
                token.ThrowIfCancellationRequested();
                // The last sample may be shorter than 4 KiB when the length is not a multiple of
                // it.
                try { values.Add(Hex(Hash(input.Read(offset, (int)Math.Min(MinimumRead, input.Length - offset))))); }
                catch (IOException ex) { if (!MediaError(ex)) throw; values.Add("UNREADABLE"); }
            }
            // At least one readable sample is required, otherwise resume could not tell this
            // source from another one.
            if (values.All(s => s == "UNREADABLE")) throw new IOException("None of the source identity samples could be read. Imaging was not started.");
            return values.ToArray();
        }

        private static ImageManifest LoadManifest(string path)
        {
            // A valid manifest is small and never benefits from external entities.
            // Refuse unexpectedly large input before parsing so a damaged or malicious
            // file cannot force the desktop process to read an unbounded XML document.
            if (new FileInfo(path).Length > 64 * 1024) throw new IOException("The image progress record is invalid.");
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
                return (ImageManifest)new XmlSerializer(typeof(ImageManifest)).Deserialize(reader);
        }

        private static void AddGap(List<ImageGap> gaps, long at, long length)
        {
            // A gap that starts where the previous one ends is merged into it, so a long bad run
            // takes one entry.
            if (gaps.Count > 0 && gaps[gaps.Count - 1].Offset + gaps[gaps.Count - 1].Length == at) { gaps[gaps.Count - 1].Length += length; return; }
            // Bound memory and report growth even on a damaged or deliberately fragmented source.
            if (gaps.Count >= 100000) throw new IOException("Too many separate unreadable areas. Imaging stopped; earlier progress is saved.");
            gaps.Add(new ImageGap { Offset = at, Length = length });
        }

        // Read a bounded region, subdividing around media errors without seeking or writing the source.
        private static void ReadRegion(IImageInput input, long at, byte[] buffer, int target, int count, List<ImageGap> gaps, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                byte[] data = input.Read(at, count);
                // A short read without an error is treated as fatal, not as a gap, because its
                // missing bytes are neither known to be bad nor zero-filled.
                if (data.Length != count) throw new EndOfStreamException("Incomplete source read; imaging stopped.");
                Buffer.BlockCopy(data, 0, buffer, target, count);
            }
            catch (IOException ex)
            {
                if (!MediaError(ex)) throw;
                // Once a failing region is 4 KiB or less it is recorded as a gap. The buffer there
                // keeps its zeros, because each block array is newly allocated.
                if (count <= MinimumRead) { AddGap(gaps, at, count); return; }
                // Large failing regions are retried in 64 KiB pieces, and failing 64 KiB pieces in
                // 4 KiB pieces. A bad sector therefore costs at most 4 KiB of zeros while most
                // surrounding data is kept.
                int step = count > 64 * 1024 ? 64 * 1024 : MinimumRead;
                for (int done = 0; done < count; done += step)
                    ReadRegion(input, at + done, buffer, target + done, Math.Min(step, count - done), gaps, token);
            }
        }

        private static byte[] Record(long at, byte[] data, List<ImageGap> gaps)
        {
            using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory))
            {
                writer.Write(at); writer.Write(data.Length); writer.Write(Hash(data)); writer.Write(gaps.Count);
                foreach (var gap in gaps) { writer.Write(gap.Offset); writer.Write(gap.Length); }
                writer.Flush(); return memory.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read == 0) throw new IOException("The saved image is shorter than its progress record.");
                total += read;
            }
            return buffer;
        }

        private static long Replay(FileStream journal, FileStream image, ImageManifest manifest, List<ImageGap> gaps, System.Threading.CancellationToken token, Action<ImageProgress> progress, out long validEnd)
        {
            var reader = new BinaryReader(journal, Encoding.UTF8, true);
            // The journal header must match the manifest's Id, the total source length and
            // BlockSize, so a journal from another image, or one written with a different block
            // size, can never be replayed onto this image.
            if (!ReadExactly(journal, 8).SequenceEqual(Magic) || !ReadExactly(journal, 16).SequenceEqual(Guid.Parse(manifest.Id).ToByteArray()) || reader.ReadInt64() != manifest.Length || reader.ReadInt32() != BlockSize) throw new IOException("The image and its progress record do not belong together.");
            long copied = 0; long unreadable = 0; validEnd = journal.Position;
            while (journal.Position < journal.Length)
            {
                token.ThrowIfCancellationRequested();
                // A power failure can leave a partially written committed record.
                if (journal.Length - journal.Position < 4) break;
                int length = reader.ReadInt32();
                // Record body is 48 fixed bytes (8 offset, 4 count, 32 SHA-256, 4 gap count) plus
                // 16 bytes per gap. At most BlockSize / MinimumRead = 1024 gaps fit in one block,
                // so the largest valid body is 48 + 1024 * 16 = 16432 bytes.
                if (length < 48 || length > 48 + (BlockSize / MinimumRead) * 16 || (length - 48) % 16 != 0) throw new IOException("The image progress record is damaged.");
                // A record whose body or 32-byte checksum is cut short is treated as uncommitted.
                // Replay stops here, and validEnd stays at the end of the last whole record so the
                // tail is truncated later.
                if (journal.Length - journal.Position < length + 32) break;
                byte[] body = ReadExactly(journal, length);
                byte[] sum = ReadExactly(journal, 32);
                if (!Hash(body).SequenceEqual(sum)) throw new IOException("The image progress record failed its checksum.");
                using (var part = new BinaryReader(new MemoryStream(body)))
                {
                    long at = part.ReadInt64(); int count = part.ReadInt32(); byte[] block = part.ReadBytes(32); int gapCount = part.ReadInt32();
                    // Records must be contiguous from offset zero, and each must cover a full
                    // block except the last, so copied always equals the end of the verified
                    // prefix.
                    if (at != copied || count != Math.Min(BlockSize, manifest.Length - copied) || count <= 0 || gapCount != (length - 48) / 16) throw new IOException("The saved image progress is inconsistent.");
                    image.Position = at;
                    // Each saved block is rehashed against its journal entry, so resume never
                    // builds on image bytes that changed after they were committed.
                    if (!Hash(ReadExactly(image, count)).SequenceEqual(block)) throw new IOException("A saved image block has changed. Resume was blocked to protect the existing copy.");
                    long previous = at;
                    for (int i = 0; i < gapCount; i++)
                    {
                        long gapAt = part.ReadInt64(), gapLength = part.ReadInt64();
                        // Gaps must be ascending, non-overlapping, 4 KiB aligned and inside their
                        // block. Only a gap that ends exactly at the source length may have a
                        // length that is not a multiple of 4 KiB.
                        if (gapAt < previous || gapAt % MinimumRead != 0 || gapLength <= 0 || gapAt > at + count - gapLength || (gapLength % MinimumRead != 0 && gapAt + gapLength != manifest.Length)) throw new IOException("An unreadable-area entry is invalid.");
                        AddGap(gaps, gapAt, gapLength); unreadable += gapLength; previous = gapAt + gapLength;
                    }
                    copied += count;
                }
                validEnd = journal.Position;
                if (progress != null) progress(new ImageProgress { Stage = "Verifying saved image", Done = copied, Total = manifest.Length, Unreadable = unreadable });
            }
            return copied;
        }

        internal static ImageCopyResult Copy(IImageInput input, RecoverySource source, string folder, bool resume, System.Threading.CancellationToken token, Action<ImageProgress> progress, Func<long> available)
        {
            folder = SafePath(folder);
            // A 512-byte minimum applies. The upper bound keeps offset arithmetic, such as the
            // journal's 64-bit positions plus block size, below long.MaxValue.
            if (input.Length < 512 || input.Length > 9223372036720558079)
                throw new IOException("Unsupported source length.");
            ImageManifest manifest;
            string manifestPath = Path.Combine(folder, "image.xml"), image = Path.Combine(folder, "disk.img.partial"), final = Path.Combine(folder, "disk.img"), journalPath = Path.Combine(folder, "blocks.map");
            if (resume)
            {
                manifest = LoadManifest(SafePath(manifestPath));
                Guid id;
                // Resume requires the same manifest version, length and identity. For image files
                // the path must match too, ignoring case.
                if (manifest.Version != 1 || !Guid.TryParse(manifest.Id, out id) || manifest.Length != input.Length || manifest.SourceIsImage != source.IsImage || manifest.SourceIdentity != source.Identity || (source.IsImage && !string.Equals(manifest.SourcePath, source.Path, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Select the original source used to create this image. Its identity or size does not match.");
                string[] now = Fingerprints(input, token);
                if (manifest.Samples == null || !now.SequenceEqual(manifest.Samples))
                    throw new IOException("Source identity samples changed or became unreadable. Resume was blocked; create a new image instead.");
            }
            else
            {
                // A new image always gets a folder that did not exist before, and every file in it
                // is opened with CreateNew.
                if (Directory.Exists(folder) || File.Exists(folder)) throw new IOException("Choose a new image folder; existing files are never overwritten.");
                manifest = new ImageManifest { Version = 1, Id = Guid.NewGuid().ToString("D"), Length = input.Length, SourceIdentity = source.Identity, SourcePath = source.Path, SourceLabel = source.Label, SourceIsImage = source.IsImage, Samples = Fingerprints(input, token) };
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(folder);
                using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(ImageManifest)).Serialize(stream, manifest); stream.Flush(true); }
            }
            SafePath(image); SafePath(final); SafePath(journalPath); SafePath(Path.Combine(folder, "image-report.txt"));
            // Both files existing means the rename state is ambiguous, so neither file is assumed
            // to be the right one.
            if (File.Exists(final) && File.Exists(image)) throw new IOException("Both a partial and completed image exist. Resume was blocked.");
            bool already = File.Exists(final);
            string target = already ? final : image;
            var result = new ImageCopyResult { Folder = folder, ImagePath = target, Total = input.Length, Status = "Paused" };
            var gaps = new List<ImageGap>();
            bool finalized = false;
            try
            {
                // FileShare.Read allows later verification. Writers and deleters are denied.
                using (var destination = new FileStream(target, resume ? FileMode.Open : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                using (var journal = new FileStream(journalPath, resume ? FileMode.Open : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                {
                    if (!resume)
                    {
                        var header = new BinaryWriter(journal, Encoding.UTF8, true);
                        header.Write(Magic); header.Write(Guid.Parse(manifest.Id).ToByteArray()); header.Write(input.Length); header.Write(BlockSize); header.Flush(); journal.Flush(true);
                    }
                    journal.Position = 0; long at; result.Copied = Replay(journal, destination, manifest, gaps, token, progress, out at); result.Unreadable = gaps.Sum(g => g.Length);
                    if (already && (result.Copied != input.Length || destination.Length != input.Length)) throw new IOException("The completed image and its progress record disagree.");
                    // From this point the replayed state is trustworthy, so a report is written
                    // even if copying later pauses or fails.
                    finalized = true;
                    token.ThrowIfCancellationRequested();
                    // Cuts the image back to the verified length and the journal back to its last
                    // whole record, so any partial write from an interrupted run is discarded
                    // before copying continues.
                    destination.SetLength(result.Copied); journal.SetLength(at); journal.Position = at; destination.Position = result.Copied;
                    var writer = new BinaryWriter(journal, Encoding.UTF8, true); int stalled = 0;
                    while (result.Copied < input.Length)
                    {
                        token.ThrowIfCancellationRequested();
                        // Rechecked for every block, so the folder is checked again each time, not
                        // only when copying starts.
                        SafePath(folder);
                        int length = (int)Math.Min(BlockSize, input.Length - result.Copied);
                        if (available() < length + Reserve) throw new IOException("Destination space is low. Progress is saved; free space before resuming.");
                        var regions = new List<ImageGap>();
                        var block = new byte[length];
                        ReadRegion(input, result.Copied, block, 0, length, regions, token);
                        token.ThrowIfCancellationRequested();
                        // Checked before the block is written, so a block that would exceed the
                        // limit is never committed and leaves no half-recorded state.
                        if (gaps.Count + regions.Count > 100000) throw new IOException("Too many separate unreadable areas. Imaging stopped; earlier progress is saved.");
                        // The image block is flushed to disk before its journal record is written.
                        // A crash between the two leaves image data with no record, which the
                        // truncation on resume removes. A record can never point at unwritten
                        // data.
                        destination.Write(block, 0, length); destination.Flush(true);
                        byte[] record = Record(result.Copied, block, regions);
                        writer.Write(record.Length); writer.Write(record); writer.Write(Hash(record)); writer.Flush(); journal.Flush(true);
                        result.Copied += length;
                        foreach (var gap in regions) AddGap(gaps, gap.Offset, gap.Length);
                        result.Unreadable += regions.Sum(g => g.Length);
                        if (progress != null) progress(new ImageProgress { Stage = "Copying source", Done = result.Copied, Total = input.Length, Unreadable = result.Unreadable });
                        // Counts consecutive blocks that were entirely unreadable. Eight 4 MiB
                        // blocks make the 32 MiB stated in the message.
                        stalled = regions.Sum(g => g.Length) == length ? stalled + 1 : 0;
                        if (stalled >= 8) throw new IOException("Repeated read errors: imaging stopped after 32 MiB with no readable data. Check the device before resuming.");
                    }
                    destination.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                // The rename marks completion. If a run ends before it, the .partial name shows
                // the image is unfinished.
                if (!already) File.Move(image, final);
                result.ImagePath = final; result.Complete = true; result.Unreadable = gaps.Sum(g => g.Length); result.Status = result.Unreadable == 0 ? "Image complete" : "Image complete with unreadable areas"; result.Detail = result.Unreadable == 0 ? "All source bytes were read. You can now scan the image." : "Unreadable areas contain zero placeholders. Files crossing those areas may be damaged. See image-report.txt.";
            }
            catch (OperationCanceledException) { result.Status = "Image paused"; result.Detail = "Committed progress is saved. Select the same source and choose Resume image to continue."; }
            catch (Exception ex) { result.Status = "Image needs attention"; result.Detail = ex.Message; }
            if (finalized)
            {
                result.Unreadable = gaps.Sum(g => g.Length);
                // A failure while saving the report does not change the copy result. It is only
                // added to Detail.
                try { WriteReport(result, source.Label, gaps); }
                catch (Exception ex) { result.Detail += " The report could not be saved: " + ex.Message; }
            }
            return result;
        }

        private static void WriteReport(ImageCopyResult result, string label, List<ImageGap> gaps)
        {
            string path = SafePath(Path.Combine(result.Folder, "image-report.txt"));
            var text = new StringBuilder();
            text.AppendLine("MBUT disk image report").AppendLine("Source: " + label).AppendLine("Status: " + result.Status).AppendLine(result.Detail);
            text.AppendLine("Source bytes: " + result.Total).AppendLine("Processed bytes: " + result.Copied).AppendLine("Unreadable bytes: " + result.Unreadable).AppendLine("Not yet processed: " + (result.Total - result.Copied));
            text.AppendLine("Source opened read only. Saved chunks are SHA-256 checked before resume.");
            text.AppendLine("Identity samples are not a full source hash. Keep the source unused between attempts.");
            text.AppendLine("Unreadable ranges below are zero placeholders, NOT recovered data. Offsets and lengths are decimal bytes.");
            text.AppendLine("Offset\tLength");
            foreach (var gap in gaps) text.AppendLine(gap.Offset + "\t" + gap.Length);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text.ToString());
        }
    }
}
