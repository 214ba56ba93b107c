/*
 * Keeps a per-user licence record signed by the server. Activate posts the key and a hashed
 * machine identifier, checks the RSA signature on the reply, and stores the signed payload
 * encrypted for the current Windows user. Check reloads that stored payload, verifies the
 * signature again, and requires the machine field to match this computer and the status to be ok.
 * It only calls the server again once the recheck time has passed, and falls back to the cached
 * result within a 30-day window from the issue time. Refresh and Deactivate reuse the key held in
 * the stored payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Checks and activates RSXP licence keys against the licence server.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// Deactivate builds its address from this one by replacing the activate segment, so the
        /// path must keep that segment.
        /// </summary>
        private const string Endpoint = "https://licence-server.example/activate";

        /// <summary>How long a licence stays valid without contacting the server.</summary>
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

        // Public half of the server's RSA key — verifies the signature on every licence.
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>v6PaS6j8Q/FJpRDEz6DjAJ2xhvL2w+qGHvk/zoP4DNjAt6garnowy/mGGan6nYmzA3EfjXEaGV1s0FbDm/i2bRssw+eqf3GNnTTFBtLbPIjckn3KWo5tOK+4VNkqN4uEXR/S3zcpBO7Yp80rNpO/W4Jr9sRBwhzNtOA3XhRW8Bf8FNzrUk+nR+Lld2gnLISqs9oSxfwTwqbAJKJO0jVKtH4goLyeRVQaX3NcRXg2JviAgVH7UIZ9vYCvq8CSTRDVd01mqc1tWec0JhuXQ3+1HgJJjLSlKSZNiilOE9RsE6BGIGx9VgIMjiB6D8o7WgZd8ezmkWlye9lrgL9lcC1wOQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>Result of a licence check.</summary>
        public struct Status
        {
            /// <summary>True when a valid licence is activated.</summary>
            public bool Licensed;
            /// <summary>The licence key.</summary>
            public string Key;
            /// <summary>The licence plan.</summary>
            public string Plan;
            /// <summary>A reason to show, e.g. when a licence is refused.</summary>
            public string Message;
            /// <summary>The company the licence is issued to.</summary>
            public string Company;
            /// <summary>How many computers may use this licence.</summary>
            public int MaxMachines;
            /// <summary>How many computers are currently using it.</summary>
            public int Seats;
            /// <summary>Each computer using the licence.</summary>
            public List<SeatInfo> SeatList;
        }

        /// <summary>One computer holding a seat on a licence.</summary>
        public struct SeatInfo
        {
            /// <summary>Displayed name for the machine.</summary>
            public string Machine;
            /// <summary>The Windows user signed in there.</summary>
            public string User;
            /// <summary>When that computer last used the licence.</summary>
            public string LastSeen;
            /// <summary>True when it is this computer.</summary>
            public bool ThisMachine;
        }

        /// <summary>A previously received licence and its signature.</summary>
        private sealed class Cached
        {
            /// <summary>
            /// This is the exact text the signature was computed over, so any change to it, even in
            /// whitespace, makes Verify fail.
            /// </summary>
            public string Payload;
            /// <summary>
            /// This is the base64 RSA signature as sent by the server, and it is stored as the
            /// first line of the cache file.
            /// </summary>
            public string Signature;
        }

        /// <summary>
        /// The path is recomputed on every access under the per-user local application data folder.
        /// SaveCache creates the folder, while the readers only test whether the file exists.
        /// </summary>
        private static string StorePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalvoVan", "Contoso Solids");
                return Path.Combine(dir, "licence.bin");
            }
        }

        /// <summary>The active licence, re-using a recent result when offline.</summary>
        public static Status Check()
        {
            // A missing, unreadable or undecryptable file all come back as null, so each of these
            // means unlicensed with no message.
            var cached = LoadCache();
            if (cached == null) return new Status { Licensed = false };

            // The signature is checked again on load, so a cache file whose text was edited is
            // refused rather than read.
            if (!Verify(cached.Payload, cached.Signature))
                return new Status { Licensed = false };

            var f = Parse(cached.Payload);
            // Machine ids are compared exactly. Because MachineId includes the computer name,
            // renaming the computer makes the cached licence fail here.
            if (Get(f, "machine") != MachineId())
                return new Status { Licensed = false };
            if (Get(f, "status") != "ok")
                return new Status { Licensed = false, Message = Get(f, "message") };

            // An absent or unparsable date becomes DateTime.MinValue. A missing recheck therefore
            // forces a server call, and a missing issued date means the grace period is already
            // spent.
            var issued = ParseDate(Get(f, "issued"));
            var recheck = ParseDate(Get(f, "recheck"));
            // An empty expires field means no expiry. The message shows the first ten characters,
            // which are the date part of an ISO-style timestamp.
            var expires = Get(f, "expires");
            if (!string.IsNullOrEmpty(expires) && DateTime.UtcNow > ParseDate(expires))
                return new Status { Licensed = false, Message = "This licence expired on " + expires.Substring(0, 10) + "." };

            // Due for a re-check — stay licensed offline until OfflineGrace runs out.
            if (DateTime.UtcNow > recheck)
            {
                // A successful activation returns the new status and has already rewritten the
                // cache.
                var fresh = Activate(Get(f, "key"));
                if (fresh.Licensed) return fresh;
                // Activate returns a status without a message only from its catch block, so that
                // case is treated as the server being unreachable. A refusal or an unverifiable
                // reply carries a message and is returned as is.
                if (!string.IsNullOrEmpty(fresh.Message)) return fresh;

                // Grace counts from the issued time, not the recheck time. For example, if the
                // licence was issued 31 days ago and there was no reply, it is refused here; if it
                // was issued 29 days ago, it falls through to the cached status.
                if (DateTime.UtcNow - issued > OfflineGrace)
                    return new Status
                    {
                        Licensed = false,
                        Message = "RSXP could not reach the licence server to confirm your licence, " +
                                  "and the offline period has run out.\n\n" +
                                  "Connect to the internet and try again."
                    };
            }

            // This point is reached when no recheck was due, or when the server could not be
            // reached within grace. MaxMachines defaults to 1 and Seats to 0 when their fields are
            // missing or are not integers.
            return new Status
            {
                Licensed = true,
                Key = Get(f, "key"),
                Plan = Get(f, "plan"),
                Company = Get(f, "company"),
                MaxMachines = ParseInt(Get(f, "maxMachines"), 1),
                Seats = ParseInt(Get(f, "seats"), 0),
                SeatList = ParseSeats(Unescape(Get(f, "seatsJson")))
            };
        }

        /// <summary>Contacts the server and activates this machine for the licence key.</summary>
        public static Status Activate(string key)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol setting without removing
                // protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Any timeout or network exception drops to the catch below and yields an
                // unlicensed status with no message, which Check reads as being offline.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // The request body is built by hand, and Escape handles only backslashes and
                    // quotes in each value.
                    var req = "{\"key\":\"" + Escape(key) + "\"," +
                              "\"machine\":\"" + Escape(MachineId()) + "\"," +
                              "\"version\":\"" + Escape(Version()) + "\"," +
                              "\"machineName\":\"" + Escape(Environment.MachineName) + "\"," +
                              "\"user\":\"" + Escape(Environment.UserName) + "\"}";

                    // This blocks synchronously on the async call. The HTTP status code is not
                    // examined; an error response simply lacks a verifiable payload.
                    var resp = http.PostAsync(Endpoint,
                        new StringContent(req, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // The outer reply carries the payload as an escaped string, so it is unescaped
                    // before verification to recover the signed text.
                    var outer = Parse(body);
                    var payload = Unescape(Get(outer, "payload"));
                    var signature = Get(outer, "signature");

                    // Never trust an unverified reply.
                    if (string.IsNullOrEmpty(payload) || !Verify(payload, signature))
                        return new Status { Licensed = false, Message = "The licence server's reply could not be verified." };

                    // Fields are read only from the verified payload, never from the outer reply.
                    var fields = Parse(payload);
                    if (Get(fields, "status") != "ok")
                        return new Status { Licensed = false, Message = Get(fields, "message") };

                    // The cache is written only for an ok status, so a refusal leaves any earlier
                    // stored licence in place.
                    SaveCache(payload, signature);
                    return new Status
                    {
                        Licensed = true,
                        Key = Get(fields, "key"),
                        Plan = Get(fields, "plan"),
                        Company = Get(fields, "company"),
                        MaxMachines = ParseInt(Get(fields, "maxMachines"), 1),
                        Seats = ParseInt(Get(fields, "seats"), 0),
                        SeatList = ParseSeats(Unescape(Get(fields, "seatsJson")))
                    };
                }
            }
            catch
            {
                return new Status { Licensed = false };
            }
        }

        /// <summary>Re-validates with the server without needing the key typed again.</summary>
        public static Status Refresh()
        {
            var cached = LoadCache();
            if (cached == null) return new Status { Licensed = false };
            // Only the key is taken from the cache. Activate then makes a full server round trip,
            // so Refresh reports unlicensed when offline instead of using the grace period.
            var fields = Parse(cached.Payload);
            var key = Get(fields, "key");
            if (string.IsNullOrEmpty(key)) return new Status { Licensed = false };
            return Activate(key);
        }

        /// <summary>Removes the stored licence.</summary>
        public static void Clear()
        {
            // Delete failures are swallowed, so Clear never throws and a locked file simply stays.
            try { if (File.Exists(StorePath)) File.Delete(StorePath); }
            catch { }
        }

        /// <summary>Releases this machine's seat on the server, freeing it for another PC.</summary>
        /// <returns>True when the server has released the seat.</returns>
        public static bool Deactivate()
        {
            var cached = LoadCache();
            // With no stored licence or no key there is no seat to release, so the store is
            // cleared and success is reported without contacting the server.
            if (cached == null) { Clear(); return true; }

            var fields = Parse(cached.Payload);
            var key = Get(fields, "key");
            if (string.IsNullOrEmpty(key)) { Clear(); return true; }

            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var req = "{\"key\":\"" + Escape(key) + "\"," +
                              "\"machine\":\"" + Escape(MachineId()) + "\"}";

                    var resp = http.PostAsync(Endpoint.Replace("/activate", "/deactivate"),
                        new StringContent(req, Encoding.UTF8, "application/json"))
                        .GetAwaiter().GetResult();
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    var outer = Parse(body);
                    var payload = Unescape(Get(outer, "payload"));
                    var signature = Get(outer, "signature");

                    // Never trust an unverified reply.
                    if (string.IsNullOrEmpty(payload) || !Verify(payload, signature)) return false;
                    // The expected status here is released, not ok. Any other status leaves the
                    // cache intact and reports failure.
                    if (Get(Parse(payload), "status") != "released") return false;

                    Clear();
                    return true;
                }
            }
            catch
            {
                // A network failure returns false and keeps the stored licence.
                return false;
            }
        }

        /// <summary>Stable identifier for this computer.</summary>
        public static string MachineId()
        {
            // The value unknown is used when the registry value cannot be read, so the id then
            // varies only with the machine name.
            var guid = "unknown";
            try
            {
                // Opening the 64-bit view reads the same MachineGuid from a 32-bit process as from
                // a 64-bit one.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = key?.GetValue("MachineGuid") as string ?? "unknown";
            }
            catch { }

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(guid + "|" + Environment.MachineName));
                // SHA-256 gives 32 bytes, which print as 64 hex digits. The first 32 digits (16
                // bytes) are kept, in lower case.
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            }
        }

        private static string Version()
        {
            try { return typeof(LicenseManager).Assembly.GetName().Version.ToString(); }
            catch { return "0"; }
        }

        private static bool Verify(string payload, string signatureB64)
        {
            // An empty payload or signature is refused before any cryptographic work is done.
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signatureB64)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Only the public key is loaded, so this instance can verify signatures but
                    // not create them.
                    rsa.FromXmlString(PublicKeyXml);
                    // This verifies a SHA-256 PKCS#1 v1.5 signature over the UTF-8 payload bytes.
                    // Bad base64 or a malformed key throws and lands in the catch as false.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                                          new SHA256CryptoServiceProvider(),
                                          Convert.FromBase64String(signatureB64));
                }
            }
            catch
            {
                return false;
            }
        }

        private static Cached LoadCache()
        {
            try
            {
                if (!File.Exists(StorePath)) return null;
                var protectedBytes = File.ReadAllBytes(StorePath);
                // CurrentUser scope means the file decrypts only for the same Windows user, so
                // another account on this computer sees no licence.
                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                var text = Encoding.UTF8.GetString(bytes);
                // The layout is signature, newline, payload. Base64 contains no newline, so the
                // first newline is the separator even if the payload has its own newlines.
                var sep = text.IndexOf('\n');
                if (sep < 0) return null;
                return new Cached { Signature = text.Substring(0, sep), Payload = text.Substring(sep + 1) };
            }
            catch
            {
                return null;
            }
        }

        private static void SaveCache(string payload, string signature)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(signature + "\n" + payload),
                                                  null, DataProtectionScope.CurrentUser);
                // Write failures are swallowed. Activation still reports success, but a later
                // Check finds no stored licence.
                File.WriteAllBytes(StorePath, bytes);
            }
            catch { }
        }

        // The server always returns a flat object with string values, so a small regex parser is enough.
        private static Dictionary<string, string> Parse(string json)
        {
            // Keys match case-insensitively, and a repeated key keeps its last value.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(json)) return d;
            // This matches only pairs whose value is a string and whose name is word characters;
            // numbers and booleans are skipped, and escapes stay raw in the value. A string value
            // containing escaped quotes, such as seatsJson, is consumed as one match, so the keys
            // inside it are not picked up as top-level fields.
            foreach (Match m in Regex.Matches(json, "\"(\\w+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                d[m.Groups[1].Value] = m.Groups[2].Value;
            return d;
        }

        /// <summary>
        /// A missing key reads as an empty string, which the callers treat as absent or as not ok.
        /// </summary>
        private static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : string.Empty; }

        private static int ParseInt(string s, int dflt) { int v; return int.TryParse(s, out v) ? v : dflt; }

        /// <summary>Pulls each seat object out of the seats JSON array.</summary>
        private static List<SeatInfo> ParseSeats(string json)
        {
            var list = new List<SeatInfo>();
            if (string.IsNullOrEmpty(json)) return list;
            // Each match is a brace-delimited run with no closing brace inside, so seat objects
            // must be flat.
            foreach (Match obj in Regex.Matches(json, @"\{[^}]*\}"))
            {
                var v = obj.Value;
                var s = new SeatInfo
                {
                    Machine = SeatField(v, "machine"),
                    User = SeatField(v, "user"),
                    LastSeen = SeatField(v, "lastSeen"),
                    ThisMachine = Regex.IsMatch(v, "\"thisMachine\"\\s*:\\s*true")
                };
                list.Add(s);
            }
            return list;
        }

        private static string SeatField(string obj, string name)
        {
            // The name is inserted into the pattern without escaping, so it must be plain word
            // characters, as the callers pass.
            var m = Regex.Match(obj, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again.
        /// </summary>
        private static string Escape(string s) { return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\""); }

        private static string Unescape(string s) { return (s ?? string.Empty).Replace("\\\"", "\"").Replace("\\\\", "\\"); }

        private static DateTime ParseDate(string s)
        {
            DateTime d;
            // AdjustToUniversal converts a timestamp that has an offset into UTC for comparison
            // with UtcNow. Parsing uses the current culture, and a failure yields
            // DateTime.MinValue.
            return DateTime.TryParse(s, null, DateTimeStyles.AdjustToUniversal, out d) ? d : DateTime.MinValue;
        }
    }
}
