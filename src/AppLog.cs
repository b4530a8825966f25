/*
 * Writes timestamped, levelled, tagged lines to one log file in the user's application-data
 * folder, and masks every registered secret first. Write formats a line, Sanitize masks the
 * secrets, and Append rotates the file if needed and then appends under a lock shared by all
 * threads in the process. The secrets list is guarded by locking the list itself, separately from
 * file writes. Every failure, from an unreachable folder to a locked file, is swallowed, so
 * callers never get an exception from logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace VPNClient
{
    /// <summary>
    /// One logger for the whole client.
    ///
    /// Every line carries a timestamp, a level and a component tag:
    ///   [2026-05-21 09:41:07.213] INFO    STATE          | Connecting → Connected ()
    ///
    /// Rotation keeps five files of at most 2 MB each, so the log can never grow
    /// without bound.
    /// </summary>
    public static class AppLog
    {
        /// <summary>
        /// Rotation starts once the current file reaches 2,097,152 bytes. The check runs before
        /// each write, so a file can pass that size by the line that crossed it.
        /// </summary>
        private const long MaxLogBytes = 2L * 1024 * 1024;
        /// <summary>
        /// Counts only the rotated copies: besides vpnclient.log there can be vpnclient.log.1
        /// through vpnclient.log.5.
        /// </summary>
        private const int MaxRotatedFiles = 5;

        private static readonly List<string> Secrets = new List<string>();
        private static readonly object WriteLock = new object();

        private static string LogDirectory
        {
            get
            {
                try
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "VPNClient", "logs");
                    // Runs on every access, so a folder deleted while the app runs is created
                    // again by the next write.
                    Directory.CreateDirectory(dir);
                    return dir;
                }
                catch
                {
                    // An empty result makes CurrentLogPath empty as well, and Append then drops
                    // the line silently.
                    return "";
                }
            }
        }

        private static string CurrentLogPath
        {
            get
            {
                string dir = LogDirectory;
                return string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir, "vpnclient.log");
            }
        }

        /// <summary>
        /// Register a value so it is replaced with `***` everywhere it would
        /// otherwise appear in the log.
        /// </summary>
        public static void ProtectSecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Values shorter than four characters are not registered, so they still appear in the
            // log unmasked.
            if (value.Length < 4) return;
            lock (Secrets)
            {
                if (!Secrets.Contains(value)) Secrets.Add(value);
            }
        }

        public static void ForgetSecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            lock (Secrets)
            {
                Secrets.Remove(value);
            }
        }

        public static void Write(LogLevel level, string component, string message)
        {
            try
            {
                Append(Format(level, component, message));
            }
            catch
            {
                // Logging must never be the reason the application misbehaves.
            }
        }

        public static void Debug(string component, string message) { Write(LogLevel.Debug, component, message); }
        public static void Info(string component, string message) { Write(LogLevel.Info, component, message); }
        public static void Warning(string component, string message) { Write(LogLevel.Warning, component, message); }
        public static void Error(string component, string message) { Write(LogLevel.Error, component, message); }

        private static string Format(LogLevel level, string component, string message)
        {
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Padding keeps the columns aligned: Info becomes "INFO   " and Warning, at seven
            // letters, fills the width exactly. A component longer than 14 characters is kept
            // whole and pushes the separator to the right.
            string tag = level.ToString().ToUpperInvariant().PadRight(7);
            string comp = (component ?? "APP").PadRight(14);
            return string.Format("[{0}] {1} {2} | {3}", stamp, tag, comp, Sanitize(message));
        }

        private static string Sanitize(string message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            try
            {
                lock (Secrets)
                {
                    // Secrets are replaced in the order they were registered, each one on text
                    // already masked by the earlier ones.
                    foreach (var secret in Secrets)
                    {
                        if (!string.IsNullOrEmpty(secret) && message.Contains(secret))
                        {
                            message = message.Replace(secret, "***");
                        }
                    }
                }
            }
            catch
            {
            }
            return message;
        }

        private static void Append(string line)
        {
            string path = CurrentLogPath;
            if (string.IsNullOrEmpty(path)) return;

            // An IOException gets up to three attempts, 30 ms apart, and the line is lost if all
            // three fail. Any other exception ends the attempts at once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    lock (WriteLock)
                    {
                        // Rotating inside the same lock as the write stops two threads from both
                        // renaming the file when it hits the size limit.
                        RotateIfNeeded(path);
                        // FileShare.ReadWrite lets other handles read or write the file while this
                        // line is appended.
                        using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                        {
                            sw.WriteLine(line);
                        }
                    }
                    return;
                }
                catch (IOException)
                {
                    // Another component holds the file open; try again a moment later.
                    System.Threading.Thread.Sleep(30);
                }
                catch (UnauthorizedAccessException)
                {
                    return;
                }
                catch
                {
                    return;
                }
            }
        }

        private static void RotateIfNeeded(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return;
                if (fi.Length < MaxLogBytes) return;

                // Shifting runs from the top down: .5 is deleted, then .4→.5, .3→.4, .2→.3 and
                // .1→.2, and finally the live file becomes .1. The next Append then starts an
                // empty vpnclient.log.
                string oldest = path + "." + MaxRotatedFiles;
                if (File.Exists(oldest)) File.Delete(oldest);

                for (int i = MaxRotatedFiles - 1; i >= 1; i--)
                {
                    string from = path + "." + i;
                    string to = path + "." + (i + 1);
                    if (File.Exists(from)) File.Move(from, to);
                }

                File.Move(path, path + ".1");
            }
            catch
            {
            }
        }

        public static string LogFilePath => CurrentLogPath;
    }
}
