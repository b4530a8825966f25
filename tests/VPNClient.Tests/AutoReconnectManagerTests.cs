/*
 * Checks that AutoReconnectManager, once started, sets IsReconnecting at once, calls the rebuild
 * delegate while the connected delegate returns true, and clears the flag when the attempt ends.
 * Create passes a ManualResetEventSlim that the rebuild delegate sets. Each test can then wait for
 * a rebuild, or rule one out, through that event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VPNClient.Tests
{
    public class AutoReconnectManagerTests
    {
        // Built off the test's synchronization context, so the delegates run on the worker.
        private static AutoReconnectManager Create(Func<bool> connected, ManualResetEventSlim rebuilt)
        {
            return Task.Run(() => new AutoReconnectManager(
                log: _ => { },
                isUserConnected: connected,
                rebuildTunnel: () => { rebuilt.Set(); return true; })).Result;
        }

        [Fact]
        public void RebuildsTheTunnel_WhileTheUserStaysConnected()
        {
            var rebuilt = new ManualResetEventSlim();
            var manager = Create(() => true, rebuilt);

            manager.Start();
            Assert.True(manager.IsReconnecting);
            Assert.True(rebuilt.Wait(10000));
            SpinWait.SpinUntil(() => !manager.IsReconnecting, 2000);
            Assert.False(manager.IsReconnecting);
        }

        [Fact]
        public void DoesNotRebuild_OnceTheUserIsDisconnected()
        {
            var rebuilt = new ManualResetEventSlim();
            bool connected = true;
            var manager = Create(() => connected, rebuilt);

            manager.Start();
            connected = false;   // the user disconnected right after the core stopped
            Assert.True(SpinWait.SpinUntil(() => !manager.IsReconnecting, 5000));
            // Waiting 500 ms after IsReconnecting has dropped gives a late rebuild time to show. A
            // set event here would mean the manager rebuilt even though the connected delegate had
            // turned false.
            Assert.False(rebuilt.Wait(500));
        }
    }
}
