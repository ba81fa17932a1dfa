/*
 * Opens a recovery source for read-only, random-access reading. An image file is read through an
 * ordinary FileStream. A device is read through a raw handle, after two DeviceIoControl queries
 * confirm its size and sector size. The constructor sets Length once, and Read checks each request
 * against it and loops until the full count arrives. The other types here only hold data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlleZa
{
    sealed class ImageInput : IImageInput, IDisposable
    {
        readonly FileStream stream;
        public long Length { get; private set; }

        internal ImageInput(RecoverySource source)
        {
            if (source.IsImage)
            {
                stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                Length = stream.Length;
                return;
            }
            // Device path: if any check below fails, the catch disposes the handle and rethrows.
            // On success the handle passes to the FileStream.
            SafeFileHandle handle = CreateFile(source.Path, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            try
            {
                if (handle.IsInvalid) throw new IOException("Cannot open the source for reading.");
                byte[] data = new byte[32]; uint returned;
                // The first 8 returned bytes are taken as the size in bytes, and the 32-bit value
                // at byte 20 of the second reply as the sector size. A short reply from either
                // query fails the open.
                if (!DeviceIoControl(handle, 0x0007405C, IntPtr.Zero, 0, data, 8, out returned, IntPtr.Zero) ||
                    returned < 8) throw new IOException("Windows could not confirm the exact source size.");
                Length = BitConverter.ToInt64(data, 0);
                if (!DeviceIoControl(handle, 0x00070000, IntPtr.Zero, 0, data, 32, out returned, IntPtr.Zero) ||
                    returned < 24) throw new IOException("Windows could not confirm the source sector size.");
                int sector = BitConverter.ToInt32(data, 20);
                // For example, a 1,000,000,000-byte device with 4096-byte sectors is refused,
                // because 1,000,000,000 % 4096 is 2560.
                if ((sector != 512 && sector != 1024 && sector != 2048 && sector != 4096) ||
                    Length < 4096 || Length % sector != 0)
                {
                    throw new IOException("This device's sector layout is not supported for imaging.");
                }
                stream = new FileStream(handle, FileAccess.Read, 1, false);
            }
            catch { handle.Dispose(); throw; }
        }

        public byte[] Read(long offset, int count)
        {
            // Written as offset > Length - count so a large offset cannot overflow the sum. With
            // Length 8192 and offset 4096, a count of 4096 passes and 4097 throws.
            if (offset < 0 || count < 0 || offset > Length - count) throw new IOException("Image read is outside the source.");
            byte[] data = new byte[count]; stream.Position = offset; int total = 0;
            while (total < count)
            {
                int n = stream.Read(data, total, count - total);
                // A zero-byte read before count is reached throws rather than returning a short
                // buffer.
                if (n == 0) throw new EndOfStreamException("The source stopped returning data. Imaging stopped.");
                total += n;
            }
            return data;
        }
        public void Dispose() { stream.Dispose(); }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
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

    public sealed class ImageGap { public long Offset, Length; }
    public sealed class ImageProgress { public string Stage; public long Done, Total, Unreadable; }
    public sealed class ImageCopyResult
    {
        public string Folder, ImagePath, Status, Detail;
        public long Copied, Total, Unreadable;
        public bool Complete;
    }
}
