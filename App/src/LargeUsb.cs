/*
 * Splits one large USB partition into a fixed-size boot partition followed by a data partition,
 * through the Windows Storage WMI classes. Prepare checks that a drive letter is free, computes
 * the layout with Plan, deletes the partition and calls Create twice. Before each change, Disk
 * re-resolves the disk and rechecks the protected disks, identity, size, flags and the expected
 * partition layout through UsbPartition.Read and CheckLayout. Prepare then polls the device list
 * until the same device reports the planned pair through SamePhysical and Fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AlleZa {
internal sealed class UsbPartition
{
    public int Number;
    public long Offset;
    public long Size;
    public string Letter;
    public bool Boot, System;
    /// <summary>
    /// A null DriveLetter converts to an empty string. Any other missing property throws. Rows are
    /// sorted by offset, so index i lines up with pair i of a layout array.
    /// </summary>
    public static List<UsbPartition> Read(int disk)
    {
        List<UsbPartition> result=new List<UsbPartition>();
        using(ManagementObjectSearcher s=new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Partition WHERE DiskNumber="+disk))
        using(ManagementObjectCollection c=s.Get())foreach(ManagementObject p in c)using(p)
        {
            if(new[]{"PartitionNumber","Offset","Size","IsBoot","IsSystem"}.Any(k=>p[k]==null))throw new IOException("The USB partition identity is incomplete.");
            result.Add(new UsbPartition{Number=Convert.ToInt32(p["PartitionNumber"]),Offset=Convert.ToInt64(p["Offset"]),Size=Convert.ToInt64(p["Size"]),Letter=Convert.ToString(p["DriveLetter"]),Boot=Convert.ToBoolean(p["IsBoot"]),System=Convert.ToBoolean(p["IsSystem"])});
        }
        return result.OrderBy(p=>p.Offset).ToList();
    }
}
internal static class LargeUsb
{
    /// <summary>
    /// FormatLimit is 32 GiB and BootSize is 8 GiB.
    /// </summary>
    internal const long GiB=1024L*1024*1024, MiB=1024L*1024, FormatLimit=32L*GiB, BootSize=8L*GiB;
    /// <summary>
    /// Strictly larger than FormatLimit: a partition of exactly 32 GiB is left as it is.
    /// </summary>
    internal static bool NeedsSplit(RescueUsb d) { return d.DataPartition==null && d.PartitionSize>FormatLimit; }
    internal static long[] Plan(RescueUsb d)
    {
        // Requires a single partition that starts at a nonzero multiple of 1 MiB and ends within
        // the disk.
        if(!NeedsSplit(d) || d.PartitionCount!=1 || d.PartitionOffset % MiB!=0 || d.PartitionOffset<MiB || d.PartitionSize>d.Size-d.PartitionOffset)
            throw new IOException("The large USB needs one valid partition aligned to 1 MiB. Prepare its layout in Windows Disk Management first.");
        // The data size is the rest after the boot partition, rounded down to whole MiB. Example:
        // a 60 GiB partition at 1 MiB gives [1 MiB, 8 GiB, 8 GiB + 1 MiB, 52 GiB].
        long data=((d.PartitionSize-BootSize)/MiB)*MiB; if(data<GiB)throw new IOException("The USB has insufficient space for the data partition.");
        // Two offset and size pairs, the form CheckLayout expects; checked arithmetic throws on
        // overflow.
        return new[]{d.PartitionOffset,BootSize,checked(d.PartitionOffset+BootSize),data};
    }
    internal static bool SamePhysical(RescueUsb a,RescueUsb b)
    {
        return a!=null && b!=null && a.Number==b.Number && a.Size==b.Size && a.Identity==b.Identity && a.UniqueId==b.UniqueId && a.PartitionStyle==b.PartitionStyle && a.Bus==b.Bus;
    }
    internal static bool Fits(RescueUsb boot,RescueUsb data)
    {
        // The boot partition must be exactly BootSize, with the data partition starting right
        // after it and differing in number, letter and volume ID.
        return data!=null && SamePhysical(boot,data) && data.PartitionCount==2 && data.PartitionNumber>=1 && boot.PartitionSize==BootSize && data.PartitionOffset==boot.PartitionOffset+BootSize && data.PartitionSize>=GiB && data.PartitionNumber!=boot.PartitionNumber && data.Letter!=boot.Letter && data.VolumeId!=boot.VolumeId;
    }
    internal static void CheckLayout(List<UsbPartition> actual,long[] expected)
    {
        // The expected array holds offset and size pairs, so an empty list matches an empty array,
        // as used before the boot partition exists.
        if(actual.Count*2!=expected.Length)throw new IOException("The USB partition layout changed during preparation. Stopped.");
        for(int i=0;i<actual.Count;i++)
            if(actual[i].Boot || actual[i].System || actual[i].Offset!=expected[2*i] || actual[i].Size!=expected[2*i+1])throw new IOException("The USB partition layout changed during preparation. Stopped.");
    }
    private static ManagementObject Disk(RescueUsb original,RescueBuild build,string app,long[] layout)
    {
        HashSet<int> protectedDisks=new HashSet<int>();
        // Disks that hold the Windows system directory, app, the build folder or the kit root are
        // never targeted.
        foreach(string root in new[]{Environment.SystemDirectory,app,build.Folder,build.Kit.Root})
            protectedDisks.UnionWith(Safety.PhysicalDisks(root));
        if(protectedDisks.Contains(original.Number))throw new IOException("The selected USB now holds Windows, MELRORIA, build files or the ADK.");
        RecoverySource confirmed=DiskInventory.Read().SingleOrDefault(x=>x.DiskNumber==original.Number);
        if(confirmed==null || confirmed.Identity!=original.Identity)throw new IOException("The physical USB identity changed. Stopped.");
        ManagementObject target=null; int matches=0;
        try
        {
            using(ManagementObjectSearcher s=new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Disk"))
            using(ManagementObjectCollection c=s.Get())foreach(ManagementObject d in c)
            {
                // The stored UniqueId must occur on exactly one disk; a second match fails the
                // checks below.
                if(Convert.ToString(d["UniqueId"])==original.UniqueId)matches++;
                // The first disk with the right number is kept; every other object is disposed at
                // once.
                if(d["Number"]!=null && Convert.ToInt32(d["Number"])==original.Number && target==null)target=d;else d.Dispose();
            }
            if(target==null || matches!=1 || new[]{"Size","BusType","PartitionStyle","IsBoot","IsSystem","IsOffline","IsReadOnly"}.Any(k=>target[k]==null)
                || Convert.ToInt64(target["Size"])!=original.Size || Convert.ToString(target["UniqueId"])!=original.UniqueId || Convert.ToInt32(target["BusType"])!=7
                || Convert.ToInt32(target["PartitionStyle"])!=original.PartitionStyle || new[]{"IsBoot","IsSystem","IsOffline","IsReadOnly"}.Any(k=>Convert.ToBoolean(target[k])))
                throw new IOException("The USB changed or became protected. Stopped.");
            CheckLayout(UsbPartition.Read(original.Number),layout);
            // Clearing target before returning stops the finally from disposing the object handed
            // to the caller, who then owns it.
            ManagementObject result=target;target=null;return result;
        }finally{if(target!=null)target.Dispose();}
    }
    private static void Result(ManagementBaseObject answer,string operation)
    {
        uint code=Convert.ToUInt32(answer["ReturnValue"]);
        // Any nonzero ReturnValue stops preparation, with ExtendedStatus appended to the message.
        if(code!=0)throw new IOException(operation+" failed (storage error "+code+"). USB preparation stopped. "+answer["ExtendedStatus"]);
    }
    private static void Create(RescueUsb original,RescueBuild build,string app,long[] before,long offset,long size,bool boot)
    {
        using(ManagementObject d=Disk(original,build,app,before))
        using(ManagementBaseObject p=d.GetMethodParameters("CreatePartition"))
        {
            p["Offset"]=(ulong)offset;p["Size"]=(ulong)size;p["Alignment"]=(uint)MiB;
            // The boot partition takes the first character of original.Letter.
            if(boot)p["DriveLetter"]=original.Letter[0];
            else
            {
                HashSet<char> used=new HashSet<char>(Directory.GetLogicalDrives().Select(x=>char.ToUpperInvariant(x[0])));
                // Characters 68 through 90 are 'D' through 'Z'. The first letter that is free and
                // not the original one is used; FirstOrDefault yields '\0' when none is left.
                char letter=Enumerable.Range(68,23).Select(x=>(char)x).FirstOrDefault(x=>!used.Contains(x)&&x!=original.Letter[0]);
                if(letter==0)throw new IOException("No free drive letter from D: to Z: is available for the USB data partition.");p["DriveLetter"]=letter;
            }
            // The PartitionStyle 1 branch sets an MbrType and marks only the boot partition
            // active; any other style gets the GptType instead.
            if(original.PartitionStyle==1){p["MbrType"]=(ushort)(boot?12:7);p["IsActive"]=boot;}else p["GptType"]="{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";
            // The disk is resolved and checked once more right before the invoke, narrowing the
            // gap between check and change.
            using(ManagementObject recheck=Disk(original,build,app,before))
            using(ManagementBaseObject r=d.InvokeMethod("CreatePartition",p,null))Result(r,"Creating the "+(boot?"boot":"data")+" partition");
        }
    }
    internal static RescueUsb Prepare(RescueUsb original,RescueBuild build,string app,Action recheck,Action<string> progress)
    {
        HashSet<char> used=new HashSet<char>(Directory.GetLogicalDrives().Select(x=>char.ToUpperInvariant(x[0])));
        // The free-letter check runs before anything is deleted, so a missing letter leaves the
        // USB untouched.
        if(!Enumerable.Range(68,23).Select(x=>(char)x).Any(x=>!used.Contains(x)&&x!=original.Letter[0]))
            throw new IOException("Free one drive letter from D: to Z: for the USB data partition before continuing.");
        long[] plan=Plan(original);progress("Preparing an 8 GiB FAT32 boot partition and an NTFS data partition in the confirmed USB's existing space…");
        // The layout before deletion: the single confirmed partition as one offset and size pair.
        long[] oldLayout={original.PartitionOffset,original.PartitionSize};
        using(ManagementObject d=Disk(original,build,app,oldLayout))
        using(ManagementObjectSearcher s=new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Partition WHERE DiskNumber="+original.Number+" AND PartitionNumber="+original.PartitionNumber))
        using(ManagementObjectCollection c=s.Get())
        {
            // Exactly one partition must match both disk and partition number.
            if(c.Count!=1)throw new IOException("The selected partition disappeared. Stopped.");
            foreach(ManagementObject p in c)using(p)
            {
                // The caller's recheck and a fresh Disk check both run right before deletion.
                recheck();using(ManagementObject before=Disk(original,build,app,oldLayout))
                using(ManagementBaseObject r=p.InvokeMethod("DeleteObject",p.GetMethodParameters("DeleteObject"),null))Result(r,"Removing the confirmed partition");
            }
        }
        // After deletion the disk must show no partitions; the data partition is then created
        // against the boot-only layout.
        Create(original,build,app,new long[0],plan[0],plan[1],true);
        Create(original,build,app,new[]{plan[0],plan[1]},plan[2],plan[3],false);
        // Up to 20 polls, 250 ms apart, about five seconds. Each poll first rechecks the full
        // planned layout, which throws if it differs.
        for(int i=0;i<20;i++)
        {
            using(ManagementObject probe=Disk(original,build,app,plan)){}
            List<RescueUsb> devices=BootMedia.UsbDevices();
            RescueUsb prepared=devices.SingleOrDefault(x=>x.Number==original.Number);
            // Success needs the same physical device, the original letter on the boot partition, a
            // fitting data partition and exactly the planned data size.
            if(prepared!=null && SamePhysical(original,prepared) && prepared.Letter==original.Letter && Fits(prepared,prepared.DataPartition) && prepared.DataPartition.PartitionSize==plan[3])
            {BootMedia.ValidateUsb(prepared,new int[0]);progress("Verified both new partitions on the original USB device.");return prepared;}
            Thread.Sleep(250);
        }
        throw new IOException("Windows created the partitions but their volume identities are not ready. Reconnect this same USB, refresh, and retry. No substitute drive was used.");
    }
}
}
