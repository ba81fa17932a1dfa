using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlleZa
{
    /// <summary>
    /// State of a read-only surface scan. Map splits the source into 160 equal ranges, one per
    /// square of the Disk Tools map: 0 untested, 1 readable, 2 slow, 3 unreadable; the worst reading
    /// in a range wins.
    /// </summary>
    public sealed class SurfaceResult
    {
        public string Status = "Scanning", Detail = "Reading the source. Nothing is written to it.", Folder;
        public long Tested, Length, Unreadable;
        public byte[] Map = new byte[160];
        internal SurfaceResult Copy() { var copy = (SurfaceResult)MemberwiseClone(); copy.Map = (byte[])Map.Clone(); return copy; }
    }

    /// <summary>
    /// Reads a whole disk or image once, read only, and reports the areas that cannot be read. The
    /// report, surface-report.txt, goes into a new Surface-... folder under the logs folder.
    /// </summary>
    public static class SurfaceScanner
    {
        const int Block = 4 << 20, Piece = 4096;
        /// <summary>
        /// A whole block that takes longer than this (under 2 MiB/s) marks its ranges as slow.
        /// </summary>
        static readonly TimeSpan Slow = TimeSpan.FromSeconds(2);

        public static SurfaceResult Run(RecoverySource source, string logsFolder, string appDirectory, CancellationToken token, Action<SurfaceResult> progress)
        {
            // The logs folder is the app's own; it may not exist before the first report.
            Directory.CreateDirectory(logsFolder);
            Safety.ValidateReadOnlyDiagnosticReport(source, logsFolder, appDirectory);
            var result = new SurfaceResult(); var gaps = new List<ImageGap>();
            using (var input = new ImageInput(source))
            {
                result.Length = input.Length;
                result.Folder = Path.Combine(Path.GetFullPath(logsFolder), "Surface-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(result.Folder);
                try
                {
                    int failing = 0;
                    while (result.Tested < result.Length)
                    {
                        token.ThrowIfCancellationRequested();
                        int length = (int)Math.Min(Block, result.Length - result.Tested);
                        var clock = Stopwatch.StartNew();
                        long bad = Read(input, result, result.Tested, length, gaps, token);
                        Mark(result, result.Tested, length, bad == 0 && clock.Elapsed > Slow ? (byte)2 : (byte)1);
                        result.Tested += length; result.Unreadable += bad;
                        if (progress != null) progress(result.Copy());
                        // As in imaging: eight whole blocks in a row with no readable byte (32 MiB)
                        // mean the device is gone or failing, so the scan stops.
                        failing = bad == length ? failing + 1 : 0;
                        if (failing >= 8) throw new IOException("Repeated read errors: the scan stopped after 32 MiB with no readable data. Check the device and its connection.");
                    }
                    result.Status = "Completed";
                    result.Detail = result.Unreadable == 0 ? "Every byte of the source was read." : "Some areas could not be read. Copy or image important data first; files in those areas may be damaged.";
                }
                catch (OperationCanceledException) { result.Status = "Stopped"; result.Detail = "Stopped by you. The report covers the part already tested."; }
                catch (IOException ex) { result.Status = "Scan stopped"; result.Detail = ex.Message; }
            }
            WriteReport(result, source.Label, gaps);
            return result;
        }

        /// <summary>
        /// Reads a region and returns how many of its bytes could not be read. A failing region is
        /// read again in 64 KiB and then 4 KiB pieces, as imaging does, so an unreadable area is
        /// found to the nearest 4 KiB. Every read error counts, whatever its cause: the scan reports
        /// what cannot be read.
        /// </summary>
        static long Read(ImageInput input, SurfaceResult result, long at, int count, List<ImageGap> gaps, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try { input.Read(at, count); return 0; }
            catch (IOException)
            {
                if (count <= Piece)
                {
                    if (gaps.Count > 0 && gaps[gaps.Count - 1].Offset + gaps[gaps.Count - 1].Length == at) gaps[gaps.Count - 1].Length += count;
                    else gaps.Add(new ImageGap { Offset = at, Length = count });
                    Mark(result, at, count, 3); return count;
                }
                int step = count > 64 * 1024 ? 64 * 1024 : Piece; long bad = 0;
                for (int done = 0; done < count; done += step) bad += Read(input, result, at + done, Math.Min(step, count - done), gaps, token);
                return bad;
            }
        }

        static void Mark(SurfaceResult result, long at, long count, byte state)
        {
            int first = (int)(at / (double)result.Length * result.Map.Length), last = Math.Min(result.Map.Length - 1, (int)((at + count - 1) / (double)result.Length * result.Map.Length));
            for (int i = first; i <= last; i++) result.Map[i] = Math.Max(result.Map[i], state);
        }

        static void WriteReport(SurfaceResult result, string label, List<ImageGap> gaps)
        {
            var text = new StringBuilder();
            text.AppendLine("MB Disk Tools surface scan report").AppendLine("Source: " + label).AppendLine("Status: " + result.Status).AppendLine(result.Detail);
            text.AppendLine("Source bytes: " + result.Length).AppendLine("Tested bytes: " + result.Tested).AppendLine("Unreadable bytes: " + result.Unreadable);
            text.AppendLine("The source was opened read only; nothing was written to it. A surface scan does not repair or remap anything.");
            text.AppendLine("Map of 160 equal ranges (0 untested, 1 readable, 2 slow, 3 unreadable):").AppendLine(string.Concat(result.Map.Select(x => x.ToString())));
            text.AppendLine("Unreadable ranges, in decimal bytes:").AppendLine("Offset\tLength");
            foreach (var gap in gaps) text.AppendLine(gap.Offset + "\t" + gap.Length);
            using (var stream = new FileStream(Path.Combine(result.Folder, "surface-report.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text.ToString());
        }
    }
}
