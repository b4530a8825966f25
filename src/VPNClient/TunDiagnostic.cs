/*
 * Holds one diagnostic finding. ToString renders it as "[BLOCKING] id: title -> remedy", or with
 * "[ok] ", and leaves out the remedy part when it is empty.
 */
using System.Management;
using System.Net.Sockets;

namespace VPNClient
{
    public class TunDiagnostic
    {
        public string Id { get; set; }
        public bool IsBlocking { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Remedy { get; set; }

        public override string ToString()
        {
            return (IsBlocking ? "[BLOCKING] " : "[ok] ") + Id + ": " + Title + (string.IsNullOrEmpty(Remedy) ? "" : " -> " + Remedy);
        }
    }
}
