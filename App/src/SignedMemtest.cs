/*
 * Extracts a pinned memory-test program from a hash-checked ZIP into a per-version cache folder
 * and copies it onto media. Import checks the ZIP's size and SHA-256, requires exactly one 1 GiB
 * disk-image entry, and reads that image forward once. For each Part it skips to the fixed offset
 * and writes the stated length to its own file. Validate checks every Part's size and hash. Ensure
 * reuses a valid cache or imports the ZIP from the Downloads folder, and Stage copies cached parts
 * to media, validating both source and result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace AlleZa {
 public static class SignedMemtest {
  /// <summary>
  /// Version and ZipHash together name the cache folder, so a new pinned ZIP gets a fresh cache.
  /// </summary>
  public const string Version="11.7"; public const string ZipHash="1c01e03adac5c9e4d5d4e863de16771161b00e06032b7e91b1aeeba86c35a4de"; public const string EfiPath=@"EFI\ZALDAVO\MemTest86\BOOTX64.efi";
  /// <summary>
  /// Offsets must ascend, and each part must end before the next begins, because the image stream
  /// is only read forward. Example: the first part ends at 1343488+6823=1350311, before 2908160.
  /// </summary>
  static readonly Part[] Parts={new Part(@"EFI\ZALDAVO\MemTest86\mt86.png",1343488,6823,"5edee277c78c6249012d641167999ad7710917ebdd0dd1e68eaa00b0fa154630"),new Part(@"EFI\ZALDAVO\MemTest86\BOOTX64.efi",2908160,1631784,"1dbe38feb0e906eaa303e4681f470b18278b6beb038780c0c1d7d0c26d7d5d27"),new Part(@"EFI\ZALDAVO\MemTest86\unifont.bin",5914624,2355408,"7c66b80e6c5fe645be02e580ec9f86f8aed5508e7a9d84553c864021c9e29b54"),new Part(@"EFI\ZALDAVO\MemTest86\blacklist.cfg",8273920,5949,"5993489768aa0f6506fb0002786589ff9bbfed6cb7d5fe6d692c11db1b80156b"),new Part(@"ZALDAVO-Tools\MemTest86\MemTest86_User_Guide_UEFI.pdf",8290304,2011660,"4f3e4a9c9c14c4697db5090d2b6bd0f15bbd5217675740b7220562f554acac21"),new Part(@"ZALDAVO-Tools\MemTest86\license.rtf",10305536,35815,"1a079d7c3a5bc0de685f6ab2708afa8d61ff4e0638a4a391b8dc0b02cff4b8de")};
  sealed class Part { public string Name,Hash; public long Offset; public int Length; public Part(string n,long o,int l,string h){Name=n;Offset=o;Length=l;Hash=h;} }
  /// <summary>
  /// Hashes from the stream's current position to its end, which is why Import resets Position to 0
  /// afterwards.
  /// </summary>
  static string Hash(Stream input){ using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(input)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// The folder name is Version, a dash, and the first 12 hex characters of ZipHash.
  /// </summary>
  public static string Cache { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALDAVO","MemTest86",Version+"-"+ZipHash.Substring(0,12)); } }
  /// <summary>
  /// The cheap length check runs before hashing. Any missing or mismatched part raises IOException,
  /// which Ensure treats as "cache unusable".
  /// </summary>
  public static void Validate(string root){ Safety.RejectReparsePoints(root); foreach(Part part in Parts){ string f=Path.Combine(root,part.Name); Safety.RejectReparsePoints(f); if(!File.Exists(f)||new FileInfo(f).Length!=part.Length||BootMedia.Hash(f)!=part.Hash) throw new IOException("MemTest86 Free is missing or changed. Choose the official memtest86-usb.zip in Memory test options to import it again."); } }
  /// <summary>
  /// With a null output this just discards bytes, which is how Import skips ahead in the
  /// non-seekable decompressed entry stream. Example: after the first part (pos 1350311), it skips
  /// 1557849 bytes to reach 2908160.
  /// </summary>
  static void Read(Stream input,Stream output,long length,CancellationToken token){ byte[] b=new byte[65536]; while(length>0){token.ThrowIfCancellationRequested(); int n=input.Read(b,0,(int)Math.Min(b.Length,length)); if(n==0) throw new IOException("The MemTest86 image is incomplete."); if(output!=null) output.Write(b,0,n); length-=n;} }
  /// <summary>
  /// The 64 MiB cap is checked before hashing. The archive opens with leaveOpen true, so disposal
  /// stays with the outer FileStream. The final Validate re-reads the written files.
  /// </summary>
  public static void Import(string zip,string destination,CancellationToken token){ zip=Path.GetFullPath(zip); destination=Path.GetFullPath(destination); Safety.RequireLocalPath(zip); Safety.RequireLocalPath(destination); Safety.RejectReparsePoints(zip); Safety.RejectReparsePoints(destination); using(var z=new FileStream(zip,FileMode.Open,FileAccess.Read,FileShare.Read)){ if(z.Length>64L*1048576 || Hash(z)!=ZipHash) throw new IOException("This ZIP does not match the tested MemTest86 Free download. Nothing was imported. Use the official version supported by this ZALDAVO release; a newer vendor release needs an ZALDAVO update."); token.ThrowIfCancellationRequested(); z.Position=0; using(var archive=new ZipArchive(z,ZipArchiveMode.Read,true)){ ZipArchiveEntry[] entries=archive.Entries.Where(x=>x.FullName=="memtest86-usb.img").ToArray(); if(entries.Length!=1 || entries[0].Length!=1073741824) throw new IOException("Unexpected MemTest86 archive structure."); using(Stream input=entries[0].Open()){ long pos=0; foreach(Part part in Parts){ Read(input,null,part.Offset-pos,token); string target=Path.Combine(destination,part.Name); Safety.RejectReparsePoints(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); using(var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)) Read(input,output,part.Length,token); pos=part.Offset+part.Length; } } } } Validate(destination); }
  public static void Ensure(CancellationToken token, Action<string> progress){
   try {
     // Any IOException from the cache check, including a missing folder, falls through to a fresh
     // import.
     Validate(Cache);
     return;
   } catch (IOException) {
   }
   // Only this fixed Downloads path is tried automatically.
   string zip=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads","memtest86-usb.zip");
   if(!File.Exists(zip)) throw new IOException("Download MemTest86 Free from https://www.memtest86.com/download.htm, then choose its ZIP in Memory test options. Or untick the memory-test option to prepare recovery-only media.");
   progress("Importing signed MemTest86 Free from your official download…");
   Import(zip, Cache, token);
   progress("MemTest86 Free files verified.");
  }
  /// <summary>
  /// Copies do not overwrite, so media that already holds any part fails here.
  /// </summary>
  public static void Stage(string root,string media){ Validate(root); Safety.RejectReparsePoints(media); foreach(Part part in Parts){ string target=Path.Combine(media,part.Name); Safety.RejectReparsePoints(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(Path.Combine(root,part.Name),target,false); } Validate(media); }
 }
}
