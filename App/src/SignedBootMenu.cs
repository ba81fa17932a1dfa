/*
 * Copies a fixed, hash-pinned set of UEFI boot-menu files and the memory-test files from the
 * application folder onto prepared media, then writes three identical GRUB configs, a marker file
 * and a guide, and re-checks everything. Stage checks all sources before it writes anything to the
 * media, and it refuses media that already carries the marker. ValidateMedia uses the marker text
 * and the current grub.cfg to decide which menu generation it expects, then demands an exact match
 * for every text file. The loader helpers move the BOOTX64.EFI file only after the media or the
 * bytes pass those checks. BootChoice builds, recognises and resets the fixed-size selection file
 * that the menu entries save into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlleZa {
 //  Small, user-selectable UEFI presentation. Official Ubuntu/Canonical and
 //  Microsoft binaries remain byte-for-byte unchanged and retain their
 //  signatures. No custom Secure Boot key or settings change is needed.
 public static class SignedBootMenu {
  /// <summary>
  /// Stage writes this marker (plus CRLF) for the menu without a password tool. ValidateMedia
  /// treats any marker other than the two BootChoice records as this menu, so an unknown marker
  /// fails the final comparison.
  /// </summary>
  public const string Record = "UEFI USB menu: signed-menu-v1";
  /// <summary>
  /// If this file exists, Stage refuses the media. ValidateMedia reads it before anything else, so
  /// media without it fails at once.
  /// </summary>
  public const string Marker = "ZALDAVO-UEFI-MENU.txt";
  /// <summary>
  /// shim becomes the removable-media default loader EFI\BOOT\BOOTX64.EFI. grub and MokManager sit
  /// beside it in EFI\BOOT, and all other bundle files go to ZALDAVO-Tools\BootMenu.
  /// </summary>
  static string Target(string key) {
   if (key == "shimx64.efi") return @"EFI\BOOT\BOOTX64.EFI";
   if (key == "grubx64.efi" || key == "mmx64.efi") return Path.Combine(@"EFI\BOOT", key);
   // Keys with a subfolder keep it, so source\shim-signed_1.58.dsc lands in
   // BootMenu\source\shim-signed_1.58.dsc.
   return Path.Combine(@"ZALDAVO-Tools\BootMenu", key);
  }
  /// <summary>
  /// The hash string is compared with the table entry by exact string equality, so it must use the
  /// same lowercase hex form as Digests.
  /// </summary>
  static void Verify(string file,string hash) {
   Safety.RejectReparsePoints(file);
   if (!File.Exists(file) || BootMedia.Hash(file) != hash)
    throw new IOException("Signed startup-menu component missing or changed: " + file + ". Extract the complete ZALDAVO package again.");
  }
  /// <summary>
  /// Only entries under source\ whose file is absent get skipped. Source archives are therefore
  /// optional, but one that is present must still match its digest. Every other bundle file is
  /// always required.
  /// </summary>
  static bool HostedSource(string key,string path) { return key.StartsWith(@"source\",StringComparison.Ordinal) && !File.Exists(path); }
  public static void ValidateBundle(string app) {
   foreach (var pair in Digests) { string file = Path.Combine(app,"bootmenu",pair.Key); if (!HostedSource(pair.Key,file)) Verify(file,pair.Value); }
  }
  /// <summary>
  /// The order matters: every source is checked before the media is touched, so a bad bundle leaves
  /// the media unchanged. The final ValidateMedia confirms the written result.
  /// </summary>
  public static void Stage(string app,string memoryRoot,string media,bool password=false) {
   ValidateBundle(app);
   SignedMemtest.Validate(memoryRoot);
   Safety.RejectReparsePoints(media);
   if (File.Exists(Path.Combine(media,Marker))) throw new IOException("This image already has a startup menu.");
   // The memory-test files are copied without overwrite, so leftovers from an earlier attempt make
   // staging stop here.
   SignedMemtest.Stage(memoryRoot,media);
   foreach (var pair in Digests) {
    string source=Path.Combine(app,"bootmenu",pair.Key);
    if (!HostedSource(pair.Key,source)) {
     string target=Path.Combine(media,Target(pair.Key)); Safety.RejectReparsePoints(target);
     Directory.CreateDirectory(Path.GetDirectoryName(target));
     // Only the shim copy may replace an existing BOOTX64.EFI. Any other existing target makes
     // File.Copy throw, which stops staging partway.
     File.Copy(source,target,pair.Key=="shimx64.efi");
    }
   }
   // The BootMenu folder exists by this point, because the loop has already copied the non-source
   // text files (GPL-3.txt and the others) into it.
   File.WriteAllText(Path.Combine(media,"ZALDAVO-Tools","BootMenu","SOURCE.txt"),"Matching source and build material: https://downloads.example/licences/\r\n");
   // ValidateMedia later requires all three copies to be identical. Editing one path here without
   // the others makes every later validation fail.
   string[] configs={@"EFI\BOOT\grub.cfg",@"EFI\ubuntu\grub.cfg",@"boot\grub\grub.cfg"};
   // The configs are pure ASCII. With ASCIIEncoding, any non-ASCII character added to them would
   // be written as '?' and would then no longer match the in-memory string.
   foreach (string relative in configs) { string target=Path.Combine(media,relative); Safety.RejectReparsePoints(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllText(target,password ? PasswordConfig : Config,new ASCIIEncoding()); }
   Safety.RejectReparsePoints(Path.Combine(media,Marker));
   Safety.RejectReparsePoints(Path.Combine(media,"MEMORY-TEST.txt"));
   // The password menu gets the v3 record. ValidateMedia uses this text to decide whether
   // launch.env and the password config are expected.
   File.WriteAllText(Path.Combine(media,Marker),(password ? BootChoice.Record : Record)+"\r\n");
   File.WriteAllText(Path.Combine(media,"MEMORY-TEST.txt"),password ? PasswordInstructions : Instructions);
   // The selection file starts as the 1024-byte "picker" block. The menu entries later overwrite
   // it in place with save_env.
   if (password) File.WriteAllBytes(Path.Combine(media,"ZALDAVO-Tools","launch.env"),BootChoice.Create("picker"));
   ValidateMedia(media);
 }
 public static void ValidateMedia(string media) {
   Safety.RejectReparsePoints(media);
   string markerText = File.ReadAllText(Path.Combine(media,Marker));
   bool legacyPassword = markerText == "UEFI USB menu: signed-menu-v2-password\r\n";
   bool passwordMenu = legacyPassword || markerText == "UEFI USB menu: signed-menu-v3-file-manager\r\n";
   // launch.env must be exactly 1024 bytes and byte-identical to one of the four blocks from
   // BootChoice.Create; otherwise Read throws.
   if (passwordMenu) { string env=Path.Combine(media,"ZALDAVO-Tools","launch.env"); Safety.RejectReparsePoints(env); if (new FileInfo(env).Length != 1024) throw new IOException("Invalid boot selection file."); BootChoice.Read(File.ReadAllBytes(env)); }
   foreach (var pair in Digests) { string path = Path.Combine(media,Target(pair.Key)); if (!HostedSource(pair.Key,path)) Verify(path,pair.Value); }
   SignedMemtest.Validate(media);
   string config=File.ReadAllText(Path.Combine(media,@"EFI\BOOT\grub.cfg"));
   // This detects an older menu by comparing the whole of grub.cfg with the legacy config for its
   // kind. Example: a v2 marker with grub.cfg equal to LegacyPasswordConfig gives previousMenu
   // true, so it expects LegacyPasswordConfig, LegacyPasswordInstructions and the PreviousRecord
   // marker.
   bool previousMenu = config == (passwordMenu ? LegacyPasswordConfig : LegacyConfig);
   string expectedConfig = previousMenu
     ? (passwordMenu ? LegacyPasswordConfig : LegacyConfig)
     : (passwordMenu ? (legacyPassword ? PreviousPasswordConfig : PasswordConfig) : Config);
   string expectedInstructions = previousMenu
     ? (passwordMenu ? LegacyPasswordInstructions : LegacyInstructions)
     : (passwordMenu ? (legacyPassword ? PreviousPasswordInstructions : PasswordInstructions) : Instructions);
   // The expected marker depends only on the marker kind, not on previousMenu, so the comparison
   // below accepts exactly the marker text that was read.
   string expectedMarker = (passwordMenu ? (legacyPassword ? BootChoice.PreviousRecord : BootChoice.Record) : Record) + "\r\n";
   string[] paths={@"EFI\BOOT\grub.cfg",@"EFI\ubuntu\grub.cfg",@"boot\grub\grub.cfg",Marker,"MEMORY-TEST.txt"};
   // All five files must exist and match one generation exactly. A partly rewritten set, such as a
   // new grub.cfg with an old guide, is rejected.
   for (int i=0;i<paths.Length;i++) { string file=Path.Combine(media,paths[i]); Safety.RejectReparsePoints(file); string expected=paths[i]==Marker?expectedMarker:(paths[i]=="MEMORY-TEST.txt"?expectedInstructions:expectedConfig); if (!File.Exists(file) || File.ReadAllText(file)!=expected) throw new IOException("The startup menu or its guide changed. Prepare the image again."); }
  }
  /// <summary>
  /// Returns the loader bytes only after the whole media has validated, so a caller never captures
  /// an unchecked loader.
  /// </summary>
  internal static byte[] CaptureLoader(string media) {
   ValidateMedia(media);
   return File.ReadAllBytes(Path.Combine(media,@"EFI\BOOT\BOOTX64.EFI"));
  }
  internal static void RestoreLoader(string media,byte[] loader) {
   // The backup bytes are hashed in memory and formatted as lowercase hex without dashes to match
   // Digests. Only the pinned shim can be written back.
   string target=Path.Combine(media,@"EFI\BOOT\BOOTX64.EFI"); Safety.RejectReparsePoints(target); using(var sha=SHA256.Create()) if(BitConverter.ToString(sha.ComputeHash(loader)).Replace("-","").ToLowerInvariant()!=Digests["shimx64.efi"]) throw new IOException("Invalid menu loader backup.");
   File.WriteAllBytes(target,loader);
  }
  internal static void CopyLoaderToUsb(string media,string usb,Action recheck) {
   ValidateMedia(media);
   // The caller's recheck runs after the path check and immediately before the overwrite, so
   // whatever it enforces is tested as late as possible.
   string target=Path.Combine(usb,@"EFI\BOOT\BOOTX64.EFI"); Safety.RejectReparsePoints(target); recheck();
   File.Copy(Path.Combine(media,@"EFI\BOOT\BOOTX64.EFI"),target,true);
   // Re-hashing the copy confirms the bytes actually written to the USB.
   Verify(target,Digests["shimx64.efi"]);
  }
  /// <summary>
  /// Base text for all guide variants. The others derive from it through Replace, which silently
  /// changes nothing if a searched phrase is missing, so editing this text can quietly stop the
  /// renames in the derived guides.
  /// </summary>
  static readonly string LegacyInstructions="ZALDAVO RESCUE USB - STARTUP CHOICES\r\n\r\nBoot the USB using its UEFI entry. Choose ZALDAVO Rescue for recovery/disk tools, or Memory test - MemTest86 Free for RAM testing. Use the arrow keys and Enter. ZALDAVO starts after 10 seconds if you do not choose.\r\n\r\nSECURE BOOT\r\nThe USB menu uses unmodified Microsoft-signed Ubuntu shim, Canonical-signed GRUB and Microsoft-signed PassMark MemTest86 Free. Windows boot files retain the ADK signature chosen during preparation. Firmware must trust the corresponding Microsoft Windows and third-party UEFI certificates and allow these versions under its revocation policy. No custom key enrolment or disabling of verification is performed by ZALDAVO.\r\n\r\nMEMORY TESTING\r\nMemTest86 is separate from Windows and ZALDAVO. Use its Start Test option and let at least one complete pass finish. Its own Free-edition features and limits apply. A successful boot is not a completed RAM test. Reports need a writable USB. The official guide and licence are in ZALDAVO-Tools\\MemTest86.\r\n\r\nLEGACY BIOS AND ISO\r\nThis menu is for x64 UEFI USB boot. Legacy BIOS and the rescue ISO start ZALDAVO directly. The separate Memtest86+ ISO remains available for legacy memory testing. Memtest86+ is a different, unsigned program; it does not gain a signature from this menu.\r\n\r\nIf firmware rejects the menu, use compatible recovery-only media or the PC's Boot from file option for \\EFI\\Microsoft\\Boot\\bootmgfw.efi. Do not change security settings or keys just to run this media.\r\n";
  static readonly string LegacyConfig="set timeout_style=menu\nset timeout=10\nset default=0\nset color_normal=light-gray/black\nset color_highlight=black/light-cyan\nmenuentry 'ZALDAVO Rescue - recover files and disk tools' {\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Memory test - MemTest86 Free' {\n chainloader /EFI/ZALDAVO/MemTest86/BOOTX64.efi\n}\n";
  static readonly string LegacyPasswordInstructions="ZALDAVO RESCUE USB - THREE STARTUP CHOICES\r\n\r\nChoose Data recovery, Password recovery or Memory test. Password recovery includes experimental personal Microsoft-to-local conversion and local password removal, with explicit confirmation and persistent backups. Online Microsoft passwords are unchanged. Windows sign-in validation is pending.\r\n\r\nThe writable UEFI USB passes your selection to WinPE. Read-only media, legacy BIOS, the ISO, or an unavailable selection file show a tool picker inside WinPE. Memory testing remains a separate UEFI boot choice.\r\n\r\n"+LegacyInstructions.Replace("Legacy BIOS and the rescue ISO start ZALDAVO directly.","Legacy BIOS and the rescue ISO show a Data recovery / Password recovery picker.");
  /// <summary>
  /// Each tool entry saves its choice into launch.env before chaining to the Windows boot manager.
  /// GRUB save_env rewrites an existing environment block in place, which is why the file is kept
  /// at exactly 1024 bytes.
  /// </summary>
  static readonly string LegacyPasswordConfig="set timeout_style=menu\nset timeout=10\nset default=0\nset color_normal=light-gray/black\nset color_highlight=black/light-cyan\nmenuentry 'Data recovery - ZALDAVO files and disk tools' {\n set zaldavo_tool=recovery\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Password recovery - local / Microsoft account' {\n set zaldavo_tool=password\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\nmenuentry 'Memory test - MemTest86 Free' {\n chainloader /EFI/ZALDAVO/MemTest86/BOOTX64.efi\n}\n";
  public static readonly string Instructions=LegacyInstructions.Replace("ZALDAVO RESCUE","MB RESCUE").Replace("ZALDAVO Rescue","MB Rescue").Replace("ZALDAVO starts","MB Rescue starts");
  public static readonly string PreviousPasswordInstructions=LegacyPasswordInstructions.Replace("ZALDAVO RESCUE","MB RESCUE").Replace("ZALDAVO Rescue","MB Rescue").Replace("ZALDAVO starts","MB Rescue starts").Replace("Choose Data recovery, Password recovery or Memory test.","Choose MB Rescue, MB Password Recovery or Memory test.");
  public static readonly string Config=LegacyConfig.Replace("ZALDAVO Rescue - recover files and disk tools","MB Rescue - data recovery and disk tools");
  public static readonly string PreviousPasswordConfig=LegacyPasswordConfig.Replace("Data recovery - ZALDAVO files and disk tools","MB Rescue - data recovery and disk tools").Replace("Password recovery - local / Microsoft account","MB Password Recovery");
  /// <summary>
  /// This chains on PreviousPasswordInstructions, so its searched phrases must exist in that
  /// already-renamed text.
  /// </summary>
  public static readonly string PasswordInstructions=PreviousPasswordInstructions.Replace("THREE STARTUP CHOICES","FOUR STARTUP CHOICES").Replace("Choose MB Rescue, MB Password Recovery or Memory test.","Choose MB Rescue, MB Password Recovery, Memory test or MB File Manager.").Replace("Data recovery / Password recovery picker","Data recovery / Password recovery / File Manager picker");
  /// <summary>
  /// The current password menu is the previous one with a fourth entry appended that saves "files".
  /// </summary>
  public static readonly string PasswordConfig=PreviousPasswordConfig+"menuentry 'MB File Manager' {\n set zaldavo_tool=files\n save_env -f /ZALDAVO-Tools/launch.env zaldavo_tool\n chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\n";
  /// <summary>
  /// Keys are paths relative to the bootmenu folder, and values are lowercase SHA-256 hex. The
  /// shimx64.efi entry also checks loader restores and USB copies.
  /// </summary>
  static readonly Dictionary<string,string> Digests=new Dictionary<string,string>{{"GPL-3.txt","8ceb4b9ee5adedde47b31e975c1d90c73ad27b6b165a1dcd80c7c545eb65b903"},{"GRUB-COPYRIGHT.txt","fc8514704644f793040bff7d527971872c7361682592aeb2c603845b912a9d37"},{"grubx64.efi","a831af01e4fb5e3c9457120e1d08ea13d98a0a47b62728c284b7f502d535965c"},{"mmx64.efi","d2fa8e52fddc99dad94a0009fee23cb2478c28373b777d50b2f784eb4e96f88e"},{"ORIGIN.txt","823d33e2e6f1b488c84ff7e527508dc927136dc5bd704b9bb21b8846741d29ad"},{"SHIM-COPYRIGHT.txt","c9a00de7751e3eb61680e95b5bf776721901e993445d584a9051561613f8bed9"},{"shimx64.efi","6fe6e1bcbe6cf6baec8e056d40361ca1aa715cc04ddcc2855351de060b84350b"},{"source\\grub2-signed_1.202.5.dsc","844399966095ef8b5a2faa157c99ebbd96ba968100a88712f7cf2e75398d89da"},{"source\\grub2-signed_1.202.5.tar.xz","e696df2c1ef4794dcf9a7ab42bd8a7a173ddf5afefa677d5e735cbf4cb94e1b5"},{"source\\grub2_2.12-1ubuntu7.3.debian.tar.xz","1e78cbb97d86461e8cb4789658cdeffeef32a784a006253dcc3b1b97d7056338"},{"source\\grub2_2.12-1ubuntu7.3.dsc","e23bd4184ea731a890c338fbc8b73e18d53cf4c47b0e8dffd6a55b0d13798ffa"},{"source\\grub2_2.12.orig.tar.xz","f3c97391f7c4eaa677a78e090c7e97e6dc47b16f655f04683ebd37bef7fe0faa"},{"source\\shim-signed_1.58.dsc","aadf117d76bfa4ec694ba9baff187203f3834596f48717d09c08eb48ad8835b0"},{"source\\shim-signed_1.58.tar.xz","edd2f6e6440a49a5994ecc50f5ca98d83c004bca7810a06f81ec4836df0185d8"},{"source\\shim_15.8-0ubuntu1.debian.tar.xz","15ed98489d54aa882aab5977dfc654e62c14c6bd5f72c785d4a34e2cbb1099b4"},{"source\\shim_15.8-0ubuntu1.dsc","486f34b05fb2b22189c4a08b7bfc34644ee816185dc8713a5917334cfa1be36f"},{"source\\shim_15.8.orig.tar.bz2","a79f0a9b89f3681ab384865b1a46ab3f79d88b11b4ca59aa040ab03fffae80a9"},{"source\\sources.json","58258049bfcc8fbdf36eb441c50ddca4373c97f22c238245981559df3a7cccdd"}};
 }
 public static class BootChoice {
  public const string PreviousRecord="UEFI USB menu: signed-menu-v2-password";
  public const string Record="UEFI USB menu: signed-menu-v3-file-manager";
  public const string RelativePath=@"ZALDAVO-Tools\launch.env";
  /// <summary>
  /// Only four choices are accepted. Example: "picker" gives 45 characters ("# GRUB Environment
  /// Block\n" is 25, "zaldavo_tool=picker\n" is 20), padded with 979 '#' to 1024 bytes.
  /// </summary>
  public static byte[] Create(string choice) { if(choice!="picker"&&choice!="recovery"&&choice!="password"&&choice!="files") throw new IOException("Unknown rescue tool."); string text="# GRUB Environment Block\nzaldavo_tool="+choice+"\n"; return System.Text.Encoding.ASCII.GetBytes(text.PadRight(1024,'#')); }
  public static string Read(byte[] bytes) {
   // Recognition is byte-exact against the four Create outputs. Any other content, including a
   // validly formatted block with different padding or spacing, throws.
   foreach(string choice in new[]{"picker","recovery","password","files"}) { byte[] expected=Create(choice); if(bytes.Length==expected.Length) { bool same=true; for(int i=0;i<bytes.Length;i++) if(bytes[i]!=expected[i]) {same=false;break;} if(same) return choice; } }
   throw new IOException("Invalid rescue tool selection.");
  }
  /// <summary>
  /// Opens the file exclusively, requires exactly 1024 bytes, decodes the choice, then resets the
  /// file to "picker" and flushes it to disk before returning. Each saved choice is therefore
  /// returned once, and later reads give "picker" until the menu saves again. If Read throws, the
  /// file is left unchanged.
  /// </summary>
  public static string Consume(string file) { using(var stream=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) { if(stream.Length!=1024) throw new IOException("Invalid selection size."); var bytes=new byte[1024]; int total=0,n; while(total<bytes.Length&&(n=stream.Read(bytes,total,bytes.Length-total))>0) total+=n; if(total!=1024) throw new IOException("Incomplete selection."); string choice=Read(bytes); byte[] reset=Create("picker"); stream.Position=0; stream.Write(reset,0,reset.Length); stream.Flush(true); return choice; } }
 }
}
