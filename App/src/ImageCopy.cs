/*
 * Opens a disk image file or a raw device read-only and serves exact byte ranges from it. For a
 * device, the constructor asks Windows for the total size and the sector size, and refuses any
 * layout it cannot copy whole sectors of. Callers then call Read with an offset and a count, and
 * get back either exactly that many bytes or an exception. The remaining classes are plain data
 * holders for an image manifest, unreadable gaps, progress reports and the final copy result.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace AlleZa
{
    // Reads a disk image file or a raw device for imaging; it never writes to the source.
    internal sealed class ImageInput : IImageInput, IDisposable
    {
        /// <summary>
        /// Set exactly once in the constructor, on either path; Read and Dispose both use it.
        /// </summary>
        private readonly FileStream stream;

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

        /// <summary>
        /// Total readable bytes. For an image file this is the file length; for a device it is the
        /// size Windows reports. Read checks every request against it.
        /// </summary>
        public long Length { get; private set; }
        internal ImageInput(RecoverySource source)
        {
            if (source.IsImage)
            {
                stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                Length = stream.Length;
                return;
            }
            // Opens the existing device path with read access while still letting other handles
            // read and write it, so an in-use volume can be opened.
            SafeFileHandle handle = CreateFile(source.Path, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            try
            {
                if (handle.IsInvalid) throw new IOException("Cannot open the source for reading.");
                byte[] buffer = new byte[32];
                uint returned;
                // The size query must return at least 8 bytes; its first 8 bytes are read as a
                // signed 64-bit byte count.
                if (!DeviceIoControl(handle, 0x0007405C, IntPtr.Zero, 0, buffer, 8, out returned, IntPtr.Zero) || returned < 8)
                    throw new IOException("Windows could not confirm the exact source size.");
                Length = BitConverter.ToInt64(buffer, 0);
                if (!DeviceIoControl(handle, 0x00070000, IntPtr.Zero, 0, buffer, 32, out returned, IntPtr.Zero) || returned < 24)
                    throw new IOException("Windows could not confirm the source sector size.");
                // The sector size is the 32-bit value at byte offset 20 of the second query's
                // output, which is why at least 24 bytes must come back.
                int sector = BitConverter.ToInt32(buffer, 20);
                // Because && binds tighter than ||, the sector-size list is checked as one group.
                // A device of 1,000,000,000 bytes with 4096-byte sectors is rejected: 4096 ×
                // 244,140 = 999,997,440, which leaves 2,560 bytes over.
                if (sector != 512 && sector != 1024 && sector != 2048 && sector != 4096 || Length < 4096 || Length % sector != 0)
                    throw new IOException("This device's sector layout is not supported for imaging.");
                // From here on the stream owns the handle. A buffer size of 1 effectively disables
                // FileStream's own buffering.
                stream = new FileStream(handle, FileAccess.Read, 1, false);
            }
            catch { handle.Dispose(); throw; }
        }
        public byte[] Read(long offset, int count)
        {
            // The check is written as offset > Length - count so that offset + count cannot
            // overflow. With Length 4096, offset 4000 and count 200, 4000 > 3896 throws. A count
            // of 0 at offset Length is allowed and returns an empty array.
            if (offset < 0 || count < 0 || offset > Length - count) throw new IOException("Image read is outside the source.");
            byte[] result = new byte[count]; stream.Position = offset;
            // A single Read may return fewer bytes than asked, so the loop keeps reading until
            // count is reached. A zero-byte read before then is treated as a failure rather than a
            // short result.
            int cursor = 0; while (cursor < count) { int read = stream.Read(result, cursor, count - cursor); if (read == 0) throw new EndOfStreamException("The source stopped returning data. Imaging stopped."); cursor += read; }
            return result;
        }
        public void Dispose() { stream.Dispose(); }
    }

    public sealed class ImageManifest
    {
        public int Version { get; set; }
        public string Id { get; set; }
        public string SourceIdentity { get; set; }
        public string SourcePath { get; set; }
        public string SourceLabel { get; set; }
        public bool SourceIsImage { get; set; }
        public long Length { get; set; }
        public string[] Samples { get; set; }
    }
    /// <summary>
    /// One span of the source, given by its start offset and its length in bytes.
    /// </summary>
    public sealed class ImageGap { public long Offset; public long Length; }
    public sealed class ImageProgress
    {
        public string Stage;
        public long Done;
        public long Total;
        public long Unreadable;
    }
    public sealed class ImageCopyResult
    {
        public string Folder;
        public string ImagePath;
        public string Status;
        public string Detail;
        public long Copied;
        public long Total;
        public long Unreadable;
        public bool Complete;
    }
}
