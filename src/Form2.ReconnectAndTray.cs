using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace VPNClient
{
    public partial class Form2
    {
        // Async policy runner. Mutual exclusion so only one reconnect
        // pipeline runs at a time even if a network change and a tunnel drop
        // both fire back-to-back.
        private async Task RunAutoReconnectPolicyAsync()
        {
            if (!AutoStartManager.IsAutoReconnectEnabled())
                return;

            // The flag is set before the first await. A second call that arrives while this one is
            // suspended sees it and returns at once instead of queuing. The finally below clears
            // it on every exit, including the early returns.
            if (_reconnectLock)
                return;
            _reconnectLock = true;

            try
            {
                if (this.IsDisposed || IsLoggingOut)
                    return;

                if (currentVlessConfig == null)
                    return;

                // Time-based expiry check — if the subscription has lapsed there's
                // no point re-establishing the tunnel until the user renews.
                if (currentVlessConfig.IsExpired)
                {
                    string expired = currentLanguage == "vi"
                        ? "Không thể kết nối lại: Gói dịch vụ đã hết hạn!"
                        : "Cannot reconnect: Service expired!";
                    if (notifyIcon != null) notifyIcon.ShowBalloonTip(5000, "VPN Viet Nam", expired, ToolTipIcon.Error);
                    UpdateConnectionStatus("Hết hạn");
                    if (lblNetworkStatus != null) lblNetworkStatus.Visible = false;
                    // Maintenance is switched off and the saved state cleared, so the lapsed
                    // connection is no longer kept alive or described as one to restore.
                    SetConnectionState(TunnelState.ConnectionFailed, "the service plan has expired", false);
                    shouldMaintainConnection = false;
                    StateManager.ClearState();
                    return;
                }

                // When the network is down, wait a bounded stretch for it to come back
                // before rebuilding the tunnel.
                bool networkDown = !HasUsableNetworkInterface();
                // The internet probe runs only when an adapter is usable, so no probe is made with
                // every interface down.
                if (!networkDown) networkDown = !await IsInternetAvailable();
                if (networkDown)
                {
                    const int connectingWaitTicks = 60;   // 60 * 2000 ms = 120 s
                    for (int wait = 0; wait < connectingWaitTicks; wait++)
                    {
                        if (this.IsDisposed || IsLoggingOut) return;
                        if (!shouldMaintainConnection) return;

                        // wasOnline may already be true from an earlier pass or from elsewhere, in
                        // which case there is no wait at all. The cleanup below runs whether or
                        // not the network came back.
                        if (wasOnline) break;

                        await Task.Delay(2000);

                        bool up = HasUsableNetworkInterface();
                        if (up) up = await IsInternetAvailable();
                        if (up) { wasOnline = true; break; }
                    }

                    // Clear stale network state and hand the active adapter's DNS back
                    // to DHCP before reconnecting on the new network.
                    await Task.Run(() => CleanupStaleNetworkState());
                    DisableDnsLeakProtection();
                    try
                    {
                        string networkSwitchDnsAlias = ResolveActiveAdapterAlias();
                        if (!string.IsNullOrEmpty(networkSwitchDnsAlias))
                        {
                            await Task.Run(() => DnsLeakProtection.ResetDnsToDhcp(networkSwitchDnsAlias));
                            await Task.Run(() => DnsLeakProtection.FlushResolverCache());
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // This makes the first attempt run its own cleanup and DHCP reset again, and
                    // that attempt clears the flag.
                    _networkSwitchReconnectPending = true;
                }

                // Bounded retry: up to 12 attempts then fall back to manual.
                while (reconnectAttemptCount < 12)
                {
                    if (this.IsDisposed || IsLoggingOut) return;
                    if (!shouldMaintainConnection) return;

                    bool preRetryInternet = await IsInternetAvailable();
                    if (!preRetryInternet)
                    {
                        if (!HasUsableNetworkInterface())
                        {
                            await Task.Delay(2000);
                            continue;
                        }

                        // Another adapter may still be usable. Record this so the
                        // next attempt refreshes the network state first.
                        _networkSwitchReconnectPending = true;
                    }

                    if (await AttemptReconnectOnceAsync())
                    {
                        reconnectAttemptCount = 0;
                        _networkSwitchReconnectPending = false;
                        return;
                    }

                    // Back off between attempts.
                    reconnectAttemptCount++;
                    int delayMs;
                    // Delay after the Nth failure: 1 gives 5 s, 2 gives StableConnectionGraceMs, 3
                    // gives 20 s, 4 gives 30 s, 5 gives 45 s, and 6 to 12 give 60 s each. The 12th
                    // failure still sleeps 60 s before the loop ends, so the fixed sleeps alone
                    // add up to 5+20+30+45+7*60 = 520 s, plus the grace delay and connect time.
                    if (reconnectAttemptCount == 1) delayMs = 5000;                           // 5 s
                    else if (reconnectAttemptCount == 2) delayMs = StableConnectionGraceMs;
                    else if (reconnectAttemptCount == 3) delayMs = 20000;                     // 20 s
                    else if (reconnectAttemptCount == 4) delayMs = 30000;                     // 30 s
                    else if (reconnectAttemptCount == 5) delayMs = 45000;                     // 45 s
                    else delayMs = 60000;                                                     // 60 s cap

                    AppLog.Warning("RECONNECT",
                        $"attempt {reconnectAttemptCount} failed — retrying in {delayMs} ms");
                    await Task.Delay(delayMs);
                }

                // Fall back: stop trying.
                await ForceDisconnectDueToReconnectFailureAsync();
            }
            finally
            {
                _reconnectLock = false;
            }
        }

        // Single iteration of the reconnect loop.
        private async Task<bool> AttemptReconnectOnceAsync()
        {
            if (this.IsDisposed || IsLoggingOut) return false;
            if (currentVlessConfig == null) return false;

            // After a network switch, clear stale state and reset DNS on the new
            // adapter before rebuilding the tunnel.
            if (_networkSwitchReconnectPending)
            {
                await Task.Run(() => CleanupStaleNetworkState());
                DisableDnsLeakProtection();
                try
                {
                    string networkDnsAlias = ResolveActiveAdapterAlias();
                    if (!string.IsNullOrEmpty(networkDnsAlias))
                    {
                        await Task.Run(() => DnsLeakProtection.ResetDnsToDhcp(networkDnsAlias));
                        await Task.Run(() => DnsLeakProtection.FlushResolverCache());
                    }
                }
                catch (Exception)
                {
                }
                _networkSwitchReconnectPending = false;
            }

            // A block-all filter left armed would keep the rebuilt tunnel from reaching
            // its own server, so clear it first.
            if (KillSwitch.IsBlocking)
            {
                await Task.Run(() => KillSwitch.Recover());
            }

            bool connected = await AttemptReconnectCoreAsync();
            if (connected)
            {
                // The cache is flushed only while DNS protection is on, so answers cached before
                // the rebuild are not reused.
                if (_dnsLeakProtectionActive)
                    await Task.Run(() => DnsLeakProtection.FlushResolverCache());
                return true;
            }

            // The attempt failed: fail closed with the tunnel endpoint allowed through,
            // so the next attempt can still reach its own server.
            if (killSwitchEnabled && _killSwitchFirewallArmed && !KillSwitch.IsBlocking)
            {
                string[] allowedIps = GetTunnelEndpointAllowList();
                await Task.Run(() => KillSwitch.Trigger(allowedIps));
            }

            return false;
        }

        // Reconnect core. Stops the failed tunnel, waits, starts a fresh one with the
        // saved config.
        private async Task<bool> AttemptReconnectCoreAsync()
        {
            if (this.IsDisposed || IsLoggingOut) return false;
            if (currentVlessConfig == null) return false;

            try
            {
                bool success = false;

                // The protocol comparison is exact and case-sensitive. Anything other than
                // "wireguard" goes down the sing-box path.
                if (currentVlessConfig.Protocol == "wireguard")
                {
                    // 1. Stop the current (failed) tunnel and give the adapter time to be released.
                    try { wireGuardManager?.Disconnect("wg0", true); }
                    catch { }
                    // The 800 ms pause lets the old adapter be released before it is reused under
                    // the same name.
                    await Task.Delay(800);

                    // 2. Recreate the connection with the stored config
                    WireGuardManager.WireGuardConfig wgConfig = new WireGuardManager.WireGuardConfig
                    {
                        Name = "wg0",
                        RawConfig = currentVlessConfig.RawConfig
                    };

                    // With no WireGuard manager, success stays false and the attempt counts as
                    // failed.
                    if (wireGuardManager != null)
                    {
                        // Connect can block while waiting for the tunnel to come up — run it
                        // on the thread pool with a ceiling so a hung handshake can't stall the policy.
                        Task<bool> wgTask = Task.Run(() => wireGuardManager.Connect(wgConfig));
                        // WireGuard connects are bounded by StableConnectionGraceMs, while the
                        // sing-box path uses a fixed 15 s. On timeout the Connect task keeps
                        // running in the background, and the Disconnect is what tears down
                        // anything it still brings up.
                        if (await Task.WhenAny(wgTask, Task.Delay(StableConnectionGraceMs)) != wgTask)
                        {
                            // Timed out — abort so the caller's retry-loop can move on.
                            try { wireGuardManager.Disconnect("wg0", true); } catch { }
                            return false;
                        }
                        // WhenAny returned this task, so it has completed and Result does not
                        // block. An exception thrown inside Connect surfaces here wrapped in an
                        // AggregateException and ends in the outer catch.
                        success = wgTask.Result;
                    }
                }
                else
                {
                    // 1. Stop the current (failed) sing-box process and give the adapter time to be released.
                    try { this.SingBoxManager?.Disconnect(); }
                    catch { }
                    await Task.Delay(800);

                    // 2. Recreate the connection with the stored VLESS config
                    SingBoxManager.VlessConfig singBoxConfig = new SingBoxManager.VlessConfig
                    {
                        UUID = currentVlessConfig.UUID,
                        Server = currentVlessConfig.Server,
                        Port = currentVlessConfig.Port,
                        Type = currentVlessConfig.Type,
                        Encryption = currentVlessConfig.Encryption,
                        Security = currentVlessConfig.Security,
                        Flow = currentVlessConfig.Flow,
                        Sni = currentVlessConfig.Sni,
                        PublicKey = currentVlessConfig.PublicKey,
                        ShortId = currentVlessConfig.ShortId,
                        Fingerprint = currentVlessConfig.Fingerprint,
                        SpiderX = currentVlessConfig.SpiderX,
                        Alpn = currentVlessConfig.Alpn,
                        ServiceName = currentVlessConfig.ServiceName,
                        GameMode = gameModeEnabled
                    };

                    if (this.SingBoxManager != null)
                    {
                        // Bound the connect like the WireGuard path so a hung or slow
                        // spawn cannot stall the policy.
                        Task<bool> connectTask = Task.Run(() => this.SingBoxManager.Connect(singBoxConfig, true, preferTunMode));
                        if (await Task.WhenAny(connectTask, Task.Delay(15000)) != connectTask)
                        {
                            try { this.SingBoxManager.Disconnect(); } catch { }
                            return false;
                        }
                        success = connectTask.Result;
                    }
                }

                if (!success)
                {
                    UpdateConnectionStatus("Kết nối lại thất bại");
                    UpdateTrayIcon("disconnected");
                    return false;
                }

                // Let the brand-new tunnel settle.
                await Task.Delay(800);

                // 3. Re-enable proxy if it was on
                if (autoProxyEnabled)
                {
                    // Proxy errors are ignored, so a proxy problem does not undo a tunnel that was
                    // rebuilt.
                    try { ProxyManager.EnableProxy("127.0.0.1:10809"); }
                    catch { }
                }

                // 4. Update UI and timers
                SetConnectionState(TunnelState.Connected, "the tunnel was rebuilt", false);
                shouldMaintainConnection = true;
                UpdateConnectionStatus(T("connected"));
                UpdateTrayIcon("connected");
                if (speedTimer != null && !speedTimer.Enabled)
                    speedTimer.Start();

                // 5. Mirror ConnectVLESS's post-connect housekeeping
                if (lblNetworkStatus != null) lblNetworkStatus.Visible = false;
                MarkConnectionStarted();
                RecordCurrentAdapterSignature();
                UpdateExpiryDisplay();

                StartPingMonitor();
                // Re-arm the kill switch and DNS protection for the rebuilt tunnel.
                EnableKillSwitch();
                EnableDnsLeakProtection();
                _trafficPingFailCount = 0;
                if (dnsRefreshTimer != null && !dnsRefreshTimer.Enabled)
                    dnsRefreshTimer.Start();

                // This runs last, so the saved state describes the rebuilt connection.
                SaveCurrentState();

                AppLog.Info("RECONNECT",
                    $"the tunnel was rebuilt on '{currentVlessConfig.DisplayName}' ({currentVlessConfig.Protocol})");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("RECONNECT", "the rebuild failed: " + ex.Message);
                UpdateTrayIcon("disconnected");
                return false;
            }
        }

        // Last-resort fallback when the reconnect policy exhausts its attempts.
        // Tears the tunnel down hard and hands control back to the user.
        private async Task ForceDisconnectDueToReconnectFailureAsync()
        {
            if (this.IsDisposed) return;

            try
            {
                // The system proxy is turned off first, so traffic is not left pointed at a local
                // listener that is about to stop.
                if (autoProxyEnabled)
                {
                    ProxyManager.DisableProxy();
                    autoProxyEnabled = false;
                }
            }
            catch { }

            // Both tunnel kinds are stopped whatever protocol was in use; the errors are ignored.
            try { this.SingBoxManager?.Disconnect(); } catch { }
            try { wireGuardManager?.Disconnect("wg0", true); } catch { }

            await Task.Delay(800);

            SetConnectionState(TunnelState.Disconnected, "the reconnect policy gave up", false);
            shouldMaintainConnection = false;
            reconnectAttemptCount = 0;
            // The kill switch and DNS protection are released only after the tunnels are down,
            // returning normal networking to the user.
            DisableKillSwitch();
            DisableDnsLeakProtection();
            StateManager.ClearState();
            UpdateConnectionStatus(T("disconnected"));
            UpdateTrayIcon("disconnected");
            if (lblNetworkStatus != null) lblNetworkStatus.Visible = false;
            MarkConnectionEnded();
        }
        /// <summary>
        /// Only Suspend and Resume are handled. Other power modes and any exception are ignored.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut)
                return;

            try
            {
                switch (e.Mode)
                {
                    case PowerModes.Suspend:
                        HandlePowerSuspend();
                        break;
                    case PowerModes.Resume:
                        HandlePowerResume();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandlePowerSuspend()
        {
            try
            {
                // The resume handler uses this timestamp to tell sleep from hibernate by elapsed
                // time.
                _lastSuspendAtUtc = DateTime.UtcNow;
                _lastSuspendMode = "Sleep";

                if (isConnected && currentVlessConfig != null)
                {
                    SaveCurrentState();
                }

                // This record is written even when disconnected; it then has WasConnected false,
                // empty strings and port 0. It is keyed by the hashed user name, so a null user
                // hashes "".
                StateManager.SaveHibernateResumeState(new HibernateResumeState
                {
                    SuspendedAtUtc = _lastSuspendAtUtc,
                    ResumedAtUtc = DateTime.MinValue,
                    SuspendMode = _lastSuspendMode,
                    WasConnected = isConnected && currentVlessConfig != null,
                    ServerAddress = currentVlessConfig != null ? currentVlessConfig.Server : "",
                    ServerPort = currentVlessConfig != null ? currentVlessConfig.Port : 0,
                    ConfigName = currentVlessConfig != null ? currentVlessConfig.DisplayName : "",
                    VlessUrl = currentVlessConfig != null ? currentVlessConfig.RawConfig : "",
                    UUID = currentVlessConfig != null ? currentVlessConfig.UUID : "",
                    ProxyEnabled = autoProxyEnabled,
                    TunModeActive = this.SingBoxManager != null && this.SingBoxManager.IsTunModeActive()
                }, GetHashedUsername(loggedInUsername ?? ""));

                // Give the adapter's DNS back to DHCP before the machine sleeps.
                try
                {
                    // Wait blocks the suspend handler for at most 2 s. If the release takes
                    // longer, suspend goes ahead and the release finishes in the background.
                    Task.Run(() => ReleaseDnsToDhcpAsync()).Wait(2000);
                }
                catch (Exception)
                {
                }

                // Stop background timers while asleep to avoid spurious health probes
                // that could fail and trigger reconnect storms on wake.
                try { if (speedTimer != null) speedTimer.Stop(); } catch { }
                try { if (pingTimer != null) pingTimer.Stop(); } catch { }
                try { if (trafficHealthTimer != null) trafficHealthTimer.Stop(); } catch { }
                try { if (dnsRefreshTimer != null) dnsRefreshTimer.Stop(); } catch { }
            }
            catch (Exception)
            {
            }
        }

        private async void HandlePowerResume()
        {
            if (this.IsDisposed || IsLoggingOut)
                return;

            TimeSpan sleepDuration = TimeSpan.Zero;
            try
            {
                // MinValue means no suspend was seen in this run; the duration then stays zero and
                // the mode is left unchanged.
                if (_lastSuspendAtUtc != DateTime.MinValue)
                {
                    sleepDuration = DateTime.UtcNow - _lastSuspendAtUtc;
                    // Classification is by elapsed time only: 30 s stays "Sleep", while 90 s
                    // becomes "Hibernate".
                    if (sleepDuration.TotalMinutes >= 1)
                        _lastSuspendMode = "Hibernate";
                }
            }
            catch { }

            _hibernateResumeInProgress = true;

            // Record resume event in persisted state
            try
            {
                HibernateResumeState resumeState = StateManager.LoadHibernateResumeState(GetHashedUsername(loggedInUsername ?? ""));
                if (resumeState != null)
                {
                    resumeState.ResumedAtUtc = DateTime.UtcNow;
                    resumeState.SuspendMode = _lastSuspendMode;
                    StateManager.SaveHibernateResumeState(resumeState, GetHashedUsername(loggedInUsername ?? ""));
                }
            }
            catch
            {
            }

            // With this flag and a 500 ms interval, the network check timer polls quickly right
            // after wake.
            pendingNetworkCheck = true;
            if (networkCheckTimer != null)
                networkCheckTimer.Interval = 500;

            // The result is not used, so resume handling continues even if no adapter appeared
            // within 5 s.
            await WaitForUsableNetworkAfterResume();
            if (this.IsDisposed || IsLoggingOut)
                return;

            if (isConnected && currentVlessConfig != null)
            {
                AppLog.Info("RESUME", "the machine resumed — the tunnel was still up, the network state is being sanitised");

                // Sanitise the network state first, then require evidence that the
                // tunnel carries traffic before accepting it.
                bool sanitizedOk = await SanitizeNetworkAfterResume();

                try
                {
                    if (speedTimer != null && !speedTimer.Enabled) speedTimer.Start();
                }
                catch { }
                try
                {
                    if (pingTimer != null && !pingTimer.Enabled) pingTimer.Start();
                }
                catch { }
                try
                {
                    if (dnsRefreshTimer != null && !dnsRefreshTimer.Enabled) dnsRefreshTimer.Start();
                }
                catch { }

                // A tunnel that carries traffic is kept as is, and HandleHibernateResumeAsync is
                // skipped.
                if (sanitizedOk)
                {
                    UpdateConnectionStatus(T("connected"));
                    if (!_connectionStartUtc.HasValue)
                    {
                        MarkConnectionStarted();
                    }
                    _hibernateResumeInProgress = false;
                    return;
                }

                SetConnectionState(TunnelState.Reconnecting, "the tunnel did not survive the resume", false);
                AppLog.Warning("RESUME", "the tunnel survived the resume but the network did not — rebuilding the tunnel");
                shouldMaintainConnection = true;
                // The counters are reset so the policy run reached through
                // HandleHibernateResumeAsync gets its full 12 attempts.
                reconnectAttemptCount = 0;
                isReconnecting = false;
                UpdateConnectionStatus(T("connecting"));
                UpdateTrayIcon("connecting");
            }

            // This is also reached when nothing was connected before suspend. The rebuild then
            // depends on TryRebuildConfigFromPersistedState finding a config.
            await HandleHibernateResumeAsync();

            _hibernateResumeInProgress = false;
        }

        /// <summary>
        /// Turn DNS leak protection off, hand the active adapter's DNS back to DHCP
        /// and flush the resolver cache.
        /// </summary>
        private async Task ReleaseDnsToDhcpAsync()
        {
            try
            {
                DisableDnsLeakProtection();

                string adapter = ResolveActiveAdapterAlias();
                // The DNS reset needs an adapter alias, but the cache flush always runs.
                if (!string.IsNullOrEmpty(adapter))
                {
                    await Task.Run(() => DnsLeakProtection.ResetDnsToDhcp(adapter));
                }

                await Task.Run(() => DnsLeakProtection.FlushResolverCache());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This only checks for a usable interface, with no internet probe. It gives up after 5000
        /// ms of polling delays.
        /// </summary>
        private async Task<bool> WaitForUsableNetworkAfterResume()
        {
            int waitedMs = 0;
            while (waitedMs < 5000)
            {
                if (this.IsDisposed || IsLoggingOut)
                    return false;

                if (HasUsableNetworkInterface())
                {
                    return true;
                }

                await Task.Delay(ResumeNetworkPollIntervalMs);
                waitedMs += ResumeNetworkPollIntervalMs;
            }
            return false;
        }

        /// <summary>
        /// Network hygiene after a resume: clears stale network state, resets DNS,
        /// re-arms DNS protection, the kill switch and the proxy, then checks within
        /// one overall deadline that the tunnel carries traffic.
        /// </summary>
        private async Task<bool> SanitizeNetworkAfterResume()
        {
            try
            {
                // One absolute deadline for the whole resume preparation.
                DateTime prepDeadline = DateTime.UtcNow.AddMilliseconds(5000);

                // Clear firewall rules and stale adapter/DNS state left behind by the
                // suspend. Run off the UI thread.
                await Task.Run(() => CleanupStaleNetworkState());

                // This also turns DNS protection off. It comes back on below only if an active
                // adapter alias is found.
                await ReleaseDnsToDhcpAsync();

                // Re-arm DNS protection once an active adapter is found.
                string dnsAlias = ResolveActiveAdapterAlias();
                if (!string.IsNullOrEmpty(dnsAlias))
                {
                    // The 300 ms pause gives the DHCP reset time to settle before protection is
                    // re-armed.
                    await Task.Delay(300);
                    if (!this.IsDisposed && !IsLoggingOut)
                        EnableDnsLeakProtection();
                }

                // Recover a lingering block before re-arming the kill switch.
                if (KillSwitch.IsBlocking)
                {
                    await Task.Run(() => KillSwitch.Recover());
                }
                EnableKillSwitch();

                // If connection started with Kill Switch enabled, rebuild the armed rules
                // after a sleep/wake cycle because tunnel/firewall state can go stale.
                if (killSwitchEnabled && AutoStartManager.IsKillSwitchEnabled())
                {
                    await Task.Run(() => KillSwitch.Arm());
                    _killSwitchFirewallArmed = true;
                }

                // Treat the final post-cleanup adapter as the network the sanity check
                // just prepared, so the change handler does not immediately repeat it.
                RecordCurrentAdapterSignature();

                if (autoProxyEnabled)
                {
                    try { ProxyManager.EnableProxy("127.0.0.1:10809"); }
                    catch (Exception) { }
                }

                // Verify traffic within what is left of the deadline (at least 0.4 s, at most 1.5 s).
                int remainingMs = (int)Math.Max(400, (prepDeadline - DateTime.UtcNow).TotalMilliseconds);
                return await VerifyTunnelCarriesTraffic(Math.Min(1500, remainingMs));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<bool> VerifyTunnelCarriesTraffic(int timeoutMs)
        {
            try
            {
                // While the block-all filter is up, this returns true whenever an adapter is
                // usable, even though no traffic can pass.
                if (KillSwitch.IsBlocking)
                {
                    // The capture path cannot be judged while blocking; report whether
                    // a usable network interface exists.
                    return HasUsableNetworkInterface();
                }

                // Verify the path the traffic is redirected onto.
                if (autoProxyEnabled)
                {
                    // This probes the SOCKS listener on 10808, not the 10809 address that is
                    // handed to the system proxy.
                    return await CanProxyReachInternetAsync("127.0.0.1", 10808, timeoutMs);
                }

                if (preferTunMode && this.SingBoxManager != null && this.SingBoxManager.IsTunModeActive())
                {
                    return await IsInternetAvailable(timeoutMs);
                }

                // Neither forwarding mechanism is active: check whether the local SOCKS5
                // listener relays a CONNECT to the public internet, and fall back to a
                // plain internet check.
                if (await CanProxyReachInternetAsync("127.0.0.1", 10808, timeoutMs))
                {
                    return true;
                }

                return await IsInternetAvailable(timeoutMs);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// End-to-end check of the local SOCKS5 listener: completes the greeting and
        /// then asks it to CONNECT to a public host. A listener that accepts the greeting
        /// but cannot relay fails the second stage. Reads and writes are bounded by
        /// <paramref name="timeoutMs"/>.
        /// </summary>
        private async Task<bool> CanProxyReachInternetAsync(string proxyHost, int proxyPort, int timeoutMs)
        {
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        using (var client = new System.Net.Sockets.TcpClient())
                        {
                            // TcpClient.Connect takes no timeout, so BeginConnect and a bounded
                            // wait are used. On timeout, disposing the client abandons the pending
                            // connect.
                            IAsyncResult connectResult = client.BeginConnect(proxyHost, proxyPort, null, null);
                            if (!connectResult.AsyncWaitHandle.WaitOne(timeoutMs))
                            {
                                return false; // listener not bound — the tunnel is down
                            }
                            client.EndConnect(connectResult);

                            if (!client.Connected) return false;

                            using (var stream = client.GetStream())
                            {
                                // Each read and write gets its own timeout. The whole probe can
                                // therefore take several times timeoutMs: the connect wait plus
                                // every write and read.
                                stream.ReadTimeout = timeoutMs;
                                stream.WriteTimeout = timeoutMs;

                                // Stage 1 — greeting: VER=SOCKS5, NMETHODS=1, METHOD=none.
                                // The proxy must answer with version 5 and NO_AUTHENTICATION
                                // (0x00); anything else — including the listener closing on us
                                // — means no working SOCKS5 endpoint here.
                                byte[] greeting = { 0x05, 0x01, 0x00 };
                                stream.Write(greeting, 0, greeting.Length);
                                stream.Flush();

                                byte[] method = new byte[2];
                                if (!ReadExactly(stream, method, 2)) return false;
                                if (method[0] != 0x05) return false;
                                if (method[1] != 0x00) return false;

                                // Stage 2 — CONNECT "1.1.1.1":443 sent as a domain name; a
                                // healthy relay answers with VER 5 and REP 0 (succeeded).
                                byte[] targetHost = Encoding.ASCII.GetBytes(NetworkStateMonitor.ProbeTargets[0]);
                                // The port goes out big-endian, high byte first; for example, 443
                                // is sent as 0x01, 0xBB.
                                byte[] targetPort = { (byte)(NetworkStateMonitor.ProbePort >> 8), (byte)NetworkStateMonitor.ProbePort }; // 443
                                // The 7 fixed bytes are VER, CMD, RSV, ATYP, the length byte and 2
                                // port bytes. A 7-character name gives a 14-byte request.
                                byte[] connectReq = new byte[7 + targetHost.Length];
                                connectReq[0] = 0x05;                        // VER
                                connectReq[1] = 0x01;                        // CONNECT
                                connectReq[2] = 0x00;                        // RSV
                                connectReq[3] = 0x03;                        // ATYP = domain name
                                // The length is a single byte, so a name longer than 255 ASCII
                                // bytes would be cut off here.
                                connectReq[4] = (byte)targetHost.Length;     // name length
                                Array.Copy(targetHost, 0, connectReq, 5, targetHost.Length);
                                connectReq[5 + targetHost.Length] = targetPort[0];
                                connectReq[6 + targetHost.Length] = targetPort[1];
                                stream.Write(connectReq, 0, connectReq.Length);
                                stream.Flush();

                                byte[] connectResp = new byte[4];
                                if (!ReadExactly(stream, connectResp, 4)) return false;
                                if (connectResp[0] != 0x05) return false;
                                if (connectResp[1] != 0x00) return false; // not "succeeded"

                                // Drain the variable-length bind address so the buffer is
                                // clean before we close.
                                byte atyp = connectResp[3];
                                switch (atyp)
                                {
                                    case 0x01: // IPv4: 4 addr + 2 port
                                        if (!ReadExactly(stream, new byte[6], 6)) return false;
                                        break;
                                    case 0x04: // IPv6: 16 addr + 2 port
                                        if (!ReadExactly(stream, new byte[18], 18)) return false;
                                        break;
                                    case 0x03: // Domain: 1 len + N name + 2 port
                                        byte[] lenb = new byte[1];
                                        if (!ReadExactly(stream, lenb, 1)) return false;
                                        // The name length is at most 255, so this drains at most
                                        // 257 bytes, including the 2 port bytes.
                                        if (!ReadExactly(stream, new byte[lenb[0] + 2], lenb[0] + 2)) return false;
                                        break;
                                    default:
                                        return false;
                                }
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Read <paramref name="count"/> bytes from <paramref name="stream"/>, looping
        /// because TCP delivers the handshake bytes in whatever chunks it pleases. Returns
        /// false on premature EOF or error so the caller can stop the probe.
        /// </summary>
        private static bool ReadExactly(System.Net.Sockets.NetworkStream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Read returns 0 when the peer closes. A read timeout throws instead, and the
                // catch in the caller turns that into false.
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }
        private async Task HandleHibernateResumeAsync()
        {
            if (this.IsDisposed || IsLoggingOut)
                return;

            // Guard against overlap with explicit connect flow.
            if (_reconnectLock)
            {
                return;
            }

            if (!TryRebuildConfigFromPersistedState() || currentVlessConfig == null)
            {
                return;
            }

            shouldMaintainConnection = true;
            reconnectAttemptCount = 0;
            isReconnecting = false;

            UpdateTrayIcon("connecting");

            // Wait for the network to come back before re-running the policy.
            int waitedMs = 0;
            bool networkBack = false;
            // waitedMs counts only the 500 ms delays. Each probe can add up to 1 s more, so the
            // loop can run for about 15 s.
            while (waitedMs < 5000)
            {
                if (this.IsDisposed || IsLoggingOut)
                    return;

                bool up = HasUsableNetworkInterface();
                if (up) up = await IsInternetAvailable(1000);
                if (up) { networkBack = true; break; }

                await Task.Delay(500);
                waitedMs += 500;
            }

            if (!networkBack)
            {
                return;
            }

            // This makes the first reconnect attempt clear stale state and reset DNS for the
            // network it woke up on.
            _networkSwitchReconnectPending = true;
            await RunAutoReconnectPolicyAsync();
        }

        private bool TryRebuildConfigFromPersistedState()
        {
            // A config already in memory takes precedence over anything saved.
            if (currentVlessConfig != null)
                return true;

            HibernateResumeState resumeState = StateManager.LoadHibernateResumeState(GetHashedUsername(loggedInUsername ?? ""));
            ConnectionState persistedState = StateManager.LoadState();

            // The resume record always wins when it exists. If its VlessUrl is empty, the method
            // returns false without falling back to the general saved state.
            string rebuiltConfig = resumeState != null
                ? resumeState.VlessUrl
                : (persistedState != null ? persistedState.VlessUrl : null);

            if (string.IsNullOrWhiteSpace(rebuiltConfig))
                return false;

            try
            {
                // WireGuard text is recognised by its leading section or key line, or by a
                // "[Peer]" anywhere. The "[Peer]" match is case-sensitive; the other two are not.
                if (rebuiltConfig.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase) ||
                    rebuiltConfig.TrimStart().StartsWith("privatekey", StringComparison.OrdinalIgnoreCase) ||
                    rebuiltConfig.Contains("[Peer]"))
                {
                    currentVlessConfig = new VlessConfig
                    {
                        Protocol = "wireguard",
                        RawConfig = rebuiltConfig,
                        Remark = (resumeState != null ? resumeState.ConfigName : persistedState?.ConfigName) ?? "WireGuard Server"
                    };
                }
                else
                {
                    // Any other text is parsed as a single VLESS URL. If parsing fails, the config
                    // stays null and false is returned.
                    currentVlessConfig = ParseSingleVlessUrl(rebuiltConfig);
                    if (currentVlessConfig == null)
                        return false;
                }

                // The saved TUN flag can only switch TUN mode on; a false value leaves the current
                // preference unchanged.
                if (resumeState != null ? resumeState.TunModeActive : (persistedState != null && persistedState.TunModeActive))
                {
                    preferTunMode = true;
                    if (chkTunMode != null)
                        chkTunMode.Checked = true;
                }

                // The proxy flag is always overwritten, with false when no state was saved.
                autoProxyEnabled = resumeState != null ? resumeState.ProxyEnabled :
                    (persistedState != null && persistedState.ProxyEnabled);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GenerateEncryptionKey(string username)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The result is the Base64 of a 32-byte digest, which is always 44 characters.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(username + "<ENCRYPTION_SALT>"));
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// This takes the first 16 upper-case hex characters, which is 8 bytes of the SHA-256
        /// digest, for use as a storage key.
        /// </summary>
        private string GetHashedUsername(string username)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(username));
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16);
            }
        }

        #region System Tray Methods

        private void SetupNotifyIcon()
        {
            // Create NotifyIcon
            if (notifyIcon == null)
            {
                notifyIcon = new NotifyIcon();
            }

            // Initialize animation timer
            animationTimer = new System.Windows.Forms.Timer();
            animationTimer.Interval = 200;
            animationTimer.Tick += AnimationTimer_Tick;

            // Set initial icon (red = disconnected)
            UpdateTrayIcon("disconnected");
            notifyIcon.Text = "VPN Viet Nam - Chưa kết nối";
            notifyIcon.Visible = true;

            // Update context menu with current language
            UpdateTrayMenuLanguage();
        }

        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;

            // Cycle through animation frames
            animationFrame = (animationFrame + 1) % 8;

            try
            {
                // Every frame is a new icon. The previous one's native handle is destroyed after
                // the swap, so handles do not pile up at five frames a second.
                Icon oldIcon = notifyIcon.Icon;
                notifyIcon.Icon = TrayIconHelper.CreateAnimatedIcon(animationFrame);
                if (oldIcon != null && oldIcon.Handle != IntPtr.Zero)
                {
                    DestroyIcon(oldIcon.Handle);
                    oldIcon.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateTrayIcon(string status)
        {
            if (notifyIcon == null) return;

            try
            {
                Icon oldIcon = notifyIcon.Icon;

                // Start animation when connecting or disconnecting
                if (status == "connecting" || status == "disconnecting")
                {
                    if (animationTimer != null && !animationTimer.Enabled)
                    {
                        animationFrame = 0;
                        animationTimer.Start();
                    }
                }
                else
                {
                    // Stop animation and show static icon for connected/disconnected
                    if (animationTimer != null && animationTimer.Enabled)
                    {
                        animationTimer.Stop();
                    }
                    notifyIcon.Icon = TrayIconHelper.CreateTrayIcon(status);
                }

                // Dispose old icon AFTER creating new one
                if (oldIcon != null && oldIcon != notifyIcon.Icon && oldIcon.Handle != IntPtr.Zero)
                {
                    try
                    {
                        DestroyIcon(oldIcon.Handle);
                        oldIcon.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    // The stock shield icon is never passed to DestroyIcon by the handlers here,
                    // because a later swap from it goes through the same disposal path only for
                    // helper-made icons.
                    notifyIcon.Icon = SystemIcons.Shield;
                }
                catch
                {
                }
            }
        }

        private void UpdateTrayMenuLanguage()
        {
            if (menuItemShow != null)
                menuItemShow.Text = T("showTray");
            if (menuItemConnect != null)
                menuItemConnect.Text = T("connectTray");
            if (menuItemDisconnect != null)
                menuItemDisconnect.Text = T("disconnectTray");
            if (menuItemExit != null)
                menuItemExit.Text = T("exitTray");
        }

        private void menuItemShow_Click(object sender, EventArgs e)
        {
            ShowWindow();
        }

        private void menuItemConnect_Click(object sender, EventArgs e)
        {
            if (currentVlessConfig != null && !isConnected)
            {
                btnConnect_Click(sender, e);
            }
        }

        private async void menuItemDisconnect_Click(object sender, EventArgs e)
        {
            if (isConnected)
            {
                // User-initiated tray disconnect: stop auto-connect before disconnecting.
                _userDisconnected = true;
                CancelAutoConnect();
                await DisconnectVLESS();
            }
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            // allowClose is already true by the time the form's closing logic runs during
            // Application.Exit.
            allowClose = true;
            Application.Exit();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowWindow();
        }

        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            BringToFront();
            Activate();
        }

        private void HideToTray()
        {
            // Save connection state before hiding
            if (isConnected)
            {
                SaveCurrentState();
            }

            ShowInTaskbar = false; // before Hide: under Mono the window this recreates would show again
            this.Hide();
            WindowState = FormWindowState.Minimized;

            // Show balloon tip
            string message = isConnected
                ? (currentLanguage == "vi"
                    ? "Đang kết nối đến " + currentVlessConfig.Server + "\n\nỨng dụng đang chạy trong nền.\nDouble-click icon để hiển thị."
                    : "Connected to " + currentVlessConfig.Server + "\n\nApp is running in background.\nDouble-click icon to show.")
                : (currentLanguage == "vi"
                    ? "Ứng dụng đang chạy trong nền.\nDouble-click icon để hiển thị."
                    : "App is running in background.\nDouble-click icon to show.");

            notifyIcon.ShowBalloonTip(3000, "VPN Viet Nam", message, ToolTipIcon.Info);
        }

        #endregion

        #region Singbox Manager Methods

        private void SingBoxManager_OnLog(object sender, string message)
        {
        }

        private void WriteLog(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log");
                // The log goes to the application directory, and write failures are ignored.
                File.AppendAllText(logPath, message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private void SingBoxManager_OnTunnelDropped(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut)
                return;

            if (!isConnected)
                return;

            WriteLog("[TUNNEL] The tunnel dropped unexpectedly.");
            // A drop restarts auto-reconnect only if it is not already reconnecting and no policy
            // run holds the lock. This keeps two reconnect paths from racing.
            if (autoReconnect != null && !autoReconnect.IsReconnecting)
            {
                if (_reconnectLock)
                {
                    return;
                }
                autoReconnect.Start();
            }
        }

        private bool ReconnectForGameMode()
        {
            if (this.IsDisposed || IsLoggingOut)
                return false;

            if (currentVlessConfig == null)
                return false;

            try
            {
                WriteLog("[GAME] Rebuilding the tunnel with the game settings...");
                if (autoReconnect != null)
                {
                    // Auto-reconnect is stopped first so it does not run alongside the deliberate
                    // disconnect and reconnect.
                    autoReconnect.Stop();
                }
                // Disconnect and reconnect in the background; this method stays synchronous.
                _ = ReconnectVLESSAsync();
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("[GAME] The rebuild failed: " + ex.Message);
                return false;
            }
        }

        private async Task ReconnectVLESSAsync()
        {
            try
            {
                await DisconnectVLESS();
                await Task.Delay(500);
                // Disposal or logout may have started during the disconnect and the 500 ms gap.
                if (this.IsDisposed || IsLoggingOut) return;
                ConnectVLESS();
            }
            catch (Exception ex)
            {
                WriteLog("[GAME] The rebuild failed: " + ex.Message);
            }
        }
        #endregion
    }
}
