using System.Collections.Generic;
using System.Linq;

namespace VPNClient
{
    /// <summary>
    /// One problem found before TUN is started. <see cref="IsBlocking"/> means the TUN mode cannot start
    /// until it is dealt with; other checks are only reported.
    /// </summary>
    internal class DriverCheck
    {
        public string Id { get; set; }
        public bool IsBlocking { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Remedy { get; set; }

        /// <summary>
        /// True when the problem is something the application itself can cure without the person having to
        /// do anything technical.
        /// </summary>
        public bool CanAutoInstall { get; set; }

        /// <summary>
        /// The file the automatic remedy restores.
        /// </summary>
        public string InstallerFileName { get; set; }

        public override string ToString()
        {
            // Non-blocking checks are tagged "[ok]" even though they still describe a problem.
            return (IsBlocking ? "[BLOCKING] " : "[ok] ") + Id + ": " + Title;
        }
    }

    /// <summary>
    /// The combined verdict of a preflight run: every individual check, whether TUN can be used, and what
    /// was found out about the machine.
    /// </summary>
    internal class DriverCheckResult
    {
        public List<DriverCheck> Checks { get; set; }
        public bool CanUseTun { get; set; }
        public bool IsVirtualMachine { get; set; }
        public MachineKind MachineKind { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }

        /// <summary>
        /// The checks that stop the TUN path.
        /// </summary>
        public List<DriverCheck> BlockingChecks
        {
            // Builds a new list on every read, so changes to it do not reach Checks. The result is
            // empty, never null, when Checks is null.
            get { return Checks != null ? Checks.Where(c => c.IsBlocking).ToList() : new List<DriverCheck>(); }
        }

        public List<DriverCheck> AutoInstallableChecks
        {
            get
            {
                // A check flagged CanAutoInstall is left out here when it names no installer file,
                // so every entry returned has a file to restore. The result is empty, never null,
                // when Checks is null.
                return Checks != null
                    ? Checks.Where(c => c.CanAutoInstall && !string.IsNullOrEmpty(c.InstallerFileName)).ToList()
                    : new List<DriverCheck>();
            }
        }

        public bool NeedsElevation { get; set; }
    }
}
