/*
 * Checks and copies a fixed set of memory-test files bundled under the app's memtest folder, each
 * pinned to a SHA-256 digest in one table. ValidateBundle checks the bundled sources. Stage copies
 * them onto recovery media and adds an instructions file. ValidateMedia rechecks those copies
 * later, and Export stages everything into a fresh folder with an extra UEFI boot path. Every copy
 * is hashed again after writing, and a missing or mismatched file raises IOException; only the
 * source archive may be absent without error.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text;
namespace AlleZa{
public static class MemtestMedia{
 public const string Version="8.10";
 public const string IsoName="Memtest86plus-8.10-x64.iso";
 public const string EfiPath=@"EFI\ZALDAVO\memtest64.efi";
 /// <summary>
 /// Keys are file names under app\memtest and values are lowercase hex SHA-256 digests that Verify
 /// compares as exact strings. Every validate and copy loop iterates this table, so adding an entry
 /// adds that file to all of them.
 /// </summary>
 static readonly Dictionary<string,string> Digests=new Dictionary<string,string> {
  {"memtest64.efi","11808288ea1ee332f7d89e683cef10fbcdf2d6585bb972688ed9fe0e3d30fc55"},
  {IsoName,"fee8da715400e6e7e20d0c731882537bc60c9c6936b8ca5868097fb3959af042"},
  {"mt86plus_8.10.src.zip","097cd87f16ddfc98d5734dce3e43566b4fca51a2709da07c3b3af96b5c6ef0aa"},
  {"LICENSE.txt","8177f97513213526df2cf6184d8ff986c675afb514d4e68a404010521b880643"},
  {"UPSTREAM-README.md","1e9a22cbbb06ea9291c4e33502405f9b08a77a1168a257733be21f4bcb20079b"},{"sha256sum.txt","8da452ebad5d4054e7dfbe6d661d03c2fb89b1905b90d140d9092ef474c4fc4c"}};
 public const string Instructions="Memtest86+ 8.10 tests RAM before Windows starts. It cannot run inside ZALDAVO Rescue.\r\n\r\nON AN ZALDAVO RESCUE USB\r\nFinish recovery work first. Restart into the PC's firmware boot menu. If it offers Boot from file, select this USB and \\EFI\\ZALDAVO\\memtest64.efi. The usual USB boot entry still starts ZALDAVO Rescue; there is no combined boot menu.\r\n\r\nOTHER PCs / LEGACY BIOS\r\nUse the included Memtest86plus-8.10-x64.iso with an ISO-capable boot manager, or write it in raw/DD mode to a DIFFERENT blank USB using a suitable image writer. Writing the ISO replaces that USB's contents, including any ZALDAVO installation. Copying the ISO file to an ordinary USB is not enough.\r\n\r\nSTANDALONE UEFI FILES\r\nSave Memtest boot files creates a folder containing EFI\\BOOT\\BOOTX64.EFI. Copy the contents of that new folder to a separate empty FAT32 USB, then select its UEFI USB entry at startup. Do not copy over an existing recovery USB's EFI folder.\r\n\r\nSECURE BOOT\r\nMemtest86+ is unsigned and requires Secure Boot to be off. ZALDAVO does not change firmware settings. If you choose to change Secure Boot, have your BitLocker/device-encryption recovery key available first; the change may trigger recovery. Restore the original firmware settings before normal Windows use. If settings cannot be changed, this memory tester will not boot. This does not affect the normal signed ZALDAVO recovery boot path.\r\n\r\nTESTING\r\nTests start automatically after boot. Let at least one full pass complete; repeated passes give more coverage but no finite test guarantees fault-free RAM. Errors can involve RAM, CPU/memory controller or unstable settings. F1 opens options; Esc exits and reboots. Photograph results before rebooting: this integration does not save a report automatically.\r\n\r\nx64 PCs only. Memtest86+ is the free GPLv2 project, distinct from PassMark MemTest86. Unmodified upstream binary and licence are included. Matching source is available at https://tools.vendor-downloads.example/licences/\r\nhttps://memtest.org/\r\nhttps://memtest.org/readme\r\n";
 /// <summary>
 /// Produces lowercase hex with no separators, the same form as the Digests values; without
 /// removing the dashes BitConverter inserts, every comparison would fail.
 /// </summary>
 static string Hash(string file){using(FileStream s=File.OpenRead(file))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// The reparse-point check runs before the file is opened, and a missing file and a changed file
 /// raise the same message.
 /// </summary>
 static void Verify(string file,string expected){Safety.RejectReparsePoints(file);if(!File.Exists(file)||Hash(file)!=expected)throw new IOException("Memtest component is missing or changed: "+file+". Extract the complete ZALDAVO package again.");}
 // Source archive is hosted, not embedded.
 static bool HostedSource(string key,string path){return key=="mt86plus_8.10.src.zip"&&!File.Exists(path);}
 /// <summary>
 /// Stage and Export call this before writing anything, so a bad bundle aborts before any media is
 /// touched.
 /// </summary>
 public static void ValidateBundle(string app){foreach(KeyValuePair<string,string> kv in Digests){string path=Path.Combine(app,"memtest",kv.Key);if(!HostedSource(kv.Key,path))Verify(path,kv.Value);}}
 /// <summary>
 /// Overwrite is disabled, so an existing target makes File.Copy throw, and the target is hashed
 /// again to catch a bad write. Stage writes into two roots: media for the boot and tool files, and
 /// output for the ISO.
 /// </summary>
 static void Copy(string source,string target,string expected){Safety.RejectReparsePoints(target);Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(source,target,false);Verify(target,expected);}    public static void Stage(string app,string media,string output){
  ValidateBundle(app);Safety.RejectReparsePoints(media);Safety.RejectReparsePoints(output);
  // Each component goes to one fixed place: the EFI binary under EfiPath on the media, the ISO
  // into output, everything else under ZALDAVO-Tools\Memtest86plus. The hosted source archive is
  // skipped when it was never bundled.
  foreach(KeyValuePair<string,string> kv in Digests)if(!HostedSource(kv.Key,Path.Combine(app,"memtest",kv.Key))){string t=kv.Key=="memtest64.efi"?Path.Combine(media,EfiPath):kv.Key==IsoName?Path.Combine(output,IsoName):Path.Combine(media,"ZALDAVO-Tools","Memtest86plus",kv.Key);Copy(Path.Combine(app,"memtest",kv.Key),t,kv.Value);}    File.WriteAllText(Path.Combine(media,"MEMORY-TEST.txt"),Instructions,Encoding.UTF8);
  // The tools folder already exists here because LICENSE.txt is never treated as hosted, so it is
  // always copied into that folder above.
  File.WriteAllText(Path.Combine(media,"ZALDAVO-Tools","Memtest86plus","SOURCE.txt"),"Matching source and build material: https://tools.vendor-downloads.example/licences/\r\n",Encoding.UTF8);
 }
 /// <summary>
 /// The ISO is skipped because Stage puts it in output, which can differ from media, and the other
 /// target paths mirror Stage's. HostedSource tests the media path here, so a source archive absent
 /// from the media still passes.
 /// </summary>
 public static void ValidateMedia(string media){foreach(KeyValuePair<string,string> kv in Digests)if(kv.Key!=IsoName){string path=kv.Key=="memtest64.efi"?Path.Combine(media,EfiPath):Path.Combine(media,"ZALDAVO-Tools","Memtest86plus",kv.Key);if(!HostedSource(kv.Key,path))Verify(path,kv.Value);}}
 public static string Export(string app,string parent){
  // The full path is resolved first so the local-path and reparse checks act on the absolute
  // location rather than a relative string.
  ValidateBundle(app);parent=Path.GetFullPath(parent);Safety.RequireLocalPath(parent);Safety.RejectReparsePoints(parent);
  if(!Directory.Exists(parent)||Safety.IsPeRamPath(parent))throw new IOException("Choose an existing local folder on persistent storage.");
  // The timestamp plus eight hex digits of a new GUID gives each export its own folder, for
  // example ZALDAVO-Memtest-20240101-120000-1a2b3c4d, so repeated exports never share a target.
  string root=Path.Combine(parent,"ZALDAVO-Memtest-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(root);
  // Passing root as both media and output puts the ISO beside the boot files. The extra copy to
  // EFI\BOOT\BOOTX64.EFI uses the UEFI fallback loader path, so firmware can boot the folder's
  // contents from a blank FAT32 USB. Any failure is rethrown with root in the message, and the
  // partial folder is left in place.
  try{Stage(app,root,root);Copy(Path.Combine(app,"memtest","memtest64.efi"),Path.Combine(root,@"EFI\BOOT\BOOTX64.EFI"),Digests["memtest64.efi"]);return root;}catch(Exception ex){throw new IOException("Memory-test export did not complete. Partial files: "+root,ex);}
 }
}}
