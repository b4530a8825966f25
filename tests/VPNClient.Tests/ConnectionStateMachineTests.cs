/*
 * Exercises ConnectionStateMachine's move table. TransitionTo accepts only listed moves and raises
 * StateChanged once per real move. A move to ConnectionFailed or Disconnected is accepted from
 * every start state tried here. Restore sets the start state for the theory cases.
 * ForceTransitionTo skips the table but still refuses a move to the state already held.
 */
using System.Collections.Generic;
using Xunit;

namespace VPNClient.Tests
{
    public class ConnectionStateMachineTests
    {
        [Fact]
        public void TransitionTo_FollowsTableAndRaisesOncePerMove()
        {
            var sm = new ConnectionStateMachine();
            var seen = new List<TunnelState>();
            sm.StateChanged += (s, st) => seen.Add(st);

            Assert.True(sm.TransitionTo(TunnelState.Connecting, "user"));
            Assert.True(sm.IsTransitioning);
            Assert.True(sm.TransitionTo(TunnelState.Connected, "up"));
            Assert.True(sm.IsConnected);
            // A move to the state already held returns false and raises nothing, yet Reason still
            // becomes "again", as the next assertion shows.
            Assert.False(sm.TransitionTo(TunnelState.Connected, "again"));
            Assert.Equal("again", sm.Reason);
            // Only two events for three calls: the refused same-state move added nothing to the
            // list.
            Assert.Equal(new List<TunnelState> { TunnelState.Connecting, TunnelState.Connected }, seen);
        }

        [Theory]
        [InlineData(TunnelState.Disconnected, TunnelState.Connected)]
        [InlineData(TunnelState.Disconnected, TunnelState.Reconnecting)]
        [InlineData(TunnelState.Disconnecting, TunnelState.Connecting)]
        [InlineData(TunnelState.WaitingForNetwork, TunnelState.Connected)]
        public void TransitionTo_RefusesMovesOutsideTable(TunnelState from, TunnelState to)
        {
            var sm = new ConnectionStateMachine();
            // The handler is attached after Restore, so only the TransitionTo call under test
            // could set raised.
            sm.Restore(from, "setup");
            bool raised = false;
            sm.StateChanged += (s, st) => raised = true;

            Assert.False(sm.TransitionTo(to, "bad"));
            Assert.Equal(from, sm.State);
            Assert.False(raised);
        }

        [Theory]
        [InlineData(TunnelState.WaitingForNetwork, TunnelState.ConnectionFailed)]
        [InlineData(TunnelState.Disconnecting, TunnelState.Disconnected)]
        [InlineData(TunnelState.NetworkUnavailable, TunnelState.Disconnected)]
        public void TransitionTo_FailingOrDisconnectingAlwaysAllowed(TunnelState from, TunnelState to)
        {
            var sm = new ConnectionStateMachine();
            sm.Restore(from, "setup");
            Assert.True(sm.TransitionTo(to, "stop"));
            Assert.Equal(to, sm.State);
        }

        [Fact]
        public void ForceTransitionTo_BypassesTable()
        {
            var sm = new ConnectionStateMachine();
            Assert.True(sm.ForceTransitionTo(TunnelState.Connected, "known"));
            Assert.True(sm.IsConnected);
            // Forcing the current state again returns false, so the bypass skips the table but not
            // the no-op check.
            Assert.False(sm.ForceTransitionTo(TunnelState.Connected, "known"));
        }
    }
}
