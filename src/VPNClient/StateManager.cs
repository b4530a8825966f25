/*
 * Defines plain records for the live connection, the last chosen session, the state before a
 * suspend and the cached server lists, and stores each as an indented JSON file through
 * Newtonsoft.Json. The connection file has a fixed name, and the others are named from a prefix
 * plus a caller key, so each key gets its own file. Saves, loads and deletes all catch and log
 * exceptions. A failed save is therefore silent to callers, and a failed load looks like a missing
 * file.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace VPNClient
{
    /// <summary>Kết nối đang hoạt động, lưu lại để khôi phục khi ứng dụng khởi động lại.</summary>
    public class ConnectionState
    {
        public bool IsConnected { get; set; }
        public string ConfigName { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public DateTime LastConnected { get; set; }
        public string VlessUrl { get; set; }
        public string UUID { get; set; }
        public bool ProxyEnabled { get; set; }
        public bool TunModeActive { get; set; }
    }

    /// <summary>Giao thức và máy chủ chọn gần nhất (dùng cho Auto-connect).</summary>
    public class LastSessionState
    {
        public string Protocol { get; set; }
        public string ServerName { get; set; }
        public string ServerConfig { get; set; }
        public DateTime SavedAtUtc { get; set; }
    }

    /// <summary>Trạng thái ghi lại khi máy ngủ/ngủ đông để dựng lại đường hầm khi thức dậy.</summary>
    public class HibernateResumeState
    {
        /// <summary>
        /// Serialized as they are, so the DateTime kind the caller sets decides whether the JSON
        /// carries a UTC marker or an offset.
        /// </summary>
        public DateTime SuspendedAtUtc { get; set; }
        public DateTime ResumedAtUtc { get; set; }
        public string SuspendMode { get; set; }
        public bool WasConnected { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string ConfigName { get; set; }
        public string VlessUrl { get; set; }
        public string UUID { get; set; }
        public bool ProxyEnabled { get; set; }
        public bool TunModeActive { get; set; }
    }

    /// <summary>Danh sách máy chủ lấy từ portal lần gần nhất.</summary>
    public class ServerCacheState
    {
        public string VlessServersJson { get; set; }
        public string WireguardServersJson { get; set; }
        public DateTime FetchedAtUtc { get; set; }
    }

    /// <summary>
    /// JSON files beside SessionManager's in %AppData%\VPNClient. A missing or
    /// unreadable file loads as null.
    /// </summary>
    public static class StateManager
    {
        /// <summary>
        /// Copied once when the type initializes, so these paths are fixed for the life of the
        /// process.
        /// </summary>
        private static readonly string AppDataPath = SessionManager.AppDataPath;

        private static readonly string StatePath = Path.Combine(AppDataPath, "connection_state.json");

        public static void SaveState(ConnectionState state) { Write(StatePath, state); }
        public static ConnectionState LoadState() { return Read<ConnectionState>(StatePath); }
        public static void ClearState() { Delete(StatePath); }

        public static void SaveLastSession(string cacheKey, LastSessionState state) { Write(KeyedPath("last_session", cacheKey), state); }
        public static LastSessionState LoadLastSession(string cacheKey) { return Read<LastSessionState>(KeyedPath("last_session", cacheKey)); }
        public static void ClearLastSession(string cacheKey) { Delete(KeyedPath("last_session", cacheKey)); }

        public static void SaveServerCache(string cacheKey, ServerCacheState state) { Write(KeyedPath("server_cache", cacheKey), state); }
        public static void ClearServerCache(string cacheKey) { Delete(KeyedPath("server_cache", cacheKey)); }

        public static void SaveHibernateResumeState(HibernateResumeState state, string userKey) { Write(KeyedPath("hibernate", userKey), state); }
        public static HibernateResumeState LoadHibernateResumeState(string userKey) { return Read<HibernateResumeState>(KeyedPath("hibernate", userKey)); }
        public static void ClearHibernateResumeState(string userKey) { Delete(KeyedPath("hibernate", userKey)); }

        /// <summary>
        /// Example: a null or empty key becomes "default", giving hibernate_default.json, and the
        /// key "a/b:c" has its invalid file-name characters replaced, giving
        /// last_session_a_b_c.json. Keys that differ only in such characters share a file, and so
        /// do an empty key and the literal key "default".
        /// </summary>
        private static string KeyedPath(string prefix, string key)
        {
            string safe = string.IsNullOrEmpty(key) ? "default" : key;
            foreach (char c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            return Path.Combine(AppDataPath, prefix + "_" + safe + ".json");
        }

        private static void Write(string path, object state)
        {
            try
            {
                // WriteAllText does not create folders, so the directory is created first. The
                // file is then overwritten whole.
                Directory.CreateDirectory(AppDataPath);
                File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Only logged; the caller gets no sign that the save failed.
                AppLog.Error("STATE", "saving " + Path.GetFileName(path) + " failed: " + ex.Message);
            }
        }

        private static T Read<T>(string path) where T : class
        {
            try
            {
                // A missing file is the normal case when nothing was saved, so it returns null
                // without logging.
                if (!File.Exists(path)) return null;
                // Malformed JSON throws and ends up in the catch. JSON properties with no matching
                // member are ignored, and members absent from the JSON keep their defaults.
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                AppLog.Warning("STATE", Path.GetFileName(path) + " could not be read: " + ex.Message);
                return null;
            }
        }

        private static void Delete(string path)
        {
            try
            {
                // Deleting an absent file is a no-op, so clearing twice is harmless.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                AppLog.Warning("STATE", "removing " + Path.GetFileName(path) + " failed: " + ex.Message);
            }
        }
    }
}
