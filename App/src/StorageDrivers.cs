/*
 * Checks a bundled storage-driver folder against a manifest whose own hash is pinned, then returns
 * the full paths of the INF files chosen for installation. Each manifest line pairs a hash with a
 * relative path confined to the folder. install.txt must itself be a verified entry and must list
 * distinct, verified .inf files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AlleZa {
 static class StorageDrivers {
  internal const string ManifestHash = "560cab87323ac994555042eb7af39858ba325b3af3889c925ff6d542b962d0e9";
  internal static string[] Validate(string app){
   string root=Path.Combine(app,"StorageDrivers"); string manifest=Path.Combine(root,"SHA256SUMS.tsv");
   Safety.RejectReparsePoints(manifest);
   if(!File.Exists(manifest) || BootMedia.Hash(manifest)!=ManifestHash) throw new IOException("The bundled storage-driver collection is missing or changed. Extract the complete MELRORIA package.");
   var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(string line in File.ReadAllLines(manifest)){
    // Each line must be "<64 lowercase hex>\t<path>". A blank line splits into one field and is
    // rejected.
    string[] p=line.Split('\t'); if(p.Length!=2 || !Regex.IsMatch(p[0],"^[a-f0-9]{64}$")) throw new IOException("Invalid driver manifest.");
    string path=Under(root,p[1]);
    // Only these two report files may be absent; if present, they must still match.
    if(!File.Exists(path) && (p[1]=="SOURCE-INVENTORY.json" || p[1]=="VALIDATION.json")) continue;
    // Duplicates are compared case-insensitively on full paths.
    if(!seen.Add(path) || !File.Exists(path) || BootMedia.Hash(path)!=p[0]) throw new IOException("A bundled storage-driver file is missing or changed: "+p[1]);
   }
   string selection=Path.Combine(root,"install.txt"); if(!seen.Contains(selection)) throw new IOException("Missing verified storage-driver selection.");
   var selected=File.ReadAllLines(selection).Where(x=>!String.IsNullOrWhiteSpace(x)).Select(x=>Under(root,x)).ToArray();
   if(selected.Length==0 || selected.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=selected.Length || selected.Any(x=>!seen.Contains(x) || !String.Equals(Path.GetExtension(x),".inf",StringComparison.OrdinalIgnoreCase))) throw new IOException("Invalid driver selection.");
   return selected;
  }
  static string Under(string root,string relative){
   // Rejects rooted paths, drive colons, "." and "..", and empty segments such as "a\\b\" or a
   // doubled separator.
   if(String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split('\\','/').Any(x=>x==".." || x=="." || x.Length==0)) throw new IOException("Invalid driver path.");
   string path=Path.GetFullPath(Path.Combine(root,relative)); Safety.RejectReparsePoints(path); return path;
  }
 }
}
