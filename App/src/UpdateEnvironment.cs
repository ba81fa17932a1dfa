using System;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AlleZa {
public static class UpdateEnvironment {
  public static string Root {
    get { return Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "ZALDAVOUpdater"); }
  }
  public static void Protect(string directory) {
    UpdateInstaller.RequireNormalPath(directory, false);
    Directory.CreateDirectory(directory);
    // The path is checked again once the folder exists.
    UpdateInstaller.RequireNormalPath(directory, true);
    // Off Windows there are no ACLs; the folder keeps the access of the user's own data folder.
    if (Environment.OSVersion.Platform == PlatformID.Unix) return;
    // No inherited deny ACE. Current owner plus LocalSystem need full control.
    var security = new DirectorySecurity();
    // Inheritance is cut and inherited rules are dropped, so only the two rules below apply.
    security.SetAccessRuleProtection(true, false);
    // Both rules flow down to every subfolder and file.
    var flags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
    security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
      FileSystemRights.FullControl, flags, PropagationFlags.None, AccessControlType.Allow));
    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(
      WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl,
      flags, PropagationFlags.None, AccessControlType.Allow));
    new DirectoryInfo(directory).SetAccessControl(security);
  }
}
}
