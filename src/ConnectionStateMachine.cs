/*
 * Holds the tunnel's current state, the time that state was entered and a reason, and guards every
 * change with one lock that all instances of the class share. TransitionTo checks the requested
 * move against IsAllowed and its table, ForceTransitionTo skips that check, and Restore sets the
 * state without telling anyone. Accepted changes are logged, and StateChanged is raised after the
 * lock is released, on the caller's thread, with subscriber exceptions swallowed. A request for
 * the state already held never raises the event and can only update the reason.
 */
using System;
using System.Collections.Generic;

namespace VPNClient
{
    /// <summary>
    /// The single source of truth for the connection state.
    ///
    /// Every part of the app reads and changes the state through this object.
    /// It only accepts transitions that make sense; anything else is logged and
    /// ignored rather than silently corrupting the state.
    /// </summary>
    public sealed class ConnectionStateMachine
    {
        private static readonly object _sync = new object();

        private TunnelState _state = TunnelState.Disconnected;
        /// <summary>
        /// Kept in UTC so TimeInState is not thrown off by local clock changes such as daylight
        /// saving.
        /// </summary>
        private DateTime _since = DateTime.UtcNow;
        private string _reason = "";

        /// <summary>Fires once per real transition, on the calling thread.</summary>
        public event EventHandler<TunnelState> StateChanged;

        public TunnelState State
        {
            get { lock (_sync) { return _state; } }
        }

        public TimeSpan TimeInState
        {
            get { lock (_sync) { return DateTime.UtcNow - _since; } }
        }

        public string Reason
        {
            get { lock (_sync) { return _reason; } }
        }

        /// <summary>
        /// True only for the three in-between states. Connected, Disconnected, the network-waiting
        /// states, ConnectionFailed and KillSwitchActive all count as settled.
        /// </summary>
        public bool IsTransitioning
        {
            get
            {
                lock (_sync)
                {
                    return _state == TunnelState.Connecting
                        || _state == TunnelState.Disconnecting
                        || _state == TunnelState.Reconnecting;
                }
            }
        }

        public bool IsConnected
        {
            get { lock (_sync) { return _state == TunnelState.Connected; } }
        }

        public bool IsKillSwitchActive
        {
            get { lock (_sync) { return _state == TunnelState.KillSwitchActive; } }
        }

        /// <summary>
        /// Move to `next` if the change makes sense. Returns false when it does not,
        /// which is logged with the current state.
        /// </summary>
        public bool TransitionTo(TunnelState next, string reason)
        {
            TunnelState previous;
            lock (_sync)
            {
                // Asking for the current state is not a transition. A non-empty reason replaces
                // the old one, but the time in state is kept, and false is returned without an
                // event.
                if (_state == next)
                {
                    if (!string.IsNullOrEmpty(reason)) _reason = reason;
                    return false;
                }

                // A refused move leaves state, time and reason exactly as they were. The caller
                // learns of it only through the false result and the warning.
                if (!IsAllowed(_state, next))
                {
                    AppLog.Warning("STATE", string.Format(
                        "Refused the transition {0} → {1} ({2})", _state, next, reason ?? ""));
                    return false;
                }

                // All three fields change together under the lock, so readers never see the new
                // state paired with the old timestamp or reason.
                previous = _state;
                _state = next;
                _since = DateTime.UtcNow;
                _reason = reason ?? "";
            }

            AppLog.Info("STATE", string.Format("{0} → {1} ({2})", previous, next, reason ?? ""));

            // Copying the delegate first means a subscriber removed between the check and the call
            // cannot leave a null to invoke.
            var handler = StateChanged;
            if (handler != null)
            {
                // A throwing subscriber neither reaches the caller nor changes the true result,
                // since the state has already changed. It does stop any subscribers after it from
                // running.
                try { handler(this, next); } catch { }
            }
            return true;
        }

        // Which moves make sense. Anything outside this table is refused and logged.
        private static readonly Dictionary<TunnelState, TunnelState[]> Allowed =
            new Dictionary<TunnelState, TunnelState[]>
        {
            { TunnelState.Disconnected, new[]
                {
                    TunnelState.Connecting,
                    TunnelState.Disconnecting,
                    TunnelState.WaitingForNetwork,
                    TunnelState.NetworkUnavailable,
                    TunnelState.ConnectionFailed,
                } },
            { TunnelState.Connecting, new[]
                {
                    TunnelState.Connected,
                    TunnelState.Disconnected,
                    TunnelState.ConnectionFailed,
                    TunnelState.WaitingForNetwork,
                    TunnelState.NetworkUnavailable,
                    TunnelState.Reconnecting,
                    TunnelState.KillSwitchActive,
                } },
            { TunnelState.Connected, new[]
                {
                    TunnelState.Reconnecting,
                    TunnelState.Disconnecting,
                    TunnelState.Disconnected,
                    TunnelState.KillSwitchActive,
                    TunnelState.WaitingForNetwork,
                    TunnelState.NetworkUnavailable,
                } },
            { TunnelState.Disconnecting, new[]
                {
                    TunnelState.Disconnected,
                    TunnelState.ConnectionFailed,
                } },
            { TunnelState.Reconnecting, new[]
                {
                    TunnelState.Connected,
                    TunnelState.Disconnected,
                    TunnelState.ConnectionFailed,
                    TunnelState.WaitingForNetwork,
                    TunnelState.NetworkUnavailable,
                    TunnelState.KillSwitchActive,
                    TunnelState.Connecting,
                } },
            { TunnelState.WaitingForNetwork, new[]
                {
                    TunnelState.Connecting,
                    TunnelState.Reconnecting,
                    TunnelState.Disconnected,
                    TunnelState.NetworkUnavailable,
                } },
            { TunnelState.NetworkUnavailable, new[]
                {
                    TunnelState.WaitingForNetwork,
                    TunnelState.Connecting,
                    TunnelState.Reconnecting,
                    TunnelState.Disconnected,
                } },
            { TunnelState.KillSwitchActive, new[]
                {
                    TunnelState.Reconnecting,
                    TunnelState.Connecting,
                    TunnelState.Connected,
                    TunnelState.Disconnected,
                    TunnelState.WaitingForNetwork,
                } },
            { TunnelState.ConnectionFailed, new[]
                {
                    TunnelState.Connecting,
                    TunnelState.Reconnecting,
                    TunnelState.Disconnected,
                    TunnelState.WaitingForNetwork,
                    TunnelState.NetworkUnavailable,
                } },
        };

        /// <summary>
        /// Moves to ConnectionFailed or Disconnected are accepted from any state before the table
        /// is read, and every other move must be in the list for its source state. For example,
        /// Connected → Reconnecting passes and Connected → Connecting is refused. Disconnecting →
        /// Connecting is also refused, because Disconnecting lists only Disconnected and
        /// ConnectionFailed.
        /// </summary>
        private static bool IsAllowed(TunnelState from, TunnelState to)
        {
            // Failing or disconnecting is always permitted.
            if (to == TunnelState.ConnectionFailed) return true;
            if (to == TunnelState.Disconnected) return true;

            TunnelState[] permitted;
            // A source state with no entry in the table can only leave by failing or
            // disconnecting.
            if (Allowed.TryGetValue(from, out permitted))
            {
                foreach (var p in permitted)
                {
                    if (p == to) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Force a state without the allowed-transition table. Only for the places that
        /// already know what is true, whatever the state was a moment ago.
        /// </summary>
        public bool ForceTransitionTo(TunnelState next, string reason)
        {
            TunnelState previous;
            lock (_sync)
            {
                // Forcing still treats the current state as a no-op, with the same reason update
                // and false result as TransitionTo.
                if (_state == next)
                {
                    if (!string.IsNullOrEmpty(reason)) _reason = reason;
                    return false;
                }
                previous = _state;
                _state = next;
                _since = DateTime.UtcNow;
                _reason = reason ?? "";
            }

            AppLog.Info("STATE", string.Format("{0} → {1} ({2}) [forced]", previous, next, reason ?? ""));
            var handler = StateChanged;
            if (handler != null) { try { handler(this, next); } catch { } }
            return true;
        }

        /// <summary>Put the machine back in a known state without raising events.</summary>
        public void Restore(TunnelState state, string reason)
        {
            // Unlike the other two setters, this resets the timer even when the state is
            // unchanged. StateChanged is not raised, so subscribers keep whatever state they last
            // saw.
            lock (_sync)
            {
                _state = state;
                _since = DateTime.UtcNow;
                _reason = reason ?? "";
            }
            AppLog.Info("STATE", string.Format("restored as {0} ({1})", state, reason ?? ""));
        }

        public override string ToString()
        {
            lock (_sync)
            {
                // Seconds are rounded to whole numbers: Connected for 12.6 s with reason "user"
                // prints "Connected (13s) — user". An empty reason drops the dash.
                return string.Format("{0} ({1:0}s){2}",
                    _state, (DateTime.UtcNow - _since).TotalSeconds,
                    string.IsNullOrEmpty(_reason) ? "" : " — " + _reason);
            }
        }
    }
}
