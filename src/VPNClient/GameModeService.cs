/*
 * Probes candidate VPN servers in parallel and ranks them for latency-sensitive traffic.
 * MeasureAll runs MeasureOne for each server on the thread pool. Each probe resolves the host,
 * times three TCP connects and then sends one UDP datagram, filling a GameNodeMeasurement whose
 * Score folds ping, jitter, loss and UDP reachability into one lower-is-better number. Results
 * come back sorted by Score. SelectBest, FindByServer, ShouldSwitchNode and SmoothPing then work
 * on those measurements without network traffic: they pick the lowest-scoring usable node, locate
 * the live node, decide whether a switch is worth it and damp ping readings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace VPNClient
{
    /// <summary>
    /// Game Mode measurement of one candidate server.
    /// </summary>
    internal class GameNodeMeasurement
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// -1 means unmeasured or unreachable, and both Score and IsUsable key off it.
        /// </summary>
        public long PingMs { get; set; } = -1;
        public long JitterMs { get; set; }
        public double PacketLossPercent { get; set; }
        public bool UdpReachable { get; set; }
        public bool TcpReachable { get; set; }

        /// <summary>Lower is better. Combines latency, jitter and loss into one number.</summary>
        public double Score
        {
            get
            {
                // Unreachable nodes sort last. Example: ping 50, jitter 8, no loss and a UDP
                // answer give 50 + 12 = 62. The same node with one of three probes lost and no UDP
                // answer gives 62 + 666.7 + 500 = 1228.7.
                if (PingMs < 0) return double.MaxValue;
                double score = PingMs;
                score += JitterMs * 1.5;
                score += PacketLossPercent * 20.0;
                if (!UdpReachable) score += 500.0; // games strongly prefer UDP
                return score;
            }
        }

        /// <summary>
        /// A node that answers only UDP can have PingMs 0 but stays unusable, because a TCP connect
        /// must have succeeded.
        /// </summary>
        public bool IsUsable { get { return PingMs >= 0 && TcpReachable; } }
    }

    internal static class GameModeService
    {
        /// <summary>
        /// Each server costs up to three sequential TCP timeouts plus one UDP receive timeout,
        /// about 4.8 s at worst before DNS time.
        /// </summary>
        private const int ProbesPerServer = 3;
        private const int ProbeTimeoutMs = 1200;

        /// <summary>Measures all candidate servers in parallel.</summary>
        internal static List<GameNodeMeasurement> MeasureAll(IEnumerable<SingBoxManager.VlessConfig> servers, Action<string> log)
        {
            // Null input yields an empty list, and entries with no Server are dropped rather than
            // probed.
            var candidates = servers == null ? new List<SingBoxManager.VlessConfig>() :
                servers.Where(s => s != null && !string.IsNullOrEmpty(s.Server)).ToList();
            var results = new List<GameNodeMeasurement>();
            if (candidates.Count == 0) { return results; }

            log(string.Format("[GAME] Measuring {0} server(s)...", candidates.Count));
            // Probes run concurrently, and WaitAll blocks the caller until every one has finished.
            var tasks = candidates.Select(s => Task.Run(() => MeasureOne(s))).ToArray();
            Task.WaitAll(tasks);
            foreach (var t in tasks)
            {
                try { results.Add(t.Result); } catch { /* ignore */ }
            }
            // Ascending Score puts the best node first and unresolvable ones (MaxValue) at the
            // end.
            results = results.OrderBy(r => r.Score).ToList();

            foreach (var r in results)
            {
                // Unmeasured nodes log score=n/a instead of the MaxValue number.
                log(string.Format("[GAME]   {0} — ping={1}ms jitter={2}ms ", r.Name, r.PingMs, r.JitterMs) +
                    string.Format("loss={0:F0}% udp={1} ", r.PacketLossPercent, r.UdpReachable ? "yes" : "no") +
                    "score=" + (r.Score == double.MaxValue ? "n/a" : r.Score.ToString("F0")));
            }
            return results;
        }

        private static GameNodeMeasurement MeasureOne(SingBoxManager.VlessConfig server)
        {
            // The display name falls back to the host when the config has none.
            var m = new GameNodeMeasurement { Name = string.IsNullOrEmpty(server.Name) ? server.Server : server.Name, Server = server.Server, Port = server.Port };
            IPAddress address = null;
            try { address = Resolve(server.Server); } catch { /* leave null below */ }
            // An unresolvable host returns at once with no TCP or UDP probe, so loss stays 0 and
            // UDP stays false.
            if (address == null) { m.PingMs = -1; return m; }

            var samples = new List<long>();
            int failed = 0;
            // Probes run one after another, and a timeout or error counts as a lost probe.
            for (int i = 0; i < ProbesPerServer; i++)
            {
                long rtt = MeasureTcp(address, server.Port, ProbeTimeoutMs);
                if (rtt < 0) { failed++; } else { samples.Add(rtt); }
            }
            if (samples.Count > 0)
            {
                m.TcpReachable = true;
                // The average is truncated to whole ms, and jitter is the spread between the
                // fastest and slowest samples. For example, samples 40, 55 and 48 give ping 47 and
                // jitter 15.
                m.PingMs = (long)samples.Average();
                m.JitterMs = samples.Max() - samples.Min();
            }
            // One failed probe out of three gives 33.3% loss.
            m.PacketLossPercent = (100.0 * failed) / ProbesPerServer;

            // UDP reachability is best-effort: the protocol is connectionless, so only a reply
            // or an ICMP error from the host counts as an answer.
            m.UdpReachable = MeasureUdp(address, server.Port, ProbeTimeoutMs);

            // With no TCP sample PingMs is still -1. A UDP answer lifts it to 0 so the node gets a
            // real score instead of n/a, though IsUsable stays false.
            if (!m.TcpReachable) { m.PingMs = m.UdpReachable ? Math.Max(m.PingMs, 0) : -1; }
            return m;
        }

        private static IPAddress Resolve(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            IPAddress parsed;
            // IP literals, IPv6 included, skip DNS. Names resolve to the first IPv4 address only,
            // and lookup errors give null.
            if (IPAddress.TryParse(host, out parsed)) return parsed;
            try
            {
                var ips = Dns.GetHostAddresses(host);
                foreach (var ip in ips) { if (ip.AddressFamily == AddressFamily.InterNetwork) return ip; }
            }
            catch { }
            return null;
        }

        /// <summary>Opens a TCP connection and returns the round-trip time in ms, or -1 on failure.</summary>
        private static long MeasureTcp(IPAddress address, int port, int timeoutMs)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                // Timing covers only the TCP handshake, and no data is exchanged.
                var sw = Stopwatch.StartNew();
                var async = socket.BeginConnect(new IPEndPoint(address, port), null, null);
                // On timeout the pending connect is abandoned, and closing the socket in finally
                // ends it.
                if (!async.AsyncWaitHandle.WaitOne(timeoutMs, false)) return -1;
                socket.EndConnect(async);
                return sw.ElapsedMilliseconds;
            }
            catch { return -1; }
            finally { if (socket != null) { try { socket.Close(); } catch { } } }
        }

        /// <summary>Sends one UDP datagram; returns true if the host answered with data or an ICMP error.</summary>
        private static bool MeasureUdp(IPAddress address, int port, int timeoutMs)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Connected UDP sockets surface ICMP 'port unreachable' as SocketException during Receive.
                socket.Connect(new IPEndPoint(address, port));
                socket.SendTimeout = timeoutMs;
                socket.ReceiveTimeout = timeoutMs;
                // A single zero byte is enough to provoke either a reply or an ICMP error. A host
                // that silently drops it times out and reads as unreachable.
                var payload = new byte[] { 0 };
                socket.Send(payload, payload.Length, SocketFlags.None);
                var buf = new byte[64];
                try
                {
                    int n = socket.Receive(buf);
                    return n > 0;
                }
                catch (SocketException ex)
                {
                    // ConnectionReset / MessageSize / ConnectionRefused mean the host answered.
                    // Anything else (incl. TimedOut) is reported as not UDP-reachable.
                    return ex.SocketErrorCode == SocketError.ConnectionReset ||
                           ex.SocketErrorCode == SocketError.MessageSize ||
                           ex.SocketErrorCode == SocketError.ConnectionRefused;
                }
            }
            catch { return false; }
            finally { if (socket != null) { try { socket.Close(); } catch { } } }
        }

        internal static GameNodeMeasurement SelectBest(List<GameNodeMeasurement> measurements)
        {
            if (measurements == null || measurements.Count == 0) return null;
            GameNodeMeasurement best = null;
            foreach (var m in measurements)
            {
                // Unusable nodes are skipped, and the strict comparison keeps the earlier node on
                // ties, so on MeasureAll's sorted list this returns the first usable entry.
                // Returns null when nothing is usable.
                if (!m.IsUsable) continue;
                if (best == null || m.Score < best.Score) best = m;
            }
            return best;
        }

        internal static GameNodeMeasurement FindByServer(List<GameNodeMeasurement> measurements, string server, int port)
        {
            if (measurements == null) return null;
            foreach (var m in measurements)
                if (string.Equals(m.Server, server, StringComparison.OrdinalIgnoreCase) && m.Port == port) return m;
            return null;
        }

        /// <summary>
        /// Hysteresis: only switch when the new best is materially better than the live node —
        /// at least 15 score points — so brief measurement noise does not cause reroute flapping.
        /// </summary>
        internal static bool ShouldSwitchNode(GameNodeMeasurement current, GameNodeMeasurement best)
        {
            if (best == null || !best.IsUsable) return false;
            // Any usable best beats a missing or unusable live node.
            if (current == null || !current.IsUsable) return true;
            // Example: a live node at 80 stays against a best of 70 (85 is not below 80) but loses
            // to 60 (75 < 80).
            return (best.Score + 15.0) < current.Score;
        }

        /// <summary>
        /// EMA smoothing of the probe-measured ping.
        /// </summary>
        internal static long SmoothPing(long previousAverage, long newMeasurement)
        {
            // -1 on either side acts as "no value": a failed probe keeps the old average, and the
            // first good sample seeds it.
            if (newMeasurement < 0) return previousAverage;
            if (previousAverage < 0) return newMeasurement;
            // Real path improvement (≥40 ms drop): adopt immediately.
            var delta = newMeasurement - previousAverage;
            // Example: previous 100 and new 80 give a delta of -20 and 100 + (-7) = 93. Previous
            // 60 and new 200 give 60 + 49 = 109. Rises are absorbed gradually, while a drop of 40
            // or more, such as 100 to 50, is taken at once.
            if (delta <= -40) return newMeasurement;
            // Otherwise damp toward the new sample.
            var smoothed = previousAverage + (long)(delta * 0.35);
            return smoothed < 0 ? newMeasurement : smoothed;
        }
    }
}
