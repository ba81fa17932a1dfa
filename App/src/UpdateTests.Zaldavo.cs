/*
 * Self-test for the update pipeline. It signs synthetic release manifests with a temporary RSA
 * key, then runs UpdateTrust, UpdateClient, UpdateInstaller, UpdateCleanup and UpdateWindow
 * against an in-memory HTTP handler and a fixture folder under the output directory. Run passes
 * one check delegate to every helper: a failing check throws with its name, and RunAndReport turns
 * that into UPDATE-FAILED.txt, while passing names are collected into UPDATE-CHECKS.txt. Refused
 * treats an IOException as the expected result. CheckLiveFeed instead contacts the real feed and
 * stages a download without installing anything.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace AlleZa {
    public static class UpdateTests {
        /// <summary>
        /// Fake transport that sends every request to Reply, so no network is touched. Reply must
        /// be assigned before the client sends anything.
        /// </summary>
        private sealed class Handler : HttpMessageHandler {
            public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Reply;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return Reply(request, token); }
        }
        /// <summary>
        /// Serializes the release with UpdateTrust's serializer, signs those exact UTF-8 bytes with
        /// RSA over SHA256, and base64-encodes payload and signature into the envelope JSON.
        /// Because the signature covers the exact payload bytes, changing one byte invalidates it.
        /// </summary>
        private static string Sign(UpdateRelease r, RSACryptoServiceProvider key) {
            byte[] payload = Encoding.UTF8.GetBytes(UpdateTrust.Json().Serialize(r));
            return UpdateTrust.Json().Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }
        /// <summary>
        /// Builds a release that should pass validation for the given bytes. Version 999.0.0 is
        /// above any realistic installed version, and size and sha256 come from data, so serving
        /// exactly these bytes verifies. Tests change one field at a time from this baseline.
        /// </summary>
        private static UpdateRelease Release(byte[] data) {
            return new UpdateRelease { format = 1, product = "ZALDAVODesktop", channel = "stable", version = "999.0.0", publishedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), file = "ZALDAVO-999.0.0.exe", size = data.Length, sha256 = UpdateTrust.Hash(new MemoryStream(data)), notes = "Synthetic update verification." };
        }
        /// <summary>
        /// Returns a 200 response whose body is the given bytes.
        /// </summary>
        private static HttpResponseMessage Response(byte[] content) {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK); response.Content = new ByteArrayContent(content); return response;
        }
        /// <summary>
        /// Passes only when call throws IOException. Any other exception type propagates and aborts
        /// the whole run. If nothing is thrown, check(false, name) throws with the check's name.
        /// </summary>
        private static void Refused(Action call, Action<bool, string> check, string name) {
            bool refused = false; try { call(); } catch (IOException) { refused = true; } check(refused, name);
        }
        /// <summary>
        /// Wrapper intended to be used as a process exit code: it returns 0 when every check passes
        /// and 1 on the first failure.
        /// </summary>
        public static int RunAndReport(string output) {
            try {
                Directory.CreateDirectory(output);
                // Deletes old markers first, so a leftover pass or fail file can't be mistaken for
                // this run's outcome.
                foreach (string stale in new[] { "UPDATE-FAILED.txt", "UPDATE-RESULT.txt" }) { string path = Path.Combine(output, stale); if (File.Exists(path)) File.Delete(path); }
                int checks = Run(output);
                File.WriteAllText(Path.Combine(output, "UPDATE-RESULT.txt"), checks + " update checks passed. No production app or recovery data was replaced.\r\n");
                return 0;
            } catch (Exception ex) {
                // The exception text includes the failing check's name, because check throws
                // Exception(name).
                Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "UPDATE-FAILED.txt"), ex.ToString()); return 1;
            }
        }
        public static int Run(string output) {
            // check counts and records each pass. The first failure throws, so no later check runs
            // and count is returned only when all checks passed.
            int count = 0; var lines = new System.Collections.Generic.List<string>(); Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception(name); count++; lines.Add("PASS: " + name); };
            // A GUID-named fixture folder keeps separate runs from sharing files.
            string root = Path.Combine(Path.GetFullPath(output), "update-fixture-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            // Deterministic 4096-byte payload: i*17 is truncated to a byte, so i=15 gives 255 and
            // i=16 gives 272, which wraps to 16.
            byte[] bytes = new byte[4096]; for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i * 17);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
                // Only the public half is exported (false), which is all the client receives for
                // verification.
                rsa.PersistKeyInCsp = false; string key = rsa.ToXmlString(false);
                UpdateRelease release = Release(bytes); string signed = Sign(release, rsa);
                VerifiedUpdate verified = UpdateTrust.Read(signed, key);
                // IsNewerThan must be strictly greater: 999.0.0 is offered over 0.7.4 but not over
                // 999.0.0 or 999.0.1.
                check(verified.IsNewerThan(new Version(0,7,4)), "Verified newer version offered");
                check(!verified.IsNewerThan(new Version(999,0,0)), "Same version is not offered");
                check(!verified.IsNewerThan(new Version(999,0,1)), "Older release is not offered");
                // Numeric comparison puts 0.10.0 above 0.9.9, where ordinal string comparison
                // would rank "0.9.9" higher.
                check(new Version(0, 10, 0) > UpdateTrust.ParseVersion("0.9.9"), "Versions compare numerically");
                // Covers a prefix, too few and too many parts, a leading zero, a negative part, a
                // part above 65535 and a prerelease suffix. Each one must raise IOException.
                foreach (string invalid in new[] { "v0.32.0", "0.7", "0.7.4.0", "00.7.4", "1.2.-3", "65536.0.0", "1.0.0-beta" }) Refused(() => UpdateTrust.ParseVersion(invalid), check, "Invalid version refused: " + invalid);

                // Flips the low bit of the first payload byte but keeps the original signature, so
                // only signature verification can catch it.
                UpdateEnvelope envelope = UpdateTrust.Json().Deserialize<UpdateEnvelope>(signed); byte[] data = Convert.FromBase64String(envelope.payload); data[0] ^= 1; envelope.payload = Convert.ToBase64String(data);
                Refused(() => UpdateTrust.Read(UpdateTrust.Json().Serialize(envelope), key), check, "Modified manifest rejected before parsing payload");
                // "{}" carries neither payload nor signature.
                Refused(() => UpdateTrust.Read("{}", key), check, "Unsigned manifest refused");
                // 16385 characters is one past 16 × 1024.
                Refused(() => UpdateTrust.Read(new string('x', 16385), key), check, "Oversized manifest refused");
                // A correctly formed signature from a different key pair must still fail against
                // the expected public key.
                using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048)) { other.PersistKeyInCsp = false; Refused(() => UpdateTrust.Read(signed, other.ToXmlString(false)), check, "Signature from another publisher refused"); }

                // These manifests are validly signed, so each refusal must come from field
                // validation after the signature passes. Release is rebuilt before each case so
                // only one field differs.
                release.file = "../ZALDAVO.exe"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Signed path traversal refused");
                release = Release(bytes); release.file = "https://other.example/update.exe"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "External download URL refused");
                release = Release(bytes); release.product = "AnotherApp"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Wrong product refused");
                // 26214401 is 25 × 1024 × 1024 + 1.
                release = Release(bytes); release.size = 26214401; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Oversized release refused");
                release = Release(bytes); release.format = 2; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Unsupported manifest protocol refused");

                release = Release(bytes);
                int requests = 0;
                // Checks run inside the handler, so a violation throws out of the client call that
                // made the request. The handler serves the signed manifest for /stable.json and
                // the payload bytes for every other path.
                var handler = new Handler { Reply = (request, token) => {
                    requests++; check(request.RequestUri.Scheme == "https" && request.RequestUri.Host == new Uri("https://updates.example").Host, "HTTP request stays on pinned HTTPS update host"); check(request.Headers.Authorization == null && !request.Headers.Contains("Cookie"), "Update request contains no account or enrollment credentials");
                    return Task.FromResult(Response(request.RequestUri.AbsolutePath == "/stable.json" ? Encoding.UTF8.GetBytes(signed) : bytes));
                } };
                string downloads = Path.Combine(root, "download"); Directory.CreateDirectory(downloads);
                // Check and Download are blocked on with GetResult, so the whole flow runs on the
                // test thread.
                using (UpdateClient client = new UpdateClient(handler, key)) {
                    VerifiedUpdate latest = client.Check(CancellationToken.None).GetAwaiter().GetResult();
                    string downloaded = client.Download(latest, downloads, null, CancellationToken.None).GetAwaiter().GetResult();
                    check(UpdateTrust.HashFile(downloaded) == release.sha256, "Downloaded executable matches signed hash");
                    // Exactly two requests means the manifest was fetched once and the file once,
                    // with no retries or extra calls.
                    check(requests == 2, "One manifest request and one explicit download request");
                }
                // Unexpected redirects, truncation, excess data, tampering and cancellation leave no installable file.
                foreach (string kind in new[] { "redirect", "truncated", "excess", "tampered", "cancelled" }) {
                    // Each kind serves a failure mode. Redirect returns 302 to another host.
                    // Cancelled returns an already cancelled task. Truncated and excess serve one
                    // byte fewer or more. Tampered flips one bit. ContentLength is cleared so the
                    // client can't reject by header and must count and hash the bytes itself.
                    Handler bad = new Handler { Reply = (request, token) => { if (kind == "redirect") return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://other.example/app.exe") } }); if (kind == "cancelled") return Task.FromCanceled<HttpResponseMessage>(new CancellationToken(true)); byte[] served = (byte[])bytes.Clone(); if (kind == "truncated") Array.Resize(ref served, bytes.Length - 1); if (kind == "excess") Array.Resize(ref served, bytes.Length + 1); if (kind == "tampered") served[1] ^= 1; var fake = Response(served); fake.Content.Headers.ContentLength = null; return Task.FromResult(fake); } };
                    string dir = Path.Combine(root, kind); Directory.CreateDirectory(dir);
                    bool refused = false;
                    // Uses the manifest verified earlier. Both IOException and
                    // OperationCanceledException count as refusal, and any other exception aborts
                    // the run.
                    using (UpdateClient client = new UpdateClient(bad, key)) try { client.Download(verified, dir, null, CancellationToken.None).GetAwaiter().GetResult(); } catch (IOException) { refused = true; } catch (OperationCanceledException) { refused = true; }
                    // Neither the final payload.exe nor the download.part file may remain after a
                    // refused download.
                    check(refused && !File.Exists(Path.Combine(dir, "payload.exe")) && !File.Exists(Path.Combine(dir, "download.part")), kind + " download leaves no installable or partial file");
                }

                // A folder name with spaces exercises path quoting. payload is the file downloaded
                // and verified above.
                string target = Path.Combine(root, "app with spaces"), settings = Path.Combine(target, "settings-sentinel.txt"), payload = Path.Combine(downloads, "payload.exe"); Directory.CreateDirectory(target);
                byte[] oldBytes = Encoding.UTF8.GetBytes("Synthetic previous executable - never run"); File.WriteAllBytes(Path.Combine(target, "ZALDAVO.exe"), oldBytes); File.WriteAllText(settings, "synthetic settings stay unchanged");
                // oldHash is the expected current state; ReplaceAndLaunch compares the target
                // against it before replacing.
                string oldHash = UpdateTrust.HashFile(Path.Combine(target, "ZALDAVO.exe"));
                bool launched = false;
                // The launch callback records whether relaunch was requested for the exact target
                // path. The returned value is the backup path.
                string backup = UpdateInstaller.ReplaceAndLaunch(payload, Path.Combine(target, "ZALDAVO.exe"), oldHash, release, path => launched = path == Path.Combine(target, "ZALDAVO.exe"));
                check(launched && UpdateTrust.HashFile(Path.Combine(target, "ZALDAVO.exe")) == release.sha256, "Atomic update replaces exact target and requests relaunch");
                check(File.ReadAllText(backup) == Encoding.UTF8.GetString(oldBytes), "Previous executable retained as backup");
                check(File.ReadAllText(settings) == "synthetic settings stay unchanged", "Recovery settings remain byte-for-byte unchanged");
                // Restores the old bytes so the next scenario starts from a target that matches
                // oldHash again.
                File.WriteAllBytes(Path.Combine(target, "ZALDAVO.exe"), oldBytes);
                // The launcher throws IOException, which must be reported and followed by a
                // rollback to the previous executable.
                Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, Path.Combine(target, "ZALDAVO.exe"), oldHash, release, path => { throw new IOException("simulated launch failure"); }), check, "Launch failure is reported");
                check(UpdateTrust.HashFile(Path.Combine(target, "ZALDAVO.exe")) == oldHash, "Launch failure restores previous executable");
                // The new content no longer matches oldHash, so the precondition check must
                // refuse.
                File.WriteAllText(Path.Combine(target, "ZALDAVO.exe"), "changed since download");
                Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, Path.Combine(target, "ZALDAVO.exe"), oldHash, release, path => { }), check, "Changed installation refused before replacement");
                check(File.ReadAllText(Path.Combine(target, "ZALDAVO.exe")) == "changed since download", "Changed installation is preserved");
                string renamed = Path.Combine(target, "MELRORIA.exe"); File.WriteAllBytes(renamed, oldBytes);
                // ValidateTarget returns silently on success; check(true) is reached only if it
                // did not throw.
                UpdateInstaller.ValidateTarget(renamed); check(true, "Renamed MELRORIA executable is an allowed update target");
                UpdateInstaller.ValidateTarget(Path.Combine(target, "ZALDAVO.exe")); check(true, "Legacy ZALDAVO executable remains an allowed update target");
                Refused(() => UpdateInstaller.ValidateTarget(Path.Combine(target, "not-the-app.exe")), check, "Unexpected target filename refused");
                Refused(() => UpdateInstaller.RequireNormalPath(@"\\server\share\ZALDAVO.exe", false), check, "Network installation paths refused");
                Refused(() => UpdateInstaller.RequireNormalPath(Path.Combine(target, "ZALDAVO.exe") + ":stream", false), check, "Alternate data streams refused");
                // The FileShare.Read handle blocks writes and deletes by others. The hash is
                // computed from the file's current content, so the lock is the only reason left
                // for a refusal.
                using (FileStream locked = new FileStream(Path.Combine(target, "ZALDAVO.exe"), FileMode.Open, FileAccess.Read, FileShare.Read)) Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, Path.Combine(target, "ZALDAVO.exe"), UpdateTrust.HashFile(Path.Combine(target, "ZALDAVO.exe")), release, path => { }), check, "Locked installation refused without removing original");
                check(File.ReadAllText(Path.Combine(target, "ZALDAVO.exe")) == "changed since download", "Locked installation still intact");
                // Renders the window twice: once with the newer signed manifest, then with a
                // manifest whose version equals the installed one.
                RenderWindow(output, signed, key, true, check);
                release.version = UpdateTrust.Installed.ToString(); release.file = "ZALDAVO-" + release.version + ".exe"; RenderWindow(output, Sign(release, rsa), key, false, check);
            }
            CleanupChecks(root, check);
            File.WriteAllText(Path.Combine(output, "UPDATE-CHECKS.txt"), string.Join("\r\n", lines) + "\r\n");
            return count;
        }
        /// <summary>
        /// Pumps the dispatcher at ApplicationIdle until IsWorking clears, giving up after 100
        /// rounds of about 10 ms each.
        /// </summary>
        private static void WaitWindow(UpdateWindow window) {
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            for (int i = 0; i < 100 && window.IsWorking; i++) { window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); System.Threading.Thread.Sleep(10); }
        }
        private static void CleanupChecks(string root, Action<bool, string> check) {
            string app = Path.Combine(root, "cleanup app"); string stages = Path.Combine(root, "cleanup stages"); Directory.CreateDirectory(app); Directory.CreateDirectory(stages);
            // Copies the running assembly, so the target is a real executable rather than a text
            // placeholder.
            string target = Path.Combine(app, "MELRORIA.exe"); File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, target);
            string personal = Path.Combine(app, "personal.txt"); File.WriteAllText(personal, "keep personal data"); Directory.CreateDirectory(Path.Combine(app, "logs")); File.WriteAllText(Path.Combine(app, "logs/session.txt"), "keep log");
            // Three rollback copies with write times 3, 2 and 1 days ago; oldCopies[2] is the
            // newest.
            string[] oldCopies = new string[3]; for (int i = 0; i < 3; i++) { oldCopies[i] = Path.Combine(app, "MELRORIA-update-" + Guid.NewGuid().ToString("N") + ".previous"); File.Copy(target, oldCopies[i]); File.SetLastWriteTimeUtc(oldCopies[i], DateTime.UtcNow.AddDays(i - 3)); }
            // Matches the rollback name pattern but isn't an executable, so cleanup must keep it.
            string unknown = Path.Combine(app, "MELRORIA-update-" + Guid.NewGuid().ToString("N") + ".previous"); File.WriteAllText(unknown, "not an app");
            UpdateCleanup.Run(target, stages, null);
            check(!File.Exists(oldCopies[0]) && !File.Exists(oldCopies[1]) && File.Exists(oldCopies[2]), "Cleanup retains only the newest recognised rollback executable");
            check(File.Exists(unknown) && File.ReadAllText(personal) == "keep personal data" && File.Exists(Path.Combine(app, "logs/session.txt")), "Cleanup preserves unrelated files and logs");
            // A second pass with an existing START-HERE.txt must leave the user's text alone.
            string instructions = Path.Combine(app, "START-HERE.txt"); File.WriteAllText(instructions, "my custom instructions"); UpdateCleanup.Run(target, stages, null);
            check(File.ReadAllText(instructions) == "my custom instructions", "Custom instructions are not overwritten");

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
                // The version is set to the installed one so the staged plan looks like a
                // completed update.
                rsa.PersistKeyInCsp = false; UpdateRelease release = Release(new byte[4096]); release.version = UpdateTrust.Installed.ToString(); release.file = "ZALDAVO-" + release.version + ".exe"; string envelope = Sign(release, rsa);
                // Creates a staging folder holding plan.json (target plus envelope), result.txt
                // and a payload.exe, and returns its path.
                Func<string, string, string> create = (text, value) => { string d = Path.Combine(stages, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = value })); File.WriteAllText(Path.Combine(d, "result.txt"), text); File.WriteAllText(Path.Combine(d, "payload.exe"), "download"); return d; };
                // Mimics the success text, naming the newest rollback copy as the previous app.
                string result = "Updated to " + release.version + ". Previous app: " + oldCopies[2];
                string protectedDir = create(result, envelope);
                string outside = Path.Combine(root, "outside-cleanup"); Directory.CreateDirectory(outside); File.WriteAllText(Path.Combine(outside, "precious.txt"), "untouched");
                string linked = Path.Combine(protectedDir, "linked-folder");
                // The paths are embedded in a cmd.exe command line, so quotes or percent signs
                // would break or alter the command.
                if ((linked + outside).IndexOfAny(new[] { '"', '%' }) >= 0) throw new IOException("Fixture path contains characters that are unsafe on a command line.");
                // Creates a directory junction inside a staged folder that points outside it.
                // Cleanup must not follow it into outside.
                var junction = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c mklink /J \"" + linked + "\" \"" + outside + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }; using (var p = System.Diagnostics.Process.Start(junction)) { p.WaitForExit(); check(p.ExitCode == 0, "Created isolated junction fixture"); }
                UpdateCleanup.Run(target, stages, rsa.ToXmlString(false));
                check(Directory.Exists(protectedDir) && File.ReadAllText(Path.Combine(outside, "precious.txt")) == "untouched", "Cleanup rejects linked folders and preserves their targets");
                // Non-recursive delete removes only the junction entry, not the contents of the
                // folder it points to.
                Directory.Delete(linked, false);

                // Stages cover success, a failure result, an unsigned "{}" envelope, a stage with
                // an extra unfamiliar file and a stage locked during cleanup.
                string completed = create(result, envelope), failed = create("Update failed: fixture", envelope), unsigned = create(result, "{}");
                string mismatched = create(result, envelope), locked = create(result, envelope);
                File.WriteAllText(Path.Combine(mismatched, "personal.txt"), "keep");
                // payload.exe stays open with FileShare.Read for the whole cleanup pass, so that
                // stage cannot be removed.
                using (FileStream hold = new FileStream(Path.Combine(locked, "payload.exe"), FileMode.Open, FileAccess.Read, FileShare.Read)) { UpdateCleanup.Run(target, stages, rsa.ToXmlString(false)); check(Directory.Exists(locked) && File.Exists(Path.Combine(locked, "plan.json")), "In-use staging folder remains intact"); }
                check(!Directory.Exists(completed), "Successful authenticated staging downloads are removed");
                check(Directory.Exists(failed) && Directory.Exists(unsigned) && File.Exists(Path.Combine(mismatched, "personal.txt")), "Failed, unsigned and unfamiliar stages are preserved");
                // After the handle is released, a later pass must finish the locked stage.
                UpdateCleanup.Run(target, stages, rsa.ToXmlString(false));
                check(!Directory.Exists(locked), "Previously locked completed stage is cleaned on a later pass");
            }

            string[] packages = new string[3];
            // Three package folders. Only the first two get COMPLETE.txt, timestamped now and one
            // minute later; the third imitates an interrupted update.
            for (int i = 0; i < 3; i++) { string folder = Path.Combine(app, "MELRORIA-update-" + Guid.NewGuid().ToString("N")); packages[i] = folder; Directory.CreateDirectory(Path.Combine(folder, "previous")); File.Copy(target, Path.Combine(folder, "previous/MELRORIA.exe")); File.WriteAllText(Path.Combine(folder, "journal.txt"), "MELRORIA.exe\r\n"); if (i < 2) File.WriteAllText(Path.Combine(folder, "COMPLETE.txt"), "Update applied and restart requested."); File.WriteAllText(Path.Combine(folder, "RESTORE.txt"), "restore instructions"); if (i < 2) File.SetLastWriteTimeUtc(Path.Combine(folder, "COMPLETE.txt"), DateTime.UtcNow.AddMinutes(i)); }
            UpdateCleanup.Run(target, stages, null);
            // packages[0] is the older complete package; packages[1] is the newest complete one,
            // and packages[2] is incomplete.
            check(!Directory.Exists(packages[0]) && Directory.Exists(packages[1]) && Directory.Exists(packages[2]), "Only older complete package rollback folders are removed; interrupted update is retained");
        }
        private static void RenderWindow(string output, string envelope, string key, bool newer, Action<bool, string> check) {
            // An owner window that is never shown.
            Window owner = new Window();
            // The handler returns the same envelope for every request. The two trailing callbacks
            // do nothing.
            UpdateWindow window = new UpdateWindow(owner, new UpdateClient(new Handler { Reply = (request, token) => Task.FromResult(Response(Encoding.UTF8.GetBytes(envelope))) }, key), () => { }, () => { });
            window.Show(); window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            for (int i = 0; i < 100 && window.IsWorking; i++) { window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); System.Threading.Thread.Sleep(10); }
            // A newer release must only offer "Download update"; the current version must report
            // "up to date".
            check(newer ? window.ActionText == "Download update" : window.StatusText.Contains("up to date"), newer ? "Available update offers download without installing" : "Current version reports up to date");
            // Saves a PNG preview of the window in its final state.
            App.RenderUpdatePreview(window, Path.Combine(output, newer ? "ui-update-available.png" : "ui-update-current.png"));
            window.Close();
        }
        /// <summary>
        /// Uses the parameterless UpdateClient and its built-in feed, then downloads into a fresh
        /// stage without installing. Returns 0 or 1 like RunAndReport.
        /// </summary>
        public static int CheckLiveFeed(string output) {
            try {
                Directory.CreateDirectory(output);
                using (UpdateClient client = new UpdateClient()) {
                    VerifiedUpdate verified = client.Check(CancellationToken.None).GetAwaiter().GetResult();
                    string stage = UpdateInstaller.NewStage();
                    string downloaded = client.Download(verified, stage, null, CancellationToken.None).GetAwaiter().GetResult();
                    // Records the version, byte count, SHA256 and whether the release is newer
                    // than the installed version.
                    File.WriteAllText(Path.Combine(output, "UPDATE-LIVE.txt"), "PASS: Live HTTPS manifest verified with embedded publisher key.\r\nPASS: Release " + verified.Release.version + " downloaded (" + new FileInfo(downloaded).Length + " bytes) and SHA256 verified: " + UpdateTrust.HashFile(downloaded) + "\r\nPASS: Current version comparison: " + (verified.IsNewerThan(UpdateTrust.Installed) ? "newer update available" : "up to date") + "\r\nNo installed app or identity was changed.\r\n");
                }
                return 0;
            } catch (Exception ex) {
                Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "UPDATE-LIVE-FAILED.txt"), ex.ToString()); return 1;
            }
        }
    }
}
