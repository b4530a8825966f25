using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace VPNClient
{
    /// <summary>
    /// Credential storage using Windows DPAPI.
    ///
    /// DPAPI keys the data to the Windows account that wrote it: the file is
    /// useless on any other machine or under any other user.
    ///
    /// Data written by this class is prefixed with <see cref="ProtectedPrefix"/>;
    /// anything without the prefix is treated as a legacy blob and decrypted with
    /// the old scheme. The next write re-protects it with DPAPI.
    /// </summary>
    internal static class SecureStorage
    {
        /// <summary>
        /// This ASCII marker is written before every DPAPI blob. Read uses it to tell the two
        /// formats apart.
        /// </summary>
        private static readonly byte[] ProtectedPrefix = Encoding.ASCII.GetBytes("VNPDPAPI1");

        // Legacy key, only used to read pre-DPAPI installations.
        private const string LegacyKey = "LEGACY_KEY_PLACEHOLDER";

        /// <summary>
        /// Encrypt and write. The data goes to a .tmp file first and is then
        /// copied over the target, so a failed write never leaves a truncated file.
        /// </summary>
        public static void Write(string path, string plainText)
        {
            // An empty path is rejected here too, with the same exception type.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            byte[] plainData = Encoding.UTF8.GetBytes(plainText ?? "");
            // CurrentUser scope with no extra entropy means only the same Windows account can
            // unprotect the data.
            byte[] protectedData = ProtectedData.Protect(
                plainData, null, DataProtectionScope.CurrentUser);

            // The file layout is prefix bytes followed by the DPAPI blob. With the 9-byte prefix,
            // a 230-byte blob gives a 239-byte file.
            byte[] payload = new byte[ProtectedPrefix.Length + protectedData.Length];
            Buffer.BlockCopy(ProtectedPrefix, 0, payload, 0, ProtectedPrefix.Length);
            Buffer.BlockCopy(protectedData, 0, payload, ProtectedPrefix.Length, protectedData.Length);

            string temp = path + ".tmp";
            File.WriteAllBytes(temp, payload);
            // If writing the temp file throws, the target is untouched. A .tmp left behind by a
            // failed copy is removed by Delete.
            File.Copy(temp, path, true);
            File.Delete(temp);
        }

        /// <summary>
        /// Read and decrypt. Returns null when the file is missing or unreadable.
        /// </summary>
        public static string Read(string path)
        {
            try
            {
                // Every failure, including a DPAPI blob from another account, ends as null.
                // Callers must use File.Exists to tell a missing file from an unreadable one.
                if (!File.Exists(path)) return null;

                byte[] raw = File.ReadAllBytes(path);
                if (raw == null || raw.Length == 0) return null;

                // Current format: written by us as DPAPI.
                if (raw.Length >= ProtectedPrefix.Length && StartsWith(raw, ProtectedPrefix))
                {
                    byte[] protectedPart = new byte[raw.Length - ProtectedPrefix.Length];
                    Buffer.BlockCopy(raw, ProtectedPrefix.Length, protectedPart, 0, protectedPart.Length);

                    byte[] plainPart = ProtectedData.Unprotect(
                        protectedPart, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plainPart);
                }

                // Legacy format: the old AES scheme. Rewriting with Write()
                // upgrades the file to DPAPI.
                string content = Encoding.UTF8.GetString(raw).Trim(
                    new[] { '\uFEFF', '\u200B', ' ', '\n', '\r', '\t' });
                return DecryptLegacy(content);
            }
            catch
            {
                return null;
            }
        }

        public static void Delete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);

                string temp = path + ".tmp";
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller must ensure data is at least as long as prefix. Read checks this first.
        /// </summary>
        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i]) return false;
            }
            return true;
        }

        private static string DecryptLegacy(string cipherText)
        {
            try
            {
                // Key and IV are the leading bytes of LegacyKey, zero-padded to 32 and 16 bytes.
                byte[] keyBytes = new byte[32];
                byte[] legacy = Encoding.UTF8.GetBytes(LegacyKey);
                Array.Copy(legacy, keyBytes, Math.Min(legacy.Length, keyBytes.Length));

                byte[] ivBytes = new byte[16];
                Array.Copy(legacy, ivBytes, Math.Min(legacy.Length, ivBytes.Length));

                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                using (Aes aes = Aes.Create())
                using (var dec = aes.CreateDecryptor(keyBytes, ivBytes))
                using (var ms = new MemoryStream(cipherBytes))
                using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
