/*
 * Removes what finished updates leave behind and rewrites known shipped documents. Run first
 * gathers rollback candidates beside the app: `.previous` files and transaction folders. It keeps
 * the newest one and deletes the rest, then refreshes the documents, then removes stage folders
 * whose recorded result shows a completed install of a release no newer than the running app.
 * Folder deletions go through DeleteTree, whose Collect walk throws on any file the given
 * allow-list predicate rejects, so a folder with anything unexpected in it is left whole. Each
 * candidate sits in its own try, and the whole of Run sits in an outer try, so one bad item is
 * skipped and Run itself never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace AlleZa {
internal static class UpdateCleanup {
  // Files a staging folder may hold.
  static readonly string[] StageFiles = {
    "plan.json", "result.txt", "ready", "commit", "payload.exe", "payload.zip",
    "updater.exe", "ZALDAVO.Rescue.exe", "download.part", "payload.zip.part" };

  /// <summary>
  /// `target` is the app executable and `stages` is the folder holding one subfolder per download.
  /// When `key` is non-null it is passed to UpdateTrust.Read in place of its one-argument form.
  /// </summary>
  internal static void Run(string target, string stages, string key = null) {
    try {
      // A target with any other file name throws here, and the outer catch then ends the run with
      // nothing removed.
      UpdateInstaller.ValidateTarget(target);
      string root = Path.GetDirectoryName(target);
      // The running app's assembly name and version are the reference that every candidate backup
      // is compared against.
      AssemblyName current = AssemblyName.GetAssemblyName(target);
      var roots = new List<string>();
      // Each entry has its own try, so an unreadable or non-assembly file only drops that entry
      // from the candidates.
      foreach (string prev in Directory.GetFiles(root, "*.previous")) try {
        // Legacy names are accepted only by the exact MELRORIA/ZALDAVO safety gate.
        if (Regex.IsMatch(Path.GetFileName(prev), @"^(MELRORIA|ZALDAVO)-update-[0-9a-f]{32}\.previous$") &&
            PreviousApp(prev, current)) roots.Add(prev);
      } catch {}
      foreach (string tx in Directory.GetDirectories(root, "MELRORIA-update-*")) try {
        // Transaction backups are removed only after the marker plus a
        // supported path-safe journal and all files inside them are proven.
        if (!Regex.IsMatch(Path.GetFileName(tx), @"^MELRORIA-update-[0-9a-f]{32}$")) continue;
        // The completion marker must hold exactly this text and be at most 1024 bytes. Any other
        // content, or a missing marker, leaves the transaction alone.
        if (ReadSmall(Path.Combine(tx, "COMPLETE.txt"), 1024) !=
          "Update applied and restart requested.") continue;
        // The backup inside the transaction must carry the target's own file name, for example
        // previous\MELRORIA.exe when the app is MELRORIA.exe.
        string backup = Path.Combine(tx, "previous", Path.GetFileName(target));
        if (!File.Exists(backup) || !PreviousApp(backup, current)) continue;
        // The journal is capped at 1 MiB and split into non-empty lines. Both CR and LF count as
        // separators, so CRLF files give no blank entries.
        string[] journal = ReadSmall(Path.Combine(tx, "journal.txt"), 1048576)
          .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // An empty journal, or any line PackageUpdate.Allowed refuses, rejects the whole
        // transaction.
        if (journal.Length == 0 || journal.Any(x => !PackageUpdate.Allowed(x))) continue;
        var files = new List<string>(); var dirs = new List<string>();
        // The collected lists are not used here. The call matters because Collect throws on any
        // file TransactionFile refuses, and the catch then keeps this folder out of `roots`.
        Collect(tx, tx, files, dirs, TransactionFile);
        roots.Add(tx);
      } catch {}
      // Keep at least one prior release as the user's rollback option.
      foreach (string old in roots.OrderByDescending(p => Directory.Exists(p) ?
        File.GetLastWriteTimeUtc(Path.Combine(p, "COMPLETE.txt")) :
        File.GetLastWriteTimeUtc(p)).Skip(1)) try {
        // A folder is checked again file by file during deletion, so a file added since the scan
        // above stops the delete.
        if (Directory.Exists(old)) DeleteTree(old, TransactionFile);
        else {
          UpdateInstaller.RequireNormalPath(old, true);
          // The exclusive open throws if another process still holds the backup, so a file in use
          // is skipped rather than deleted.
          using (new FileStream(old, FileMode.Open, FileAccess.Read, FileShare.None)) {}
          File.Delete(old);
        }
      } catch {}
      // Documents are refreshed whether or not a stages folder exists, and before any stage is
      // looked at.
      RefreshDocuments(root);
      if (!Directory.Exists(stages)) return;
      UpdateInstaller.RequireNormalPath(stages, true);
      foreach (string stage in Directory.GetDirectories(stages)) try {
        // Only names of 32 lowercase hex digits are considered, which is the form NewStage
        // produces with Guid ToString("N"). Other folders in `stages` are never touched.
        if (!Regex.IsMatch(Path.GetFileName(stage), @"^[0-9a-f]{32}$")) continue;
        UpdateInstaller.RequireNormalPath(stage, true);
        string plan = Path.Combine(stage, "plan.json"), result = Path.Combine(stage, "result.txt");
        // A stage without result.txt has no recorded outcome, so it stays.
        if (!File.Exists(plan) || !File.Exists(result)) continue;
        // The plan is read with a 16 KiB cap, the same limit UpdateInstaller.Run applies before
        // trusting it.
        UpdatePlan parsed = UpdateTrust.Json()
          .Deserialize<UpdatePlan>(ReadSmall(plan, 16384));
        // A plan written for a different app path is skipped. The path comparison ignores case.
        if (parsed == null || !String.Equals(parsed.target, target,
            StringComparison.OrdinalIgnoreCase)) continue;
        // The envelope is read again here. If the read throws, the catch leaves the stage in
        // place.
        VerifiedUpdate release = key == null ? UpdateTrust.Read(parsed.envelope) :
          UpdateTrust.Read(parsed.envelope, key);
        Version installed = new Version(current.Version.Major,
          current.Version.Minor, current.Version.Build);
        // Only a completed release no newer than the current core is removable.
        if (UpdateTrust.ParseVersion(release.Release.version) > installed) continue;
        // UpdateInstaller.Run writes this prefix only after a successful install. A result
        // starting "Update failed:", or one naming another version, keeps the stage.
        if (!ReadSmall(result, 8192).StartsWith("Updated to " +
            release.Release.version + ". Previous app: ", StringComparison.Ordinal)) continue;
        // StageFile is the allow-list here, so a stage holding any file outside it is left intact.
        DeleteTree(stage, StageFile);
      } catch {}
    } catch {}
  }

  /// <summary>
  /// Throws IOException when the file is larger than `limit` bytes. The path check runs before the
  /// size is read, so a linked or non-local path never reaches File.ReadAllText.
  /// </summary>
  static string ReadSmall(string path, int limit) {
    UpdateInstaller.RequireNormalPath(path, true);
    if (new FileInfo(path).Length > limit)
      throw new IOException("Unexpected maintenance file size.");
    return File.ReadAllText(path);
  }

  /// <summary>
  /// Accepts an assembly with the current name or either legacy name, with a version equal to or
  /// below the running one. GetAssemblyName throws on a file that is not an assembly, and callers
  /// treat that throw as "not a backup".
  /// </summary>
  static bool PreviousApp(string path, AssemblyName current) {
    UpdateInstaller.RequireNormalPath(path, true);
    AssemblyName old = AssemblyName.GetAssemblyName(path);
    return (old.Name == current.Name || old.Name == "MELRORIA" || old.Name == "ZALDAVO") &&
      old.Version <= current.Version;
  }

  // Old rollback copies may include ZALDAVO.exe.
  static bool PackageFile(string path) {
    // Matching is exact and case-sensitive, so only this exact spelling of the legacy executable
    // name gets the extra allowance.
    return PackageUpdate.Allowed(path) || path == "ZALDAVO.exe";
  }

  static bool TransactionFile(string name) {
    // These three marker files are allowed only at the transaction's top level, because Collect
    // passes paths relative to the root.
    if (name == "COMPLETE.txt" || name == "RESTORE.txt" || name == "journal.txt") return true;
    // The offsets are the prefix lengths: "previous/" is 9 characters and "new/" is 4. So
    // "previous/ZALDAVO.exe" is checked as "ZALDAVO.exe".
    return name.StartsWith("previous/", StringComparison.Ordinal) && PackageFile(name.Substring(9)) ||
      name.StartsWith("new/", StringComparison.Ordinal) && PackageFile(name.Substring(4));
  }

  /// <summary>
  /// Accepts fixed names at the top level, package files under "expanded/" (9 characters), and
  /// numbered archive parts such as "MELRORIA-1.2.3-app.zip.part001".
  /// </summary>
  static bool StageFile(string name) {
    // Fixed names match exactly and case-sensitively, and only at the top level. A copy of
    // plan.json inside a subfolder would fail all three tests and abort the deletion.
    return Array.IndexOf(StageFiles, name) >= 0 ||
      name.StartsWith("expanded/", StringComparison.Ordinal) && PackageFile(name.Substring(9)) ||
      Regex.IsMatch(name, @"^MELRORIA-\d+\.\d+\.\d+-app\.zip\.part\d{3}$");
  }

  // Only files under the recognised tree are collected; anything else aborts.
  static void Collect(string folder, string root, List<string> files, List<string> dirs, Func<string, bool> allowed) {
    // Each folder is checked before it is listed, so a linked subfolder throws instead of being
    // walked.
    UpdateInstaller.RequireNormalPath(folder, true);
    // The separator in the prefix test stops a sibling from passing. With root C:\App\tx, the
    // folder C:\App\tx2 does not start with "C:\App\tx\" and is refused.
    if (folder != root && !folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new IOException("Maintenance path escaped its folder.");
    dirs.Add(folder);
    foreach (string f in Directory.GetFiles(folder)) {
      UpdateInstaller.RequireNormalPath(f, true);
      // Names become relative with forward slashes, and the +1 skips the separator after the root.
      // Root "C:\App\tx" and file "C:\App\tx\new\ZALDAVO.exe" give "new/ZALDAVO.exe".
      string rel = f.Substring(root.Length + 1).Replace('\\', '/');
      // A single refused file aborts the whole walk, so the caller never gets a partial list.
      if (!allowed(rel)) throw new IOException("Unrecognised file; leave the folder intact.");
      files.Add(f);
    }
    // The recursion is depth-first. `dirs` receives each folder before its children, and
    // DeleteTree later reorders them.
    foreach (string d in Directory.GetDirectories(folder)) Collect(d, root, files, dirs, allowed);
  }

  static void DeleteTree(string root, Func<string, bool> allowed) {
    // Making the root a full path keeps the prefix test and the Substring in Collect consistent
    // with the paths Directory.GetFiles returns under it.
    root = Path.GetFullPath(root);
    var files = new List<string>(); var dirs = new List<string>();
    Collect(root, root, files, dirs, allowed);
    // Every collected file is opened exclusively before any is deleted. One file in use throws
    // before deletion starts, and the finally still releases the handles already opened.
    var holds = new List<FileStream>(); try {
      foreach (string f in files) holds.Add(new FileStream(f, FileMode.Open,
        FileAccess.Read, FileShare.None));
    } finally { foreach (FileStream hold in holds) hold.Dispose(); }
    foreach (string f in files) { UpdateInstaller.RequireNormalPath(f, true); File.Delete(f); }
    // Longest paths go first, so children are removed before parents. With C:\tx\new and C:\tx,
    // the first is deleted first. Directory.Delete with false throws on a folder that still has
    // content.
    foreach (string d in dirs.OrderByDescending(x => x.Length)) {
      UpdateInstaller.RequireNormalPath(d, true); Directory.Delete(d, false);
    }
  }

  // Rewrite shipped documents only when their hash is recognised; leave others untouched.
  static void RefreshDocuments(string app) {
    // Each call names a path relative to the app folder, the replacement text, and the SHA-256
    // hashes of the earlier texts that may be overwritten.
    ReplaceDocument(app, @"StorageDrivers\HPE-ML350-Gen10\START-HERE.txt",
      "ZALDAVO 0.31 integration note\r\n" +
      "The three primary HPE driver families below are already staged in the supplied\r\n" +
      "ZALDAVO 0.31 rescue image and will be matched by Windows during boot. You do not\r\n" +
      "need to run the manual loader before opening Password Recovery.\r\n" +
      "The fallback versions remain separate; they are not staged automatically.\r\n" +
      "The remainder of this file is the ORIGINAL standalone-pack guide and applies\r\n" +
      "when using this folder with an older rescue image.\r\n\r\n" +
      "ZALDAVO - HPE ProLiant ML350 Gen10 RAID driver pack\r\nPrepared 14 October 2026\r\n\r\n" +
      "PURPOSE\r\nThese storage drivers are for making the server's RAID volume visible in\r\n" +
      "ZALDAVO Rescue. Once the volume is accessible, Password Recovery can search\r\n" +
      "it for Windows installations. The same storage access also helps Data Recovery.\r\n\r\n" +
      "This is an add-on driver pack, not a bootable ISO. It does not change the\r\n" +
      "password recovery program. The existing rescue ISO/USB has not been rebuilt.\r\n" +
      "Copying this folder to a USB does NOT automatically load the new drivers.\r\n\r\n" +
      "WHAT IS INCLUDED\r\nPrimary drivers:\r\n" +
      "  SR hardware RAID: 1016.38.0.1003\r\n    E208i-a, E208i-p, E208e-p, P408i-a, P408i-p, P408e-p, P816i-a.\r\n" +
      "  S100i software RAID: 1010.14.0.0(C), Windows Server 2022 package.\r\n" +
      "  P824i-p MR hardware RAID: 6.714.18.0, Windows Server 2019 package.\r\n\r\n" +
      "Separate fallback drivers:\r\n" +
      "  SR: 1010.84.0.1012(B), Windows Server 2016 package.\r\n" +
      "  S100i: 106.12.6.0(D), Windows Server 2016/2019 package.\r\n\r\n" +
      "The package names describe HPE's supported server operating systems. These\r\n" +
      "are candidates for ZALDAVO's x64 Windows PE build 26100. Their x64 files and INF\r\n" +
      "OS model sections were checked, but this is not a claim of HPE WinPE\r\n" +
      "certification or compatibility with every server configuration.\r\n\r\n" +
      "USE WITH THE EXISTING RESCUE USB\r\n" +
      "1. Extract the ZIP. Copy the whole ZALDAVO-HPE-ML350-Gen10-Drivers folder onto\r\n" +
      "   the rescue USB's writable partition, or onto a separate USB stick.\r\n" +
      "2. Boot ZALDAVO Rescue on the ProLiant, then open its command prompt.\r\n" +
      "   Shift+F10 may open it if that shortcut is enabled in the rescue session.\r\n" +
      "3. Run LOAD-PRIMARY-DRIVERS.cmd from the copied folder. For example, if the\r\n" +
      "   folder is on D:, the command is:\r\n\r\n" +
      "   \"D:\\ZALDAVO-HPE-ML350-Gen10-Drivers\\LOAD-PRIMARY-DRIVERS.cmd\"\r\n\r\n" +
      "   The USB letter may be different after booting. Use the actual letter.\r\n" +
      "4. Return to Password Recovery and search for Windows installations again.\r\n\r\n" +
      "The loader refuses to run in normal Windows. It loads the three primary\r\n" +
      "families into the current rescue session; Windows handles hardware matching.\r\n" +
      "It does not install into the server's offline Windows installation, edit\r\n" +
      "accounts, change RAID configuration, or update controller firmware.\r\n\r\n" +
      "IF THE DISK IS STILL MISSING\r\n" +
      "Save %TEMP%\\ZALDAVO-HPE-driver-load.log to the USB before restarting. Also save\r\n" +
      "X:\\Windows\\INF\\setupapi.dev.log if available. Record the controller name\r\n" +
      "and firmware version from iLO or the server's storage information screen.\r\n" +
      "A loader success message alone does not prove disk or array visibility.\r\n\r\n" +
      "HPE recommends SR firmware 8.23 with the newest SR driver. No firmware is\r\n" +
      "included here. Driver/firmware pairing and the array's health still matter.\r\n" +
      "Do not initialize, format or recreate an existing array to make it visible.\r\n\r\n" +
      "Fallbacks are for controlled tests. Reboot before trying a different version\r\n" +
      "of the same driver, and do not run the primary loader on that fallback test.\r\n" +
      "Use drvload with the appropriate INF in the Fallbacks folder. A driver\r\n" +
      "already loaded by the original boot image may prevent a different version\r\n" +
      "from taking over; that case needs a rebuilt boot image and a fresh boot.\r\n\r\n" +
      "VERIFICATION AND CONTENTS\r\n" +
      "All five installer packages and their .compsig files were downloaded from\r\n" +
      "downloads.hpe.com and checked against HPE's published SHA-256 hashes.\r\n" +
      "The original packages are retained in Packages; they were extracted, not run.\r\n" +
      "Drivers and Fallbacks contain the unmodified INF, CAT and runtime payloads,\r\n" +
      "including the S100i co-installer and P824i-p companion nodev.inf.\r\n" +
      "SOURCES.json records exact versions, source pages, URLs and vendor hashes.\r\n" +
      "DRIVER-INVENTORY.json records the INF versions and PCI hardware IDs.\r\n" +
      "SIGNATURE-VERIFICATION.json records local Windows signature verification.\r\n" +
      "SHA256SUMS.tsv covers the delivered pack files.\r\n\r\n" +
      "Licence texts are retained in Licences. This is a local-use HPE driver pack; redistribution in a public ZALDAVO release needs a separate review.\r\n" +
      "Actual disk visibility and Password Recovery operation on the ProLiant have\r\n" +
      "not yet been tested. Drivers provide storage access; they do not unlock\r\n" +
      "BitLocker-encrypted volumes without the required recovery key.\r\n",
      "b40f5151abbeb11a550bad6ad887878288d5616b5c3bc7ddaff05bd4e1e279d5");
    ReplaceDocument(app, @"StorageDrivers\README.txt",
      "ZALDAVO storage driver collection - local import, 13 October 2026\r\n\r\n" +
      "Imported storage driver collection for MB Rescue.\r\n" +
      "Source ISO SHA256: 056f252764c34d123ff4e2722954334a6476756d434b9da0bf9555d76b884b21\r\n" +
      "Driver files and accompanying vendor notices are unmodified. Their original\r\n" +
      "vendor terms apply; importing them here does not grant redistribution rights.\r\n\r\n" +
      "Only the INF paths in install.txt are installed by ZALDAVO. Catalog trust was\r\n" +
      "checked on the host, then Windows DISM validated and staged these packages in\r\n" +
      "the offline WinPE image without ForceUnsigned. Windows Plug and Play chooses\r\n" +
      "matching drivers during boot, for both data recovery and password recovery.\r\n" +
      "No driver is force-bound and no host driver was installed.\r\n\r\n" +
      "The source includes Intel RST/VMD and HPE SmartPqi packages. It is not a current\r\n" +
      "universal driver pack. In particular S100i support was not established, and the\r\n" +
      "controller compatibility must be checked on the target PC.\r\n" +
      "See SOURCE-INVENTORY.json and VALIDATION.json for inclusion/exclusion evidence.\r\n\r\n" +
      "HPE ML350 GEN10 ADDITION - ZALDAVO 0.31, 14 October 2026\r\n" +
      "The collection now selects 119 INF packages: the existing 115 plus the three\r\n" +
      "HPE controller families and the MR companion INF. Official HPE packages cover\r\n" +
      "E208/P408/P816 SR hardware RAID, S100i software RAID, and P824i-p MR RAID.\r\n" +
      "The earlier statement that S100i coverage was not established describes the\r\n" +
      "original import; a signed S100i package is now included for hardware testing.\r\n" +
      "See HPE-ML350-Gen10/SOURCES.json for package versions and official download URLs.\r\n" +
      "All 10 original EXE/compsig hashes match HPE; all 21 package/catalog/runtime\r\n" +
      "signatures passed Windows verification. Driver files remain unmodified.\r\n\r\n" +
      "The primary driver families are staged in WinPE for automatic PnP matching.\r\n" +
      "Two fallback versions are retained in HPE-ML350-Gen10/Fallbacks; they are NOT\r\n" +
      "in install.txt and are not simultaneously staged as the new primary versions.\r\n" +
      "The hardware controller and actual disk visibility still need server testing.\r\n" +
      "HPE recommends SR firmware 8.23 with driver 1016.38.0.1003. No firmware is changed.\r\n",
      "98cc1e1a75708946e5d70de10d279daeb908944530d73a9f2df4bce9920dc727");
    // Several recognised hashes mean any of several earlier shipped versions of this file is
    // replaced. A copy the user has edited hashes differently and is kept.
    ReplaceDocument(app, "START-HERE.txt",
      "MB Universal Toolkit\r\n\r\n" +
      "Extract the whole ZIP and open MELRORIA.exe. Keep all companion folders together.\r\n\r\n" +
      "Tools include Data Recovery, Disk Space Explorer, drive health and disk tools.\r\n" +
      "Use Disk tools > Create bootable USB to create MB Rescue locally.\r\n" +
      "Read BOOTABLE-USB.txt for the rescue setup instructions.\r\n" +
      "Reports are saved in the logs folder beside MELRORIA.exe.\r\n\r\n" +
      "Use Check for updates for new versions. After the updated app opens, completed\r\n" +
      "update downloads and older rollback copies are removed automatically. One\r\n" +
      "rollback copy is kept. Recovery files, logs, settings and rescue media are preserved.\r\n\r\n" +
      "Downloads and licences: https://toolkit.example/\r\n",
      "06f20f05976f3182d85f212a4982f1b067114425ad97dd4df93b82cd3d89bf40","223fca0fe598fee101c43d9d9620a23de541397433a5420e925f8e5846e72386","2b6ca5d15ec9a338169971d439e70c1594a268e9e47a4142008e427f362df7ea","36674067090c1d9d6e5c20f5f19fb6d9c903ac5d6b4bf87e047b60b796ba3a39","3e926fa2831bceb540ecf30246f9f267897a447051738ec4745fe216ef78d7b7","4cab9e24b37ca32ed7d44df0dd1ba93003c8303610634eb7adf64e4d4e74de77","6425786e0ed03abcb36cca0295d8137d42bfa1fb80304940c8f561ac6a167ea3","6b17d5413a7a67f4a312b8970ded3c87045f3b7dbbb8a7968bbd96acfffdadfe","90c9e8caa1fa7c06cad9ef4c0117e8742b551e22364d28f90aed5acc0a1ae383","9214929fb8498e9fb794ae7fe698d51a9e9ad5babad754ded22c8350dbb60af5","d490183e4e5107766368b5ded8af3d984935ed66ee5a94c9ddb5c8503de45e36","d5e623516d978125743ddfce7f65937cae0aa34d1046a715b338160051972f57");
    ReplaceDocument(app, "WHATS-NEW.txt",
      "MELRORIA 0.40.2\r\n" +
      "Digitally signed applications with verified publisher Jordan Pell.\r\n",
      "99001dacd04d5d3471dec0739e1d79c790a2e39c34433cf5085ce33a66296505","88015a89e5343af8dd17506d680a2e60774fb0b9969e792af71b6a7860950e9d","1f4e510b2c94c0a3351cdf9947407eace25597bf0cb71498f1d6ad412b71566e","be4cfa13bb8c08f5e11dc63f69a6b4fdf84aa11bffe7e194222303a62037421e","db8a5059871f61e0456342544f05619c550f13aff428639d0984fa8d366e8915","acb2a12e0d7faab4019b84f6843d81ee43745493b4c192530079e682ea0e4f75","4c0145990b1d34c50b77aecd75afd741f72dad6a989315871db6fe2f69809120","a6635596327a5cc3909afb7e64d076c3a6aa6e18bdb048b33a4599d194014def","33a2d8efd936e64d704cd70c64a5e613d9d0a42fa7bfe0c78db248508c10b4e5","4e3c6ca127cd2bd1ca727f084a96fcbc6999fec1ee0e75086998d4e11f5c3048","5ae174e34de05aa87c972ecf685442e062c61eda843ddedc0cac993b764f9597","5e78d7ef804c541fc904b5b8afae9735ff859563bf54bdca90326c376d02915d","67a661dcbaf85445279cf270f1490d4be8f8d66cd502e647046a27435c7c215c","8bcff4d49349b6bca152f7444d49f25067a6d9e269268426b5abf74e13795ac1","a6452340849895e639de4ee47da0f63d2f3c327f2b3ee26d2559aa067cf19f64","a98ff74cb249124a391b7523a8330190fa5b5398ae1741c38d48140e314b754f","f25558017ccf192e9c4cf315a95f795e396ce7ed2915b1f1072c831ab9aacff2");
  }
  /// <summary>
  /// With no recognised hashes, Array.IndexOf always returns -1 and the file is never written. All
  /// failures are swallowed, so one document cannot stop the others.
  /// </summary>
  static void ReplaceDocument(string app, string name, string contents, params string[] recognised) {
    try {
      string path = Path.Combine(app, name);
      if (!File.Exists(path)) return;
      UpdateInstaller.RequireNormalPath(path, true);
      // Files over 1 MiB are skipped before hashing. A file is overwritten only when its hash is
      // in `recognised`.
      if (new FileInfo(path).Length > 1048576 || Array.IndexOf(recognised, UpdateTrust.HashFile(path)) < 0) return;
      // The text is written as UTF-8 without a byte order mark, replacing the whole file.
      File.WriteAllText(path, contents, new UTF8Encoding(false));
    } catch {}
  }
}
}
