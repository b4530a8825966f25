/*
 * Checks how SessionManager.Decide(false) chooses between starting connected and asking for a
 * login, based on the saved credentials file and the cached last successful login. Each case first
 * builds state with SaveSession, CacheSuccessfulLogin and MarkLoggedOut, then calls Decide, so the
 * order of those calls is what each test exercises. The SessionFiles collection stops these tests
 * and WindowTests, which use the same files, from overlapping.
 */
using System.IO;
using Xunit;

namespace VPNClient.Tests
{
    // Decide(false) only: the network check posts to the real portal address.
    [Collection("SessionFiles")]
    public class SessionManagerTests
    {
        public SessionManagerTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test and
            // removes anything an earlier test saved.
            SessionManager.DeleteSavedSession();
        }

        [Fact]
        public void Decide_WithoutSavedCredentials_AsksForLogin()
        {
            var s = SessionManager.Decide(false);
            Assert.False(s.CanStartConnected);
            Assert.Equal(SessionManager.LoginReason.NoSavedSession, s.Reason);
        }

        [Fact]
        public void Decide_UnreadableOrMalformedCredentials_IsCorrupt()
        {
            // Text that was not written through SecureStorage must be reported as CorruptSession,
            // not as NoSavedSession.
            File.WriteAllText(SessionManager.CredentialsFile, "not a protected blob");
            Assert.Equal(SessionManager.LoginReason.CorruptSession, SessionManager.Decide(false).Reason);

            // This blob reads back through SecureStorage but holds no separator between user and
            // password, so it still counts as corrupt.
            SecureStorage.Write(SessionManager.CredentialsFile, "no-separator");
            Assert.Equal(SessionManager.LoginReason.CorruptSession, SessionManager.Decide(false).Reason);
        }

        [Fact]
        public void Decide_AfterLogout_StaysLoggedOutUntilNextSave()
        {
            SessionManager.SaveSession("alice", "secret1");
            SessionManager.CacheSuccessfulLogin("alice", "secret1", "vless://x", "", "[]", "[]");
            // Credentials and a cache were both saved before logging out, yet Decide is expected
            // to report LoggedOut until SaveSession is called again.
            SessionManager.MarkLoggedOut();
            var s = SessionManager.Decide(false);
            Assert.False(s.CanStartConnected);
            Assert.Equal(SessionManager.LoginReason.LoggedOut, s.Reason);

            SessionManager.SaveSession("alice", "secret1");
            Assert.True(SessionManager.Decide(false).CanStartConnected);
        }

        [Fact]
        public void Decide_OfflineCacheOfSameUser_StartsConnectedFromCache()
        {
            SessionManager.SaveSession("alice", "secret1");
            // The cache is stored under the upper-case name, so the match with the saved user must
            // ignore case; the returned Username still comes from the saved credentials.
            SessionManager.CacheSuccessfulLogin("ALICE", "secret1", "vless://x", "[Interface]", "[1]", "[2]");
            var s = SessionManager.Decide(false);
            Assert.True(s.CanStartConnected);
            Assert.True(s.FromCache);
            Assert.Equal("alice", s.Username);
            Assert.Equal("secret1", s.Password);
            Assert.Equal("vless://x", s.VlessConfig);
            Assert.Equal("[Interface]", s.WireguardConfig);
            Assert.Equal("[1]", s.VlessServersJson);
            Assert.Equal("[2]", s.WireguardServersJson);
        }

        [Fact]
        public void Decide_PasswordHoldingTheSeparator_IsReadBackWhole()
        {
            // The password holds '|', and it must come back as 'pa|ss', not cut at that character.
            SessionManager.SaveSession("alice", "pa|ss");
            SessionManager.CacheSuccessfulLogin("alice", "pa|ss", "vless://x", "", "[]", "[]");
            var s = SessionManager.Decide(false);
            Assert.True(s.CanStartConnected);
            Assert.Equal("pa|ss", s.Password);
        }

        [Theory]
        [InlineData("bob", "vless://x")] // the cache belongs to another user
        [InlineData("alice", "")]        // the cache holds no config
        public void Decide_UnusableOfflineCache_AsksForLogin(string cachedUser, string vless)
        {
            SessionManager.SaveSession("alice", "secret1");
            // In both rows Decide has nothing usable: either the cache belongs to another user, or
            // its VLESS config is empty while the WireGuard config is only a space. Either way the
            // reason is NoSavedSession, not CorruptSession.
            SessionManager.CacheSuccessfulLogin(cachedUser, "secret1", vless, " ", "[]", "[]");
            var s = SessionManager.Decide(false);
            Assert.False(s.CanStartConnected);
            Assert.Equal(SessionManager.LoginReason.NoSavedSession, s.Reason);
        }
    }
}
