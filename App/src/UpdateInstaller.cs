using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AlleZa
{
    /// <summary>The plan.json of a stage folder: the app it updates and the signed envelope it was downloaded for.</summary>
    public sealed class UpdatePlan
    {
        public string target { get; set; }
        public string envelope { get; set; }
    }

    /// <summary>
    /// Stages a verified download and hands over to a copy of the app started with --apply-update,
    /// which installs it once the app has closed.
    /// </summary>
    public static class UpdateInstaller
    {
        public static string Root { get { return UpdateEnvironment.Root; } }

        public static string NewStage()
        {
            string stage = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            UpdateEnvironment.Protect(stage);
            return stage;
        }

        /// <summary>
        /// Only a full local path passes: network and device paths, alternate data streams and linked
        /// folders are refused. With mustExist the file or folder must already be there.
        /// </summary>
        public static void RequireNormalPath(string path, bool mustExist)
        {
            Safety.RequireLocalPath(path);
            if (path.LastIndexOf(':') > 1) throw new IOException("Updates cannot use alternate data streams.");
            Safety.RejectReparsePoints(path);
            if (mustExist && !File.Exists(path) && !Directory.Exists(path)) throw new IOException("An update file is missing: " + path);
        }

        /// <summary>Only the app itself, under its current or a legacy name, is ever replaced.</summary>
        public static void ValidateTarget(string exe)
        {
            string name = Path.GetFileName(exe ?? "");
            if (!name.Equals("MELRORIA.exe", StringComparison.OrdinalIgnoreCase) && !name.Equals("ZALDAVO.exe", StringComparison.OrdinalIgnoreCase) && !name.Equals("MBDR.exe", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Only MELRORIA.exe can be updated.");
            RequireNormalPath(exe, true);
        }

        /// <summary>A file is created and removed beside the app, so a folder the user cannot change is found before downloading.</summary>
        public static void CheckWritable(string exe)
        {
            ValidateTarget(exe);
            try { using (new FileStream(Path.Combine(Path.GetDirectoryName(exe), "MELRORIA-write-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { } }
            catch (UnauthorizedAccessException) { throw new IOException("The app folder cannot be changed. Move MELRORIA to a folder you can write to, then update."); }
        }

        /// <summary>
        /// Writes plan.json and starts stage\updater.exe, a copy of the app, so the installed app can
        /// be replaced after it closes.
        /// </summary>
        public static Task Begin(string stage, VerifiedUpdate u, CancellationToken cancel)
        {
            return Task.Run(delegate
            {
                string target = Assembly.GetExecutingAssembly().Location;
                ValidateTarget(target); RequireNormalPath(stage, true);
                u = UpdateTrust.Read(u.Envelope);
                if (u.Release.format == 1) UpdateTrust.VerifyFile(Path.Combine(stage, "payload.exe"), u.Release);
                else if (u.Release.kind != "app" || !PackageUpdate.Matches(Path.Combine(stage, "payload.zip"), u.Release.size, u.Release.sha256)) throw new IOException("Download the update before restarting.");
                File.WriteAllText(Path.Combine(stage, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = u.Envelope }));
                string updater = Path.Combine(stage, "updater.exe");
                File.Copy(target, updater, true);
                // The updater's path checks are Safety's, which ZALDAVO.Rescue.exe holds.
                File.Copy(typeof(Safety).Assembly.Location, Path.Combine(stage, Path.GetFileName(typeof(Safety).Assembly.Location)), true);
                cancel.ThrowIfCancellationRequested();
                Process.Start(new ProcessStartInfo(updater, "--apply-update \"" + stage + "\"") { UseShellExecute = false, WorkingDirectory = stage }).Dispose();
            }, cancel);
        }

        public static int Run(string stage) { return Run(stage, null); }

        /// <summary>
        /// The --apply-update stage: waits up to a minute for the app to close, verifies plan.json and
        /// its envelope again and installs, then writes result.txt for UpdateCleanup. When a key is
        /// given, it is passed to UpdateTrust.Read.
        /// </summary>
        internal static int Run(string stage, string key)
        {
            string result = Path.Combine(stage, "result.txt");
            try
            {
                RequireNormalPath(stage, true);
                string plan = Path.Combine(stage, "plan.json");
                RequireNormalPath(plan, true);
                if (new FileInfo(plan).Length > 16384) throw new IOException("Invalid update plan.");
                UpdatePlan parsed = UpdateTrust.Json().Deserialize<UpdatePlan>(File.ReadAllText(plan));
                if (parsed == null) throw new IOException("Invalid update plan.");
                ValidateTarget(parsed.target);
                VerifiedUpdate u = key == null ? UpdateTrust.Read(parsed.envelope) : UpdateTrust.Read(parsed.envelope, key);
                for (int i = 0; ; i++)
                    try { using (new FileStream(parsed.target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } break; }
                    catch (IOException) { if (i >= 120) throw new IOException("The app did not close, so it was not updated."); Thread.Sleep(500); }
                string hash = UpdateTrust.HashFile(parsed.target), backup;
                Action<string> launch = app => Process.Start(new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app) }).Dispose();
                if (u.Release.format == 1) backup = ReplaceAndLaunch(Path.Combine(stage, "payload.exe"), parsed.target, hash, u.Release, launch);
                else
                {
                    Dictionary<string, string> hashes;
                    string expanded = PackageUpdate.Extract(Path.Combine(stage, "payload.zip"), Path.Combine(stage, "expanded"), u.Release, out hashes);
                    backup = PackageUpdate.Install(expanded, parsed.target, hash, launch, hashes);
                }
                File.WriteAllText(result, "Updated to " + u.Release.version + ". Previous app: " + backup);
                return 0;
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(result, "Update failed: " + ex.Message); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Swaps a verified format-1 payload in for the target and starts it. The old app is kept as a
        /// .previous backup beside it, and put back if the start fails. The payload stays in place.
        /// </summary>
        public static string ReplaceAndLaunch(string payload, string target, string oldHash, UpdateRelease r, Action<string> launch)
        {
            ValidateTarget(target);
            UpdateTrust.VerifyFile(payload, r);
            // The exclusive open refuses a target that is running or held by another program, and the
            // hash refuses one that changed since the download.
            using (FileStream hold = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                if (UpdateTrust.Hash(hold) != oldHash) throw new IOException("The installed app changed. Nothing was replaced.");
            string folder = Path.GetDirectoryName(target), id = Guid.NewGuid().ToString("N");
            string backup = Path.Combine(folder, "MELRORIA-update-" + id + ".previous"), incoming = Path.Combine(folder, "MELRORIA-update-" + id + ".new");
            File.Copy(payload, incoming);
            try { UpdateTrust.VerifyFile(incoming, r); File.Replace(incoming, target, backup); }
            finally { if (File.Exists(incoming)) File.Delete(incoming); }
            try { launch(target); }
            catch (Exception ex) { File.Replace(backup, target, null); throw new IOException("The updated app could not start, so the previous app was restored. " + ex.Message, ex); }
            return backup;
        }
    }
}
