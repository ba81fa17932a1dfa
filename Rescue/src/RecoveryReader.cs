/*
 * Opens a recovery source for reading, either as an image file or as a raw device through a Win32
 * handle, and serves bounds-checked byte ranges from it. Each request is widened to whole
 * 4096-byte blocks and the asked-for slice is copied out. A separate result class holds scan
 * tallies and formats them as a summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AlleZa {
public sealed class RecoveryReader : IDisposable {
    readonly FileStream stream;
    public readonly long Length;
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    public RecoveryReader(RecoverySource source) {
        Length=source.Size;
        if(source.IsImage) {
            stream=new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            return;
        }
        // Opens the device with GENERIC_READ, shared read/write/delete access and OPEN_EXISTING.
        SafeFileHandle device=CreateFile(source.Path, 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if(device.IsInvalid) { device.Dispose(); throw new IOException("Cannot read the source device. Run as administrator."); }
        stream=new FileStream(device, FileAccess.Read, 4096, false);
    }
    // The source is read a 4096-aligned block at a time; a non-aligned
    // request is sliced out of the surrounding blocks.
    public byte[] Read(long offset, int count) {
        // Comparing offset with Length-count, rather than offset+count with Length, avoids
        // overflow.
        if(offset<0 || count<0 || offset>Length-count) throw new IOException("A file record points outside the source.");
        long start=offset/4096*4096;
        int skip=(int)(offset-start);
        // For offset 5000 and count 100: start is 4096, skip is 904, and 1004 rounds up to a span
        // of 4096. Near the end of the source, the span is cut to Length-start, which still covers
        // skip+count because of the check above.
        int span=(int)Math.Min(Length-start, (long)skip+count+4095L & ~4095L);
        var buffer=new byte[span];
        stream.Position=start;
        for(int got=0; got<span;) {
            int read=stream.Read(buffer, got, span-got);
            if(read==0) throw new IOException("The source stopped returning data.");
            got+=read;
        }
        // An aligned, whole-block request returns the read buffer without a second copy.
        if(skip==0 && span==count) return buffer;
        var result=new byte[count];
        Buffer.BlockCopy(buffer, skip, result, 0, count);
        return result;
    }
    public void Dispose() { stream.Dispose(); }
}

public sealed class RecordScanResult {
    public int Volumes, Files, AdvancedFiles, Rejected, Unsupported, AllZeroFiles;
    public string Summary { get { return Files+" scan copies created ("+AdvancedFiles+" from additional recovery checks); "+Volumes+" recognised volumes. "+AllZeroFiles+" copies contain only zero bytes. "+Rejected+" incomplete/invalid records skipped; "+Unsupported+" unsupported records skipped. Inspect copies before relying on them."; } }
}
}
