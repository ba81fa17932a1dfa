using System;
using System.Collections.Generic;
using System.IO;

namespace AlleZa {
/// <summary>
/// One USB target as UsbDevices reads it: the disk, its first partition and volume, and the data
/// partition of the toolkit's 8 GiB boot/data layout when the disk has one.
/// </summary>
public sealed class RescueUsb
{
    public int Number, Bus, PartitionCount, PartitionNumber, PartitionStyle;
    public long PartitionOffset, PartitionSize, Size;
    public bool Ready, Boot, System, Offline, ReadOnly;
    public string FileSystem, Letter, VolumeId, Identity, UniqueId, Label;
    public RescueUsb DataPartition;
    /// <summary>
    /// The layout shown in the USB list and the review text, for example "58.6 GiB · disk 2 · MBR ·
    /// FAT32".
    /// </summary>
    public string Description
    {
        get { return Format.Bytes(Size)+" · disk "+Number+" · "+(PartitionStyle==2?"GPT":"MBR")+" · "+(Ready?FileSystem:"not formatted")+(DataPartition==null?"":" + data partition "+DataPartition.Letter); }
    }
}

/// <summary>One prepared rescue image: its build folder, the WinPE work folder and ISO, and how it was made.</summary>
public sealed class RescueBuild
{
    public string Folder, Work, Iso, WimHash;
    public RescueKit Kit;
    public bool Boot2023, IncludeMemtest, SignedMenu;
}

/// <summary>
/// The Windows ADK with its Windows PE add-on, which the rescue image is built from.
/// </summary>
public sealed class RescueKit
{
    public string Root, Dism, OCs, CopyScript, MediaScript, EnvironmentScript;
    /// <summary>
    /// The WinPE optional components the rescue tools need (WMI, .NET, storage WMI and BitLocker
    /// unlock, with what they depend on), in install order. Each has a cab and an en-us cab.
    /// </summary>
    public static IEnumerable<string> Packages
    {
        get { return new[]{"WinPE-WMI","WinPE-NetFX","WinPE-Scripting","WinPE-PowerShell","WinPE-StorageWMI","WinPE-SecureStartup"}; }
    }
    /// <summary>
    /// Without a root the default ADK folder is used. Every tool, script and component cab the build
    /// runs must be there.
    /// </summary>
    public static RescueKit Find(string kitRoot)
    {
        string root=BootMedia.SafeShellPath(String.IsNullOrEmpty(kitRoot)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),@"Windows Kits\10\Assessment and Deployment Kit"):kitRoot);
        string pe=Path.Combine(root,"Windows Preinstallation Environment");
        var kit=new RescueKit{Root=root,Dism=Path.Combine(root,@"Deployment Tools\amd64\DISM\dism.exe"),OCs=Path.Combine(pe,@"amd64\WinPE_OCs"),CopyScript=Path.Combine(pe,"copype.cmd"),MediaScript=Path.Combine(pe,"MakeWinPEMedia.cmd"),EnvironmentScript=Path.Combine(root,@"Deployment Tools\DandISetEnv.bat")};
        var needed=new List<string>{kit.Dism,kit.CopyScript,kit.MediaScript,kit.EnvironmentScript,Path.Combine(pe,@"amd64\en-us\winpe.wim"),Path.Combine(root,@"Deployment Tools\amd64\Oscdimg\oscdimg.exe")};
        foreach(string id in Packages){needed.Add(Path.Combine(kit.OCs,id+".cab"));needed.Add(Path.Combine(kit.OCs,"en-us",id+"_en-us.cab"));}
        foreach(string file in needed)
            if(!File.Exists(file))throw new IOException("The Windows ADK with its Windows PE add-on is needed to create rescue media. Missing: "+file);
        return kit;
    }
}
}
