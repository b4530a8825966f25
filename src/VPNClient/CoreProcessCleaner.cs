/*
 * Stops core processes: those registered through RegisterOwnedProcess, and any running process
 * whose name is in CoreProcessNames, whoever started it. Registered processes sit in a list
 * guarded by Sync. KillAll takes and clears that list under the lock, merges it by process id with
 * a search by name, then kills each target outside the lock. IsAnyRunning checks the same two
 * sources without stopping anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VPNClient
{
    /// <summary>
    /// Dừng các tiến trình core (sing-box) của ứng dụng: những tiến trình lần chạy này
    /// đã khởi động, và những tiến trình sing-box còn sót lại từ lần chạy trước.
    /// </summary>
    public static class CoreProcessCleaner
    {
        private static readonly string[] CoreProcessNames = { "sing-box" };
        private static readonly object Sync = new object();
        private static readonly List<Process> OwnedProcesses = new List<Process>();

        public static void RegisterOwnedProcess(Process process)
        {
            // Null is ignored; a registered process stays in the list until the next KillAll.
            if (process == null) return;
            lock (Sync)
            {
                OwnedProcesses.Add(process);
            }
        }

        /// <summary>Dừng mọi tiến trình core; trả về số tiến trình đã dừng.</summary>
        public static int KillAll(string reason)
        {
            // Targets are keyed by process id, so a process that is both registered and found by
            // name is killed only once.
            var targets = new Dictionary<int, Process>();
            lock (Sync)
            {
                foreach (Process p in OwnedProcesses)
                {
                    // A registered process whose state or id cannot be read is dropped without
                    // being logged.
                    try { if (!p.HasExited) targets[p.Id] = p; } catch { }
                }
                // The list is cleared even of entries that were not queued, so each registration
                // is used by at most one KillAll.
                OwnedProcesses.Clear();
            }
            foreach (string name in CoreProcessNames)
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // When ids clash, the registered Process object is kept over the copy found by
                    // name.
                    if (!targets.ContainsKey(p.Id)) targets[p.Id] = p;
                }
            }

            int killed = 0;
            foreach (Process p in targets.Values)
            {
                try
                {
                    // The process may have ended since it was gathered, so it is checked again
                    // before the kill.
                    if (p.HasExited) continue;
                    p.Kill();
                    // The wait is at most 3 seconds, and the process is counted as stopped even if
                    // it has not exited by then.
                    p.WaitForExit(3000);
                    killed++;
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on with the remaining targets.
                    AppLog.Warning("CORE", "stopping process " + p.Id + " failed: " + ex.Message);
                }
            }

            if (killed > 0)
                AppLog.Info("CORE", killed + " core process(es) stopped (" + reason + ")");
            return killed;
        }

        public static bool IsAnyRunning()
        {
            lock (Sync)
            {
                foreach (Process p in OwnedProcesses)
                {
                    try { if (!p.HasExited) return true; } catch { }
                }
            }
            foreach (string name in CoreProcessNames)
            {
                Process[] procs = Process.GetProcessesByName(name);
                // The objects returned by name are disposed at once, since only their count is
                // needed.
                foreach (Process p in procs) p.Dispose();
                if (procs.Length > 0) return true;
            }
            return false;
        }
    }
}
