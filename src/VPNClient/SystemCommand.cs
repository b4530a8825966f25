using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace VPNClient
{
    /// <summary>
    /// Runs the Windows command-line tools the network services drive (netsh, ipconfig, schtasks).
    /// A tool that cannot be started, does not finish in time or exits with an error code counts as a
    /// failure and is logged; it is never reported as a success.
    /// </summary>
    internal static class SystemCommand
    {
        private const int TimeoutMs = 10000;

        /// <param name="logExitCode">False for queries whose "not found" answer is a non-zero exit code.</param>
        internal static bool Run(string tag, string fileName, string arguments, bool logExitCode = true)
        {
            string command = fileName + " " + arguments;
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    p.Start();
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    Task<string> error = p.StandardError.ReadToEndAsync();

                    if (!p.WaitForExit(TimeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        AppLog.Warning(tag, "'" + command + "' did not finish in " + TimeoutMs / 1000 + " s");
                        return false;
                    }
                    p.WaitForExit();

                    if (p.ExitCode != 0)
                    {
                        if (logExitCode)
                            AppLog.Warning(tag, "'" + command + "' failed (exit code " + p.ExitCode + "): "
                                + (error.Result + " " + output.Result).Trim());
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning(tag, "'" + command + "' could not be run: " + ex.Message);
                return false;
            }
        }
    }
}
