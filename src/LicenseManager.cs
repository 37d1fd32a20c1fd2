/*
 * Keeps the application's license state. A subscription key is cached on disk, encrypted with
 * Windows DPAPI for the current user, then sent with a hardware ID to a list of cloud endpoints,
 * and the JSON reply becomes the LicenseInfo held in Current. VerifyLicense does the first check
 * under a lock; on success it saves the key, starts a five-second heartbeat timer and raises
 * LicenseUpdated. Each heartbeat reposts the saved key through PostToCloudApi, and a rejected
 * reply clears the key, raises RevocationTriggered and hands off to SecurityManager.ForceKillAll,
 * which ends the process. An endpoint that gives a usable reply becomes ApiUrl and is tried first
 * on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SybeRel.Core
{
    /// <summary>
    /// Pairs a pass/fail flag with a user-facing message; VerifyLicense returns one for every
    /// outcome instead of throwing.
    /// </summary>
    public class OperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public OperationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }

    /// <summary>
    /// Snapshot of one license check. A fresh instance is the not-activated state: IsValid false,
    /// Arabic placeholder texts, one allowed device, an empty server list "[]" and an empty session
    /// token. VerifyLicense assigns a new instance whenever no endpoint accepts the key.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public string ClientName { get; set; }
        public string PlanName { get; set; }
        public int MaxDevices { get; set; }
        public int ActiveDevices { get; set; }
        public bool IsLifetime { get; set; }
        /// <summary>
        /// Unix time in seconds, compared against DateTimeOffset.UtcNow in FormatRemainingExpiry;
        /// zero or less is shown as lifetime.
        /// </summary>
        public long ExpiryTimestamp { get; set; }
        public string ExpiryString { get; set; }
        /// <summary>
        /// The server's "servers" value serialized back to JSON text, or "[]" when the reply has
        /// none.
        /// </summary>
        public string RawServersJson { get; set; }
        public string SessionToken { get; set; }

        public LicenseInfo()
        {
            IsValid = false;
            ClientName = "غير مفعل";
            PlanName = "غير مفعل";
            MaxDevices = 1;
            ActiveDevices = 0;
            IsLifetime = false;
            ExpiryTimestamp = 0;
            ExpiryString = "منتهي";
            RawServersJson = "[]";
            SessionToken = "";
        }
    }

    public static class LicenseManager
    {
        /// <summary>
        /// Endpoint tried first by both request paths; it is overwritten by PostToCloudApi on any
        /// JSON reply and by VerifyLicense on an accepted key.
        /// </summary>
        public static string ApiUrl
        {
            get { return _activeApiUrl; }
            set { _activeApiUrl = value; }
        }

        /// <summary>
        /// Replaced with a new instance by VerifyLicense, while the heartbeat edits fields of the
        /// same instance in place.
        /// </summary>
        public static LicenseInfo Current
        {
            get { return _current; }
            private set { _current = value; }
        }

        /// <summary>
        /// Trimmed key read from or written to the cache file; while it is empty the heartbeat
        /// sends nothing.
        /// </summary>
        public static string SavedKey
        {
            get { return _savedKey; }
            private set { _savedKey = value; }
        }

        public static event Action<LicenseInfo> LicenseUpdated;
        public static event Action<string> RevocationTriggered;

        /// <summary>
        /// Creates the per-user folder under local application data if it is missing, so callers
        /// can write the file without checking the folder first.
        /// </summary>
        private static string GetStoragePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appData, "SybeRel");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.dat");
        }

        /// <summary>
        /// Decrypts the cache file with DPAPI in the CurrentUser scope, so it only decrypts for the
        /// same Windows user. A missing file or any failure, such as bytes that will not decrypt,
        /// returns an empty string, and SavedKey only changes on success.
        /// </summary>
        public static string LoadCachedKey()
        {
            try
            {
                string filePath = GetStoragePath();
                if (File.Exists(filePath))
                {
                    byte[] encryptedBytes = File.ReadAllBytes(filePath);
                    byte[] rawBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                    SavedKey = Encoding.UTF8.GetString(rawBytes).Trim();
                    return SavedKey;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// SavedKey is set before the file is written, so the in-memory key stays set even if the
        /// write fails, because every exception is swallowed; a null key throws at Trim and leaves
        /// SavedKey unchanged.
        /// </summary>
        public static void SaveCachedKey(string key)
        {
            try
            {
                SavedKey = key.Trim();
                string filePath = GetStoragePath();
                byte[] rawBytes = Encoding.UTF8.GetBytes(SavedKey);
                byte[] encryptedBytes = ProtectedData.Protect(rawBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(filePath, encryptedBytes);
            }
            catch { }
        }

        /// <summary>
        /// Empties SavedKey first, which makes later heartbeats return early, then deletes the file
        /// if it exists.
        /// </summary>
        public static void ClearCachedKey()
        {
            try
            {
                SavedKey = "";
                string filePath = GetStoragePath();
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Posts the payload to each endpoint in turn, ApiUrl first and then the fixed list without
        /// duplicates, and returns the first reply that trims to an object. A non-JSON reply moves
        /// on to the next endpoint without recording an error. If nothing usable comes back, the
        /// last exception is rethrown, or a generic one when every endpoint answered with non-JSON
        /// text.
        /// </summary>
        private static string PostToCloudApi(string payload)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Exception lastError = null;

            // Try active API URL first
            List<string> endpointsToTry = new List<string> { _activeApiUrl };
            foreach (string ep in CloudEndpoints)
            {
                if (!endpointsToTry.Contains(ep)) endpointsToTry.Add(ep);
            }

            foreach (string url in endpointsToTry)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        string response = client.UploadString(url, "POST", payload);
                        string cleaned = CleanJson(response);
                        if (!string.IsNullOrEmpty(cleaned) && cleaned.StartsWith("{"))
                        {
                            // Remembering this endpoint puts it at the front of the list on the
                            // next call.
                            _activeApiUrl = url;
                            return cleaned;
                        }
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
            throw lastError ?? new Exception("تعذر الاتصال بسيرفر التراخيص.");
        }

        /// <summary>
        /// Cuts the text from the first '{' to the last '}', dropping anything around the object;
        /// for example "ok{"a":1}\n" gives {"a":1}. Without a brace pair it only trims, and the
        /// callers' StartsWith("{") check then rejects the text.
        /// </summary>
        private static string CleanJson(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int firstBrace = raw.IndexOf('{');
            int lastBrace = raw.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace >= firstBrace)
            {
                return raw.Substring(firstBrace, lastBrace - firstBrace + 1);
            }
            return raw.Trim();
        }

        /// <summary>
        /// Serves both first activation and a later check; isInitialActivation only chooses the
        /// action value "activate" or "heartbeat". It runs under _lock so two checks cannot
        /// interleave. Endpoints are tried in the same order as PostToCloudApi, but each reply is
        /// parsed here: a success ends the call, while a rejection records the server's text and
        /// the remaining endpoints are still tried.
        /// </summary>
        public static OperationResult VerifyLicense(string key, bool isInitialActivation)
        {
            lock (_lock)
            {
                string hardwareId = SecurityManager.GetHardwareId();
                string deviceName = Environment.MachineName;

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var payload = new Dictionary<string, object>
                {
                    { "action", isInitialActivation ? "activate" : "heartbeat" },
                    { "key", key.Trim() },
                    { "hwid", hardwareId },
                    { "device_name", deviceName }
                };
                string jsonPayload = serializer.Serialize(payload);

                List<string> endpointsToTry = new List<string> { _activeApiUrl };
                foreach (string ep in CloudEndpoints)
                {
                    if (!endpointsToTry.Contains(ep)) endpointsToTry.Add(ep);
                }

                // Returned when servers replied but none of the rejections carried a message or
                // error field.
                string lastErrorMsg = "كود الاشتراك غير صحيح أو غير موجود.";
                // Set once any endpoint returns parseable JSON, so a network failure can be told
                // apart from a rejection in the final result.
                bool serverReached = false;

                foreach (string url in endpointsToTry)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        string response = "";

                        using (WebClient client = new WebClient())
                        {
                            client.Encoding = Encoding.UTF8;
                            client.Headers[HttpRequestHeader.ContentType] = "application/json";
                            response = client.UploadString(url, "POST", jsonPayload);
                        }

                        response = CleanJson(response);
                        if (string.IsNullOrEmpty(response) || !response.StartsWith("{"))
                        {
                            continue;
                        }

                        var dict = serializer.Deserialize<Dictionary<string, object>>(response);
                        if (dict == null) continue;

                        serverReached = true;

                        // success must be present and convert to true; a reply without it counts
                        // as a rejection.
                        if (dict.ContainsKey("success") && Convert.ToBoolean(dict["success"]))
                        {
                            _activeApiUrl = url; // Lock in working API URL

                            // The key is cached only after the server accepts it.
                            SaveCachedKey(key);

                            // Missing fields get defaults. A reply holding only success true
                            // yields one max device, one active device, expiry 0 and not lifetime,
                            // and FormatRemainingExpiry still shows lifetime because the timestamp
                            // is zero.
                            string clientName = dict.ContainsKey("client_name") ? dict["client_name"].ToString() : "VIP";
                            string plan = dict.ContainsKey("plan_name") ? dict["plan_name"].ToString() : "VIP Gamer";
                            int maxDev = dict.ContainsKey("max_devices") ? Convert.ToInt32(dict["max_devices"]) : 1;
                            int actDev = dict.ContainsKey("active_devices") ? Convert.ToInt32(dict["active_devices"]) : 1;
                            bool lifetime = dict.ContainsKey("is_lifetime") && Convert.ToBoolean(dict["is_lifetime"]);
                            long expiryTs = dict.ContainsKey("expiry_timestamp") ? Convert.ToInt64(dict["expiry_timestamp"]) : 0;
                            string sessionToken = dict.ContainsKey("session_token") ? dict["session_token"].ToString() : "";

                            LicenseInfo info = new LicenseInfo
                            {
                                IsValid = true,
                                ClientName = clientName,
                                PlanName = plan,
                                MaxDevices = maxDev,
                                ActiveDevices = actDev,
                                IsLifetime = lifetime,
                                ExpiryTimestamp = expiryTs,
                                ExpiryString = FormatRemainingExpiry(expiryTs, lifetime),
                                SessionToken = sessionToken,
                                RawServersJson = dict.ContainsKey("servers") ? serializer.Serialize(dict["servers"]) : "[]"
                            };
                            Current = info;

                            // Later successes leave an already running timer alone, because
                            // StartHeartbeat returns early.
                            StartHeartbeat();
                            LicenseUpdated?.Invoke(Current);

                            return new OperationResult(true, "تم تفعيل الاشتراك بنجاح ⚡");
                        }
                        else
                        {
                            string statusStr = dict.ContainsKey("status") ? dict["status"].ToString() : "";
                            // Only these four statuses remove the cached key; any other rejection
                            // keeps it on disk.
                            if (statusStr == "revoked" || statusStr == "expired" || statusStr == "banned" || statusStr == "invalid")
                            {
                                ClearCachedKey();
                            }

                            if (dict.ContainsKey("message"))
                            {
                                lastErrorMsg = dict["message"].ToString();
                            }
                            else if (dict.ContainsKey("error"))
                            {
                                lastErrorMsg = dict["error"].ToString();
                            }
                        }
                    }
                    catch { }
                }

                // Reached when no endpoint accepted the key: Current goes back to the
                // not-activated state and listeners are told, even if an earlier check had
                // succeeded.
                Current = new LicenseInfo();
                LicenseUpdated?.Invoke(Current);

                if (!serverReached)
                {
                    return new OperationResult(false, "تعذر الاتصال بسيرفر التراخيص (تأكد من اتصالك بالإنترنت).");
                }

                return new OperationResult(false, lastErrorMsg);
            }
        }

        /// <summary>
        /// The timer fires first after five seconds and then every five seconds. A second call
        /// returns early, so only one timer exists until TriggerForceKill disposes it.
        /// </summary>
        public static void StartHeartbeat()
        {
            if (_heartbeatTimer != null) return;

            _heartbeatTimer = new Timer(HeartbeatWorker, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Runs on a timer thread at each tick. If no endpoint answers, PostToCloudApi throws and
        /// the outer catch swallows it, so only a reply that parses and is not a success shuts the
        /// application down.
        /// </summary>
        private static void HeartbeatWorker(object state)
        {
            if (string.IsNullOrEmpty(SavedKey)) return;

            try
            {
                string hardwareId = SecurityManager.GetHardwareId();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var payload = new Dictionary<string, object>
                {
                    { "action", "heartbeat" },
                    { "key", SavedKey },
                    { "hwid", hardwareId },
                    { "device_name", Environment.MachineName }
                };
                string jsonPayload = serializer.Serialize(payload);

                string response = PostToCloudApi(jsonPayload);
                var dict = serializer.Deserialize<Dictionary<string, object>>(response);

                if (dict == null || !dict.ContainsKey("success") || !Convert.ToBoolean(dict["success"]))
                {
                    string msg = dict != null && dict.ContainsKey("message") ? dict["message"].ToString() : "تم إيقاف الاشتراك.";
                    TriggerForceKill(msg);
                }
                else
                {
                    // LicenseUpdated is raised only when the active device count or the displayed
                    // expiry text changes, so listeners are not notified on every tick.
                    bool updated = false;

                    if (dict.ContainsKey("active_devices"))
                    {
                        int newActiveDev = Convert.ToInt32(dict["active_devices"]);
                        if (Current.ActiveDevices != newActiveDev)
                        {
                            Current.ActiveDevices = newActiveDev;
                            updated = true;
                        }
                    }

                    if (dict.ContainsKey("expiry_timestamp"))
                    {
                        // The timestamp is stored even when unchanged; the event depends on the
                        // recomputed text below, which also moves as time passes without a new
                        // timestamp.
                        Current.ExpiryTimestamp = Convert.ToInt64(dict["expiry_timestamp"]);
                    }

                    string newExpiryStr = FormatRemainingExpiry(Current.ExpiryTimestamp, Current.IsLifetime);
                    if (Current.ExpiryString != newExpiryStr)
                    {
                        Current.ExpiryString = newExpiryStr;
                        updated = true;
                    }

                    if (updated)
                    {
                        LicenseUpdated?.Invoke(Current);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds Arabic remaining-time text from Unix seconds. A lifetime license or a
        /// non-positive timestamp gives the lifetime text, and a past time gives the expired text.
        /// Whole hours are split into days and hours, so 100000 seconds left is 27 hours, shown as
        /// 1 day and 3 hours.
        /// </summary>
        public static string FormatRemainingExpiry(long expiryTimestamp, bool isLifetime)
        {
            if (isLifetime || expiryTimestamp <= 0) return "مدى الحياة ∞";

            long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long diffSec = expiryTimestamp - nowUtc;
            if (diffSec <= 0) return "منتهي الصلاحية ⚠️";

            long totalHours = diffSec / 3600;
            long days = totalHours / 24;
            long hours = totalHours % 24;

            if (days > 0)
            {
                if (hours > 0) return $"يتبقى {days} يوم و {hours} ساعة";
                return $"يتبقى {days} يوم";
            }

            // Below one day, minutes come from the remainder, so 5400 seconds shows 1 hour and 30
            // minutes. Under an hour at least one minute is shown, so 30 seconds still reads as
            // one minute.
            long minutes = (diffSec % 3600) / 60;
            if (hours > 0) return $"يتبقى {hours} ساعة و {minutes} دقيقة";
            return $"يتبقى {Math.Max(1, minutes)} دقيقة فقط ⚠️";
        }

        /// <summary>
        /// Clears the key and stops the timer before notifying listeners. ForceKillAll then ends
        /// the process, so nothing after this call runs.
        /// </summary>
        private static void TriggerForceKill(string reason)
        {
            ClearCachedKey();
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;

            RevocationTriggered?.Invoke(reason);

            SecurityManager.ForceKillAll("انتهت الصلاحية", $"⚠️ {reason}\nسيتم إغلاق البرنامج واللعبة فوراً.");
        }

        /// <summary>
        /// Fallback order after ApiUrl; an entry equal to ApiUrl is skipped when the list of
        /// endpoints to try is built.
        /// </summary>
        private static readonly string[] CloudEndpoints =
        {
            "https://license-primary.example/api_verify.php",
            "https://license-secondary.example/api_verify.php",
            "https://license-primary.example/WebRoblox/api_verify.php",
            "https://license-secondary.example/WebRoblox/api_verify.php"
        };

        /// <summary>
        /// Starts equal to the first endpoint, so the first attempt goes there until a different
        /// endpoint answers.
        /// </summary>
        private static string _activeApiUrl = "https://license-primary.example/api_verify.php";
        private static Timer _heartbeatTimer = null;
        /// <summary>
        /// Serializes VerifyLicense calls.
        /// </summary>
        private static readonly object _lock = new object();
        private static LicenseInfo _current = new LicenseInfo();
        private static string _savedKey = "";
    }
}
