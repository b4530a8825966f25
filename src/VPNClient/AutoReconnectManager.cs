using System;
using System.Threading;
using System.Threading.Tasks;

namespace VPNClient
{
    /// <summary>
    /// Rebuilds a dropped tunnel in the background.
    ///
    /// Start() is called when the core drops the tunnel. The drop has to last a
    /// short settle time with the user still connected — a disconnect the user asked
    /// for also stops the core, and the window leaves the connected state a moment
    /// later, which cancels the rebuild. Then the rebuild delegate runs on the thread
    /// that created the manager (the UI thread), a few times at most.
    /// </summary>
    internal sealed class AutoReconnectManager
    {
        private const int SettleMs = 3000;
        private const int PollMs = 250;
        private const int MaxAttempts = 3;

        private readonly Action<string> _log;
        private readonly Func<bool> _isUserConnected;
        private readonly Func<bool> _rebuildTunnel;
        private readonly SynchronizationContext _context;
        private readonly object _sync = new object();
        private CancellationTokenSource _cts;

        public AutoReconnectManager(Action<string> log, Func<bool> isUserConnected, Func<bool> rebuildTunnel)
        {
            _log = log;
            _isUserConnected = isUserConnected;
            _rebuildTunnel = rebuildTunnel;
            _context = SynchronizationContext.Current;
        }

        public bool IsReconnecting
        {
            get { lock (_sync) { return _cts != null; } }
        }

        public void Start()
        {
            CancellationTokenSource cts;
            lock (_sync)
            {
                if (_cts != null) return;
                _cts = cts = new CancellationTokenSource();
            }
            Log("[RECONNECT] The tunnel dropped — it is rebuilt if the user stays connected.");
            Task.Run(() => RunAsync(cts));
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_cts == null) return;
                _cts.Cancel();
                _cts = null;
            }
        }

        private async Task RunAsync(CancellationTokenSource cts)
        {
            try
            {
                for (int attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    // Wait for the drop to settle; any moment without a connected user ends the job.
                    for (int waited = 0; waited < SettleMs * attempt; waited += PollMs)
                    {
                        if (!Invoke(_isUserConnected))
                        {
                            Log("[RECONNECT] The user is no longer connected — nothing to rebuild.");
                            return;
                        }
                        await Task.Delay(PollMs, cts.Token);
                    }
                    if (cts.IsCancellationRequested || !Invoke(_isUserConnected)) return;

                    Log("[RECONNECT] Rebuilding the tunnel (attempt " + attempt + "/" + MaxAttempts + ")...");
                    if (Invoke(_rebuildTunnel))
                    {
                        Log("[RECONNECT] The tunnel rebuild was started.");
                        return;
                    }
                    if (cts.IsCancellationRequested) return;
                }
                Log("[RECONNECT] The tunnel could not be rebuilt after " + MaxAttempts + " attempts.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log("[RECONNECT] The rebuild failed: " + ex.Message);
            }
            finally
            {
                lock (_sync)
                {
                    if (_cts == cts) _cts = null;
                }
                cts.Dispose();
            }
        }

        // Runs a delegate on the creating thread's context (the UI thread for the window).
        private bool Invoke(Func<bool> func)
        {
            if (func == null) return false;
            if (_context == null) return func();
            bool result = false;
            _context.Send(_ => result = func(), null);
            return result;
        }

        private void Log(string message)
        {
            try { _log?.Invoke(message); } catch { }
        }
    }
}
