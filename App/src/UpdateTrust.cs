/*
 * Verifies signed update information and the files it describes. Read takes a JSON envelope
 * holding a base64 payload and signature, and checks the RSA SHA-256 signature against the public
 * key embedded as a resource. Only after that does it decode the payload and validate the release
 * record, returning a VerifiedUpdate. VerifyFile then matches a downloaded file's length and
 * SHA-256 against that record, and every rejection surfaces as an IOException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AlleZa
{
    public static class UpdateTrust
    {
        public const string Site = "https://updates.example";
        /// <summary>
        /// 25 MiB, that is 26,214,400 bytes, the largest download size a format 1 release may
        /// declare.
        /// </summary>
        public const long MaxDownload = 25 * 1024 * 1024;

        public static Version Installed
        {
            get
            {
                Version value = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(value.Major, value.Minor, value.Build);
            }
        }

        /// <summary>
        /// The record a verified release carries beside MELRORIA.exe, key=value lines such as
        /// Verification and Update status, which About shows. Without it About says "Not complete".
        /// </summary>
        public static string Sidecar
        {
            get { return Assembly.GetExecutingAssembly().Location + ".sidecar"; }
        }

        public static string PublicKey
        {
            get
            {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlleZa.UpdatePublicKey"))
                {
                    // A build without the embedded key can verify no update, so this fails instead
                    // of returning an empty key.
                    if (input == null) throw new IOException("The update verification key is missing.");
                    using (StreamReader reader = new StreamReader(input))
                        return reader.ReadToEnd();
                }
            }
        }

        internal static JavaScriptSerializer Json()
        {
            // The 16 KB limit matches the envelope size check in Read, and the recursion limit
            // stops deeply nested input.
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
        }

        public static Version ParseVersion(string value)
        {
            Version parsed;
            // The pattern allows up to five digits with no leading zeros, so "1.02.3" fails, but
            // "70000.0.0" passes it and is then caught by the ushort limit of 65535.
            if (value == null || !Regex.IsMatch(value, @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$") || !Version.TryParse(value, out parsed) || parsed.Major > ushort.MaxValue || parsed.Minor > ushort.MaxValue || parsed.Build > ushort.MaxValue)
                throw new IOException("Invalid update version.");
            return parsed;
        }

        public static VerifiedUpdate Read(string envelope)
        {
            return Read(envelope, PublicKey);
        }

        internal static VerifiedUpdate Read(string envelope, string key)
        {
            // Argument, format, cryptographic, invalid-operation and decoding errors are rethrown
            // as IOException, so callers handle one exception type; IOExceptions raised here pass
            // through unchanged.
            try
            {
                if (string.IsNullOrEmpty(envelope) || envelope.Length > 16 * 1024) throw new IOException("Invalid update information.");
                var signed = Json().Deserialize<UpdateEnvelope>(envelope);
                if (signed == null || signed.payload == null || signed.signature == null) throw new IOException("The update signature is missing.");
                byte[] payload = Convert.FromBase64String(signed.payload), sig = Convert.FromBase64String(signed.signature);
                if (payload.Length > 8192 || sig.Length > 512) throw new IOException("Invalid update information.");
                using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of a persistent key container.
                    provider.PersistKeyInCsp = false;
                    provider.FromXmlString(key);
                    // The signature covers the raw payload bytes, so nothing from the payload is
                    // parsed until it is proven signed.
                    if (!provider.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new IOException("The update signature could not be verified. Nothing was installed.");
                }

                // throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which
                // becomes IOException.
                string json = new UTF8Encoding(false, true).GetString(payload);
                var release = Json().Deserialize<UpdateRelease>(json);
                if (release == null || (release.format != 1 && release.format != 2) || release.product != "MBDRDesktop" || release.channel != "stable") throw new IOException("This update needs a different updater.");
                ParseVersion(release.version);
                DateTimeOffset published;
                // Requires the exact form yyyy-MM-ddTHH:mm:ssZ and rejects a time more than one
                // day past the current UTC time.
                if (!DateTimeOffset.TryParseExact(release.publishedUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out published) || published > DateTimeOffset.UtcNow.AddDays(1))
                    throw new IOException("Invalid update publication date.");
                // Format 2 is checked by PackageUpdate; format 1 needs a file named like
                // MBDR-1.2.3.exe for version 1.2.3, a size from 1024 bytes to MaxDownload, a
                // lowercase hex hash and non-blank notes of at most 3000 characters.
                if (release.format == 2)
                    PackageUpdate.ValidateRelease(release);
                else if (release.file != "MBDR-" + release.version + ".exe" || release.size < 1024 || release.size > MaxDownload || release.sha256 == null || !Regex.IsMatch(release.sha256, @"^[0-9a-f]{64}$") || string.IsNullOrWhiteSpace(release.notes) || release.notes.Length > 3000)
                    throw new IOException("Invalid update file information.");
                // Keeps the original envelope text beside the parsed release.
                return new VerifiedUpdate(release, envelope);
            }
            catch (IOException) { throw; }
            catch (Exception ex) { if (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is CryptographicException || ex is DecoderFallbackException) throw new IOException("The update information could not be verified. Nothing was installed.", ex); throw; }
        }

        internal static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static string HashFile(string path)
        {
            using (FileStream input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(input);
        }

        internal static void VerifyFile(string path, UpdateRelease release)
        {
            UpdateInstaller.RequireNormalPath(path, true);
            using (FileStream input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (input.Length != release.size || Hash(input) != release.sha256) throw new IOException("The downloaded update is incomplete or damaged. Nothing was installed.");
        }
    }
}
