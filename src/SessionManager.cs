/*
 * Works out at start-up whether the app can go straight to a connected session or must ask for a
 * login, and why. Decide checks for a logout marker, then the DPAPI-protected credentials and the
 * offline cache, and then asks the login API whether the credentials still work. The
 * StartupSession it returns carries either the configs to use or a LoginReason with a readable
 * detail. SaveSession, CacheSuccessfulLogin, MarkLoggedOut and DeleteSavedSession maintain the
 * three files that Decide reads, and all three live in one application-data folder. The network
 * check runs synchronously, so Decide blocks its caller until the request finishes or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace VPNClient
{
    /// <summary>
    /// Decides what happens at start-up.
    ///
    /// The saved credentials are checked against the portal first, and the reason
    /// a login is needed is reported instead of being hidden.
    /// </summary>
    internal static class SessionManager
    {
        /// <summary>
        /// Rebuilt from Form2.ApiBaseUrl each time it is read, so it uses whatever value that holds
        /// at request time.
        /// </summary>
        private static string LoginUrl => Form2.ApiBaseUrl + "/app/api_login.php";

        internal static readonly string AppDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNClient");

        /// <summary>
        /// Holds "username|password" as written by SaveSession.
        /// </summary>
        private static readonly string CredentialsPath = Path.Combine(AppDataPath, "credentials.dat");
        /// <summary>
        /// Holds the seven-field line written by CacheSuccessfulLogin.
        /// </summary>
        private static readonly string OfflineCachePath = Path.Combine(AppDataPath, "offline_cache.dat");
        /// <summary>
        /// Only whether this file exists matters; its contents are never read.
        /// </summary>
        private static readonly string LogoutMarkerPath = Path.Combine(AppDataPath, "logged_out.marker");

        public enum LoginReason
        {
            None,
            NoSavedSession,
            CorruptSession,
            SessionExpired,
            LoggedOut,
            IncompleteSession,
        }

        public class StartupSession
        {
            /// <summary>
            /// True when either fresh API data or a complete cache supplied at least one config. In
            /// that case Reason stays at None.
            /// </summary>
            public bool CanStartConnected;
            public LoginReason Reason = LoginReason.None;
            public string Username;
            public string Password;
            public string VlessConfig;
            public string WireguardConfig;
            public string VlessServersJson;
            public string WireguardServersJson;
            public bool FromCache;
            public bool NetworkUnavailable;
            public string Detail;
        }

        /// <summary>Where the saved session lives, for the caller's own logging.</summary>
        public static string CredentialsFile => CredentialsPath;

        public static string OfflineCacheFile => OfflineCachePath;

        public static string LogoutMarkerFile => LogoutMarkerPath;

        public static StartupSession Decide(bool allowNetworkCheck = true)
        {
            var result = new StartupSession();

            // The logout marker wins over everything else, even valid saved credentials, so Decide
            // never reconnects a user who logged out.
            if (File.Exists(LogoutMarkerPath))
            {
                result.Reason = LoginReason.LoggedOut;
                result.Detail = "the user logged out";
                return result;
            }

            string stored = SecureStorage.Read(CredentialsPath);
            if (string.IsNullOrEmpty(stored))
            {
                // SecureStorage.Read returns null for a missing, empty, undecryptable or
                // unparsable file. Whether the file exists is therefore what separates
                // CorruptSession from NoSavedSession.
                result.Reason = File.Exists(CredentialsPath)
                    ? LoginReason.CorruptSession
                    : LoginReason.NoSavedSession;
                result.Detail = File.Exists(CredentialsPath)
                    ? "the saved credentials could not be read"
                    : "no saved credentials";
                return result;
            }

            // Splitting into at most two parts keeps any '|' inside the password: "bob|a|b" gives
            // the user "bob" and the password "a|b".
            var parts = stored.Split(new[] { '|' }, 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                result.Reason = LoginReason.CorruptSession;
                result.Detail = "the saved credentials have an unexpected format";
                return result;
            }

            result.Username = parts[0];
            result.Password = parts[1];

            // The cache is read before the network check so that both fallbacks below can use it.
            var cached = ReadOfflineCache(result.Username);

            if (!allowNetworkCheck)
            {
                return FromCache(result, cached);
            }

            // Blocks the calling thread on the async check. A null result means the request or the
            // parsing failed, not that the credentials were rejected.
            var validation = ValidateSessionAsync(result.Username, result.Password)
                .GetAwaiter().GetResult();

            if (validation != null && validation.Success && validation.HasData)
            {
                result.CanStartConnected = true;
                result.VlessConfig = validation.VlessConfig;
                result.WireguardConfig = validation.WireguardConfig;
                result.VlessServersJson = validation.VlessServersJson;
                result.WireguardServersJson = validation.WireguardServersJson;
                result.Detail = "the saved session is still valid";

                try
                {
                    // A failure to refresh the cache is ignored; this start still uses the fresh
                    // data already in result.
                    CacheSuccessfulLogin(
                        result.Username,
                        result.Password,
                        result.VlessConfig,
                        result.WireguardConfig,
                        result.VlessServersJson,
                        result.WireguardServersJson);
                }
                catch
                {
                }
                return result;
            }

            if (validation != null && validation.Expired)
            {
                result.Reason = LoginReason.SessionExpired;
                result.Detail = "the API rejected the saved credentials";
                // Also removes the cache and the logout marker, so the next start reports
                // NoSavedSession rather than SessionExpired.
                DeleteSavedSession();
                return result;
            }

            // Reached on a null result, and also when the API answered without config data and
            // without marking the session expired, such as success with empty configs. Both cases
            // are treated as the API being unreachable.
            result.NetworkUnavailable = true;
            return FromCache(result, cached);
        }

        private static StartupSession FromCache(StartupSession result, CachedLogin cached)
        {
            // Example: a cached WireGuard config with no VLESS config still counts as complete,
            // and the app starts connected from the cache.
            if (cached != null && cached.IsComplete)
            {
                result.CanStartConnected = true;
                result.VlessConfig = cached.VlessConfig;
                result.WireguardConfig = cached.WireguardConfig;
                result.VlessServersJson = cached.VlessServersJson;
                result.WireguardServersJson = cached.WireguardServersJson;
                result.FromCache = true;
                result.Detail = result.NetworkUnavailable
                    ? "the API could not be reached; the cached session was used"
                    : "the cached session was used";
                return result;
            }

            // When the network check was skipped, an unusable cache is reported as NoSavedSession;
            // after a failed check it is IncompleteSession.
            result.Reason = result.NetworkUnavailable
                ? LoginReason.IncompleteSession
                : LoginReason.NoSavedSession;

            result.Detail = result.NetworkUnavailable
                ? "the API could not be reached and the cache is incomplete"
                : "the offline cache does not contain a usable session";
            return result;
        }

        /// <summary>
        /// Record that the user logged out. Auto-connect must stay off until a fresh
        /// login clears the marker, otherwise "logged out" would be indistinguishable
        /// from a machine that simply never logged in.
        /// </summary>
        public static void MarkLoggedOut()
        {
            try
            {
                if (!Directory.Exists(AppDataPath)) Directory.CreateDirectory(AppDataPath);
                // Decide only checks that this file exists, so the text written is arbitrary. A
                // failed write is swallowed and leaves no marker, so the next Decide goes on to
                // the saved credentials.
                File.WriteAllText(LogoutMarkerPath, "1");
            }
            catch
            {
            }
        }

        public static void ClearLogoutMarker()
        {
            SecureStorage.Delete(LogoutMarkerPath);
        }

        public static void DeleteSavedSession()
        {
            SecureStorage.Delete(CredentialsPath);
            SecureStorage.Delete(OfflineCachePath);
            SecureStorage.Delete(LogoutMarkerPath);
        }

        public static void SaveSession(string username, string password)
        {
            // If the write throws, the exception leaves before ClearLogoutMarker runs, so any old
            // logout marker stays in place.
            SecureStorage.Write(CredentialsPath, username + "|" + password);
            ClearLogoutMarker();
        }

        public static void CacheSuccessfulLogin(string username, string password,
            string vlessConfig, string wireguardConfig,
            string vlessServers, string wireguardServers)
        {
            // The cache is written through the same DPAPI-protected storage as the
            // credentials themselves.
            string passwordHash = ComputeSha256(password ?? "");
            string ts = DateTime.UtcNow.ToString("O");

            // The fields are the username, the password's SHA-256 in hex, the UTC time in
            // round-trip "O" format, and then the four payloads in Base64. Base64 keeps any '|'
            // inside the configs from splitting the line.
            string line = string.Join("|",
                username,
                passwordHash,
                ts,
                Convert.ToBase64String(Encoding.UTF8.GetBytes(vlessConfig ?? "")),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(wireguardConfig ?? "")),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(vlessServers ?? "")),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(wireguardServers ?? ""))
            );

            SecureStorage.Write(OfflineCachePath, line);
        }

        private static string ComputeSha256(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new System.Text.StringBuilder();
                // Lowercase hex, two characters per byte, which gives 64 characters for SHA-256.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private class CachedLogin
        {
            public bool IsComplete;
            public string VlessConfig;
            public string WireguardConfig;
            public string VlessServersJson;
            public string WireguardServersJson;
        }

        private static CachedLogin ReadOfflineCache(string username)
        {
            var result = new CachedLogin();
            try
            {
                string content = SecureStorage.Read(OfflineCachePath);
                if (string.IsNullOrEmpty(content)) return result;

                string[] parts = content.Split('|');
                // Fewer than seven fields makes the cache unusable; any extra fields are ignored.
                if (parts.Length < 7) return result;

                // The cached username must match
                string cachedUsername = parts[0];
                string vlessB64 = parts[3];
                string wgB64 = parts[4];
                string vlessServersB64 = parts[5];
                string wireguardServersB64 = parts[6];

                // The username comparison ignores case, so "Bob" and "bob" share a cache.
                if (!string.Equals(cachedUsername, username, StringComparison.OrdinalIgnoreCase))
                    return result;

                // No other validation possible locally. A corrupted cache
                // will simply fail to decode.
                result.VlessConfig = Decode(vlessB64);
                result.WireguardConfig = Decode(wgB64);
                result.VlessServersJson = Decode(vlessServersB64);
                result.WireguardServersJson = Decode(wireguardServersB64);
                // One non-blank config is enough; the server lists may be empty.
                result.IsComplete = !string.IsNullOrWhiteSpace(result.VlessConfig)
                                 || !string.IsNullOrWhiteSpace(result.WireguardConfig);
                return result;
            }
            catch
            {
                return result;
            }
        }

        private static string Decode(string value)
        {
            try
            {
                // Bad Base64 becomes an empty string rather than an exception, so one damaged
                // field only blanks that one value.
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return "";
            }
        }

        private class LoginResponse
        {
            public bool Success;
            public bool Expired;
            public bool HasData;
            public string VlessConfig;
            public string WireguardConfig;
            public string VlessServersJson;
            public string WireguardServersJson;
        }

        /// <summary>
        /// Ask the portal whether the saved credentials are still accepted.
        /// Returns null on any network or parse error - the caller then falls
        /// back to the offline cache and knows the answer is "unknown", not "no".
        /// </summary>
        private static async Task<LoginResponse> ValidateSessionAsync(string username, string password)
        {
            try
            {
                // Cancels the request after five seconds, shorter than DirectClient's own
                // 15-second timeout.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    var content = new System.Net.Http.FormUrlEncodedContent(
                        new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string, string>("username", username),
                            new KeyValuePair<string, string>("password", password)
                        });

                    // DirectClient sends the request without the system proxy. The response body
                    // is read whatever the status code, because 401 replies and error bodies
                    // matter below.
                    var response = await HttpClientProvider.DirectClient
                        .PostAsync(LoginUrl, content, cts.Token);

                    string body = await response.Content.ReadAsStringAsync();
                    body = (body ?? "").Trim(new[] { '\uFEFF', '\u200B', ' ', '\n', '\r', '\t' });

                    var res = new LoginResponse();
                    if (string.IsNullOrEmpty(body)) return res;

                    // Text that is not JSON throws and ends in the catch, which returns null. JSON
                    // that is not an object returns an empty response, which Decide also treats as
                    // unreachable.
                    var json = JToken.Parse(body) as JObject;
                    if (json == null) return res;

                    // Different portals report the outcome differently; accept the common
                    // spellings instead of guessing at one wire format.
                    bool ok = false;
                    // The first key present wins: "success", then "status", then "ok". A boolean
                    // is taken as it is; otherwise the text must be "success" or "true" in any
                    // case, or exactly "1". So "ok": 1 passes and "status": "yes" fails.
                    var marker = json["success"] ?? json["status"] ?? json["ok"];
                    if (marker != null)
                    {
                        ok = marker.Type == JTokenType.Boolean
                            ? (bool)marker
                            : string.Equals(marker.ToString(), "success", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(marker.ToString(), "true", StringComparison.OrdinalIgnoreCase)
                              || marker.ToString() == "1";
                    }
                    else
                    {
                        // With no marker, success needs a 2xx status and a vless_config key, even
                        // an empty one.
                        ok = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300
                             && json["vless_config"] != null;
                    }

                    // 401/403 is the unambiguous "your session is no longer valid" answer.
                    res.Expired = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                               || response.StatusCode == System.Net.HttpStatusCode.Forbidden
                               || !ok && json["error"] != null && (int)response.StatusCode < 500;

                    // Expired was set just above. A 200 reply of {"error":"bad login"} with no
                    // marker is not ok, carries an error and is under 500, so it expires the
                    // session. The same body with status 503 does not expire it, and Decide falls
                    // back to the cache.
                    res.Success = ok;
                    res.VlessConfig = GetText(json, "vless_config");
                    res.WireguardConfig = GetText(json, "wireguard_config");
                    // Server lists are kept as compact JSON text whatever their shape, or null
                    // when the key is absent.
                    res.VlessServersJson = json["vless_servers"]?.ToString(Formatting.None);
                    res.WireguardServersJson = json["wireguard_servers"]?.ToString(Formatting.None);
                    res.HasData = !string.IsNullOrWhiteSpace(res.VlessConfig)
                               || !string.IsNullOrWhiteSpace(res.WireguardConfig);
                    return res;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetText(JObject obj, string key)
        {
            var token = obj[key];
            if (token == null) return "";
            // Strings come back without quotes. Any other token, such as an object, is serialised
            // compactly, so {"a":1} becomes the text {"a":1}.
            return token.Type == JTokenType.String
                ? (string)token
                : token.ToString(Formatting.None);
        }
    }
}
