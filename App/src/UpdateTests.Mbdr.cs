/*
 * Exercises the update pipeline end to end with a throwaway RSA key and a scripted in-memory HTTP
 * handler. Signed manifests are built and fed to UpdateTrust.Read, then UpdateClient checks and
 * downloads through the fake handler, UpdateInstaller replaces a synthetic executable in a
 * temporary folder, and UpdateWindow is shown for an available and a current release. Every check
 * shares one counter and PASS list, and the first failed check throws with its name, which aborts
 * Run. RunAndReport turns Run's outcome into a result or failure file and exit code 0 or 1, and
 * CheckLiveFeed does the same against the real feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace AlleZa {
  public static class UpdateTests {
    /// <summary>
    /// The release is serialized to JSON, its UTF-8 bytes are signed with SHA-256 RSA, and both the
    /// bytes and the signature travel as Base64, so the payload bytes reach the verifier unchanged
    /// beside their signature.
    /// </summary>
    static string Sign(UpdateRelease r, System.Security.Cryptography.RSACryptoServiceProvider key) {
      byte[] b = Encoding.UTF8.GetBytes(UpdateTrust.Json().Serialize(r));
      return UpdateTrust.Json().Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(b), signature = Convert.ToBase64String(key.SignData(b, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"))) });
    }
    /// <summary>
    /// Baseline release that passes by default: version 999.0.0 is above the installed versions
    /// compared below, and size and sha256 come from the given bytes, so each negative test changes
    /// a single field from this starting point.
    /// </summary>
    static UpdateRelease Release(byte[] data) {
      return new UpdateRelease { format = 1, product = "MBDRDesktop", channel = "stable", version = "999.0.0", publishedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), file = "MBDR-999.0.0.exe", size = data.Length, sha256 = UpdateTrust.Hash(new MemoryStream(data)), notes = "Synthetic update verification." };
    }
    /// <summary>
    /// Stands in for the network: every request UpdateClient sends is answered by the Reply
    /// delegate, so tests can inspect requests and script responses.
    /// </summary>
    sealed class Handler : HttpMessageHandler {
      public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Reply;
      protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return Reply(request, token); }
    }
    static HttpResponseMessage Response(byte[] content) { return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }; }
    /// <summary>
    /// Passes only when the call throws IOException; any other exception type escapes and fails the
    /// whole run, and a call that returns normally is reported to check as not refused.
    /// </summary>
    static void Refused(Action call, Action<bool, string> check, string name) {
      bool refused = false;
      try { call(); } catch (IOException) { refused = true; }
      check(refused, name);
    }
    /// <summary>
    /// Both outcome files are deleted first so a stale pass or failure can't be read as this run's
    /// result; when a check fails, the exception message is that check's name and the method
    /// returns 1.
    /// </summary>
    public static int RunAndReport(string output) {
      try {
        Directory.CreateDirectory(output);
        foreach (string stale in new[] { "UPDATE-FAILED.txt", "UPDATE-RESULT.txt" }) { string path = Path.Combine(output, stale); if (File.Exists(path)) File.Delete(path); }
        int count = Run(output);
        File.WriteAllText(Path.Combine(output, "UPDATE-RESULT.txt"), count + " update checks passed. No production app or recovery data was replaced.\r\n");
        return 0;
      } catch (Exception ex) { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "UPDATE-FAILED.txt"), ex.ToString()); return 1; }
    }
    public static int Run(string output) {
      // A fresh GUID-named fixture folder per run keeps leftovers from earlier runs apart from
      // this run's files.
      string work = Path.Combine(Path.GetFullPath(output), "update-fixture-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(work);
      int count = 0; var lines = new List<string>();
      // check is shared by every test below, including the fake HTTP handler, so a failed
      // assertion there throws from inside the client's request.
      Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception(name); count++; lines.Add("PASS: " + name); };
      // Deterministic 4096-byte payload where byte i holds (i*17) mod 256; for example byte 16 is
      // 272 mod 256 = 16.
      byte[] data = new byte[4096]; for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 17);
      using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048)) {
        // Keeps the generated key out of the machine key store; only the public half is exported
        // as key for verification.
        rsa.PersistKeyInCsp = false;
        string key = rsa.ToXmlString(false);
        UpdateRelease release = Release(data);
        string signed = Sign(release, rsa);
        VerifiedUpdate verified = UpdateTrust.Read(signed, key);
        // The release's 999.0.0 is compared with three installed versions: a lower one is offered,
        // an equal or higher one is not.
        check(verified.IsNewerThan(new Version(0, 7, 4)), "Verified newer version offered");
        check(!verified.IsNewerThan(new Version(999, 0, 0)), "Same version is not offered");
        check(!verified.IsNewerThan(new Version(999, 0, 1)), "Older release is not offered");
        // 0.10.0 is above 0.9.9 only under numeric comparison; comparing the strings would order
        // them the other way.
        check(new Version(0, 10, 0) > UpdateTrust.ParseVersion("0.9.9"), "Versions compare numerically");
        // Each string must make ParseVersion throw IOException: a prefix, two or four parts, a
        // leading zero, a negative part, a part above 65535, and a pre-release suffix.
        foreach (string bad in new[] { "v0.32.0", "0.7", "0.7.4.0", "00.7.4", "1.2.-3", "65536.0.0", "1.0.0-beta" }) {
          Refused(() => UpdateTrust.ParseVersion(bad), check, "Invalid version refused: " + bad);
        }
        // Flips the low bit of the first payload byte while keeping the original signature, so the
        // signature no longer matches the payload.
        var envelope = UpdateTrust.Json().Deserialize<UpdateEnvelope>(signed); byte[] bytes = Convert.FromBase64String(envelope.payload); bytes[0] ^= 1; envelope.payload = Convert.ToBase64String(bytes);
        Refused(() => UpdateTrust.Read(UpdateTrust.Json().Serialize(envelope), key), check, "Modified manifest rejected before parsing payload");
        Refused(() => UpdateTrust.Read("{}", key), check, "Unsigned manifest refused");
        // One character past 16384; the test expects Read to refuse it with an IOException.
        Refused(() => UpdateTrust.Read(new string('x', 16385), key), check, "Oversized manifest refused");
        // Checks the genuine envelope against a freshly generated, unrelated public key.
        Action wrongPublisher = () => { using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(2048)) { other.PersistKeyInCsp = false; UpdateTrust.Read(signed, other.ToXmlString(false)); } };
        Refused(wrongPublisher, check, "Signature from another publisher refused");
        // release is changed in place here and rebuilt with Release(data) before each later case,
        // so only one field differs from a valid manifest at a time.
        release.file = "../MBDR.exe"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Signed path traversal refused");
        release = Release(data); release.file = "https://other.example/update.exe"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "External download URL refused");
        release = Release(data); release.product = "AnotherApp"; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Wrong product refused");
        // 26214401 is one byte over 25 × 1048576 = 26214400.
        release = Release(data); release.size = 26214401L; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Oversized release refused");
        release = Release(data); release.format = 2; Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Unsupported manifest protocol refused");
        release = Release(data);
        // Counts handler calls so the test can confirm Check and Download make exactly two
        // requests together.
        int requests = 0;
        var handler = new Handler { Reply = delegate(HttpRequestMessage request, CancellationToken token) {
          requests++;
          // The scheme must be https and the host is compared after Uri parsing rather than as raw
          // text.
          check(request.RequestUri.Scheme == "https" && request.RequestUri.Host == new Uri("https://updates.example").Host, "HTTP request stays on pinned HTTPS update host");
          check(request.Headers.Authorization == null && !request.Headers.Contains("Cookie"), "Update request contains no account or enrollment credentials");
          // The request path alone decides the reply: /stable.json gets the signed envelope, any
          // other path gets the raw payload.
          return Task.FromResult(Response(request.RequestUri.AbsolutePath == "/stable.json" ? Encoding.UTF8.GetBytes(signed) : data));
        } };
        string stage = Path.Combine(work, "download"); Directory.CreateDirectory(stage);
        using (var client = new UpdateClient(handler, key)) {
          VerifiedUpdate available = client.Check(CancellationToken.None).GetAwaiter().GetResult();
          string path = client.Download(available, stage, null, CancellationToken.None).GetAwaiter().GetResult();
          // The downloaded file is hashed again and compared with the sha256 carried inside the
          // signed release.
          check(UpdateTrust.HashFile(path) == release.sha256, "Downloaded executable matches signed hash");
          check(requests == 2, "One manifest request and one explicit download request");
        }
        // Each failure mode gets its own handler and folder, and Download runs against the earlier
        // verified release; it must throw and leave neither payload.exe nor download.part behind.
        foreach (string kind in new[] { "redirect", "truncated", "excess", "tampered", "cancelled" }) {
          Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> reply = delegate(HttpRequestMessage r, CancellationToken token) {
            if (kind == "redirect") return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://other.example/app.exe") } });
            // Returns an already-cancelled task, so awaiting the send ends in cancellation.
            if (kind == "cancelled") return Task.FromCanceled<HttpResponseMessage>(new CancellationToken(true));
            // Truncated drops the last byte, excess appends one zero byte, tampered flips a bit of
            // byte 1; ContentLength is cleared so no header announces the changed size.
            byte[] mutated = (byte[])data.Clone(); if (kind == "truncated") Array.Resize(ref mutated, data.Length - 1); if (kind == "excess") Array.Resize(ref mutated, data.Length + 1); if (kind == "tampered") mutated[1] ^= 1; HttpResponseMessage bad = Response(mutated); bad.Content.Headers.ContentLength = null; return Task.FromResult(bad);
          };
          var broken = new Handler { Reply = reply }; string folder = Path.Combine(work, kind); Directory.CreateDirectory(folder); bool failed = false;
          // GetResult rethrows the task's own exception rather than an AggregateException, so
          // these two catches can match; any other exception type escapes and fails the run.
          using (var client = new UpdateClient(broken, key)) { try { client.Download(verified, folder, null, CancellationToken.None).GetAwaiter().GetResult(); } catch (IOException) { failed = true; } catch (OperationCanceledException) { failed = true; } }
          check(failed && !File.Exists(Path.Combine(folder, "payload.exe")) && !File.Exists(Path.Combine(folder, "download.part")), kind + " download leaves no installable or partial file");
        }
        // The folder name contains spaces, and the test relies on the successful download above
        // having written payload.exe into stage.
        string targetDir = Path.Combine(work, "app with spaces"); string target = Path.Combine(targetDir, "MBDR.exe"); string payload = Path.Combine(stage, "payload.exe"); string settings = Path.Combine(targetDir, "settings-sentinel.txt");
        Directory.CreateDirectory(targetDir); byte[] old = Encoding.UTF8.GetBytes("Synthetic previous executable - never run"); File.WriteAllBytes(target, old); File.WriteAllText(settings, "synthetic settings stay unchanged");
        // oldHash is what the installer is told to expect on the current target; the launch
        // callback only records whether it was asked to start the exact target path.
        string oldHash = UpdateTrust.HashFile(target); bool launched = false;
        string backup = UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => { launched = path == target; });
        check(launched && UpdateTrust.HashFile(target) == release.sha256, "Atomic update replaces exact target and requests relaunch");
        check(File.ReadAllText(backup) == Encoding.UTF8.GetString(old), "Previous executable retained as backup");
        check(File.ReadAllText(settings) == "synthetic settings stay unchanged", "Recovery settings remain byte-for-byte unchanged");
        // Restores the old executable so the next case starts from the state oldHash describes.
        File.WriteAllBytes(target, old);
        // The launch callback throws IOException, and ReplaceAndLaunch must pass that failure on
        // and put the previous file back.
        Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => { throw new IOException("simulated launch failure"); }), check, "Launch failure is reported");
        check(UpdateTrust.HashFile(target) == oldHash, "Launch failure restores previous executable");
        // The target no longer matches oldHash, so replacement must be refused before the file is
        // touched.
        File.WriteAllText(target, "changed since download");
        Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => { }), check, "Changed installation refused before replacement");
        check(File.ReadAllText(target) == "changed since download", "Changed installation is preserved");
        string renamedTarget = Path.Combine(targetDir, "MELRORIA.exe");
        File.WriteAllBytes(renamedTarget, old);
        // ValidateTarget must not throw for either allowed filename; reaching the check(true) call
        // is the pass condition.
        UpdateInstaller.ValidateTarget(renamedTarget);
        check(true, "Renamed MELRORIA executable is an allowed update target");
        UpdateInstaller.ValidateTarget(target);
        check(true, "Legacy MBDR executable remains an allowed update target");
        Refused(() => UpdateInstaller.ValidateTarget(Path.Combine(targetDir, "not-the-app.exe")), check, "Unexpected target filename refused");
        Refused(() => UpdateInstaller.RequireNormalPath(@"\\server\share\MBDR.exe", false), check, "Network installation paths refused");
        Refused(() => UpdateInstaller.RequireNormalPath(target + ":stream", false), check, "Alternate data streams refused");
        // The open handle shares read access only, and the expected hash is taken live, so the
        // lock is the only reason left for refusal.
        using (var locked = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          Action attempt = () => UpdateInstaller.ReplaceAndLaunch(payload, target, UpdateTrust.HashFile(target), release, path => { });
          Refused(attempt, check, "Locked installation refused without removing original");
        }
        // After the lock is released the file must still hold the text written before the refused
        // attempts.
        check(File.ReadAllText(target) == "changed since download", "Locked installation still intact");
        RenderWindow(output, signed, key, true, check);
        // Re-signs the release at the installed version, so the second window should report that
        // the app is up to date.
        release.version = UpdateTrust.Installed.ToString(); release.file = "MBDR-" + release.version + ".exe";
        RenderWindow(output, Sign(release, rsa), key, false, check);
      }
      File.WriteAllText(Path.Combine(output, "UPDATE-CHECKS.txt"), string.Join("\r\n", lines) + "\r\n");
      return count;
    }
    /// <summary>
    /// Pumps the dispatcher to idle once, then keeps pumping for up to 100 rounds of 10 ms while
    /// IsWorking stays true.
    /// </summary>
    static void WaitWindow(UpdateWindow window) {
      window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
      for (int i = 0; i < 100 && window.IsWorking; i++) { window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); Thread.Sleep(10); }
    }
    static void RenderWindow(string output, string envelope, string key, bool newer, Action<bool, string> check) {
      // The fake handler answers every request with the given envelope, and both actions passed to
      // the window do nothing.
      var window = new AlleZa.UpdateWindow(new System.Windows.Window(), new UpdateClient(new Handler { Reply = delegate { return Task.FromResult(Response(Encoding.UTF8.GetBytes(envelope))); } }, key), () => { }, () => { });
      window.Show(); window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); for (int i = 0; i < 100 && window.IsWorking; i++) { window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle); Thread.Sleep(10); }
      // A newer release must show Download update as its action; a current one must mention up to
      // date in its status.
      check(newer ? window.ActionText == "Download update" : window.StatusText.Contains("up to date"), newer ? "Available update offers download without installing" : "Current version reports up to date");
      App.RenderUpdatePreview(window, Path.Combine(output, newer ? "ui-update-available.png" : "ui-update-current.png")); window.Close();
    }
    /// <summary>
    /// Uses the default UpdateClient against the live feed, downloads into a new stage from
    /// UpdateInstaller.NewStage and reports version, size, hash and comparison without calling the
    /// installer's replacement; any failure is written with the full exception and returns 1.
    /// </summary>
    public static int CheckLiveFeed(string output) {
      try {
        Directory.CreateDirectory(output);
        using (var client = new UpdateClient()) { VerifiedUpdate release = client.Check(CancellationToken.None).GetAwaiter().GetResult(); string stage = UpdateInstaller.NewStage(); string payload = client.Download(release, stage, null, CancellationToken.None).GetAwaiter().GetResult(); File.WriteAllText(Path.Combine(output, "UPDATE-LIVE.txt"), "PASS: Live HTTPS manifest verified with embedded publisher key.\r\nPASS: Release " + release.Release.version + " downloaded (" + new FileInfo(payload).Length + " bytes) and SHA256 verified: " + UpdateTrust.HashFile(payload) + "\r\nPASS: Current version comparison: " + (release.IsNewerThan(UpdateTrust.Installed) ? "newer update available" : "up to date") + "\r\nNo installed app or identity was changed.\r\n"); }
        return 0;
      } catch (Exception ex) { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "UPDATE-LIVE-FAILED.txt"), ex.ToString()); return 1; }
    }
  }
}
