/*
 * Fetches small JSON feeds and release files over one shared HttpClient, and writes a downloaded
 * release into a caller-chosen folder. Check and CheckPackage read a feed through CheckFeed and
 * return whatever UpdateTrust.Read builds from its text and the stored key. Download takes that
 * result, re-reads its envelope, and either hands format 2 releases to PackageUpdate or streams
 * the file to a partial file. The partial file is then checked with UpdateTrust.VerifyFile and
 * renamed. CopyBounded does every body copy, so no response can grow past the size the caller
 * allows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlleZa
{
    /// <summary>Checks the signed feed and downloads a package to disk after verifying it.</summary>
    public sealed class UpdateClient : IDisposable
    {
        private readonly HttpClient http;
        private readonly string key;

        /// <summary>
        /// Redirects, cookies and decompression are off, so a 3xx reply reaches CheckResponse and
        /// fails instead of being followed to another host.
        /// </summary>
        public UpdateClient() : this(new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        }, UpdateTrust.PublicKey) { }

        internal UpdateClient(HttpMessageHandler handler, string verificationKey)
        {
            // This sets a process-wide flag and adds TLS 1.2 to whatever protocols are already
            // enabled, not only for this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The client timeout is disabled because each call links its own token with
            // CancelAfter: 20 seconds for a feed and 10 minutes for a file.
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AlleZa/" + UpdateTrust.Installed + " (Windows; updates)");
            key = verificationKey;
        }

        public Task<VerifiedUpdate> Check(CancellationToken cancel) { return CheckFeed("stable.json", cancel); }

        /// <summary>Checks a separate signed feed for a component package.</summary>
        public async Task<VerifiedUpdate> CheckPackage(string kind, CancellationToken cancel)
        {
            if (kind != "app" && kind != "iso" && kind != "usb") { throw new IOException("Unknown download."); }
            VerifiedUpdate verified = await CheckFeed(kind + ".json", cancel).ConfigureAwait(false);
            // A format 2 release must name the same kind that was requested; any other format is
            // accepted only for "app", so an older-format feed cannot satisfy an "iso" or "usb"
            // check.
            if ((verified.Release.format == 2 && verified.Release.kind != kind)
                || (verified.Release.format != 2 && kind != "app"))
            { throw new IOException("The service supplied the wrong download type."); }
            return verified;
        }

        private async Task<VerifiedUpdate> CheckFeed(string feed, CancellationToken cancel)
        {
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                request.CancelAfter(TimeSpan.FromSeconds(20));
                using (HttpRequestMessage check = new HttpRequestMessage(HttpMethod.Get,
                    UpdateTrust.Site + "/" + feed))
                {
                    check.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                    using (HttpResponseMessage response = await http
                        .SendAsync(check, HttpCompletionOption.ResponseHeadersRead, request.Token).ConfigureAwait(false))
                    {
                        CheckResponse(response);
                        long? length = response.Content.Headers.ContentLength;
                        // The header check rejects an announced oversize body early, while
                        // CopyBounded still enforces the same 16384-byte cap when no length is
                        // sent.
                        if (length > 16384 && length != null) { throw new IOException("The update information is too large."); }
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        // Committed only after the complete signed feed verifies.
                        using (MemoryStream buffer = new MemoryStream())
                        using (request.Token.Register(() => source.Dispose()))
                        {
                            await CopyBounded(source, buffer, 16384, null, request.Token).ConfigureAwait(false);
                            // The decoder throws on invalid UTF-8 bytes instead of substituting
                            // characters.
                            return UpdateTrust.Read(new UTF8Encoding(false, true).GetString(buffer.ToArray()), key);
                        }
                    }
                }
            }
        }

        /// <summary>Downloads the package into its own folder, verifies it, and atomically commits it.</summary>
        public async Task<string> Download(VerifiedUpdate update, string folder,
                                           IProgress<int> progress, CancellationToken cancel)
        {
            // The caller's object is replaced by a fresh read of its envelope with this client's
            // key, so edited Release fields are not used.
            update = UpdateTrust.Read(update.Envelope, key);
            UpdateInstaller.RequireNormalPath(folder, true);
            if (update.Release.format == 2)
            { return await PackageUpdate.Download(http, update.Release, folder, progress, cancel).ConfigureAwait(false); }
            string partial = Path.Combine(folder, "download.part");
            string payload = Path.Combine(folder, "payload.exe");
            // This check runs before the try block, so files left by another download are refused
            // without being deleted by the cleanup below.
            if (File.Exists(partial) || File.Exists(payload)) { throw new IOException("This download folder is already in use."); }
            using (CancellationTokenSource net = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                net.CancelAfter(TimeSpan.FromMinutes(10)); // bounds the whole transfer
                try
                {
                    using (HttpResponseMessage response = await http
                        .GetAsync(UpdateTrust.Site + "/releases/" + update.Release.file,
                            HttpCompletionOption.ResponseHeadersRead, net.Token).ConfigureAwait(false))
                    {
                        CheckResponse(response);
                        long? length = response.Content.Headers.ContentLength;
                        // A missing Content-Length is allowed; the byte count after the copy
                        // catches short bodies, and CopyBounded catches long ones.
                        if (length != null && length != update.Release.size) { throw new IOException("The update download has an unexpected size."); }
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream target = new FileStream(partial, FileMode.CreateNew,
                                   FileAccess.Write, FileShare.None, 65536, true))
                        using (net.Token.Register(() => source.Dispose()))
                        {
                            long bytes = await CopyBounded(source, target, update.Release.size, progress, net.Token)
                                .ConfigureAwait(false);
                            if (bytes != update.Release.size) { throw new IOException("The update download was interrupted. Please try again."); }
                        }
                    }

                    // A cancellation that fires just as the last read finishes is reported here,
                    // before the file is verified or renamed.
                    net.Token.ThrowIfCancellationRequested();
                    UpdateTrust.VerifyFile(partial, update.Release);
                    // File.Move throws if payload.exe already exists.
                    File.Move(partial, payload); // a genuine update never replaces an existing file
                    return payload;
                }
                catch
                {
                    // Any failure, including cancellation, removes the partial file so the folder
                    // can be reused; the exception still propagates.
                    if (File.Exists(partial)) { File.Delete(partial); }
                    throw;
                }
            }
        }

        private static void CheckResponse(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
            { throw new IOException("The update service could not supply the file (" + (int)response.StatusCode + "). Please try again later."); }
        }

        /// <summary>
        /// The copy is rejected as soon as a read would push the total past limit, so output never
        /// receives more than limit bytes. Example: with limit 1000 and reads of 600 then 400, it
        /// reports 60 and then 100, and any further bytes throw.
        /// </summary>
        internal static async Task<long> CopyBounded(Stream input, Stream output, long limit,
                                                     IProgress<int> progress, CancellationToken cancel)
        {
            byte[] buffer = new byte[65536];
            long total = 0;
            // Starting at -1 makes the first computed percentage always get reported.
            int lastProgress = -1;

            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                int read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false);
                if (read == 0) { break; }
                if (read > limit - total) { throw new IOException("The update download exceeded its expected size."); }
                await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                total += read;

                // limit is never zero here, because with a limit of 0 any non-empty read throws
                // above, so the division only runs when limit is at least read.
                int proportion = (int)(total * 100 / limit);
                if (progress != null && proportion != lastProgress)
                {
                    lastProgress = proportion;
                    progress.Report(proportion);
                }
            }
            return total;
        }

        public void Dispose() { http.Dispose(); }
    }
}
