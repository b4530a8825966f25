/*
 * Checks WireGuardConfig.GenerateConf in its two modes: built from the fields, or rewritten from
 * RawConfig, which takes over from the fields when set. In both modes the expected output uses \n
 * line endings, MTU 1280 and PersistentKeepalive 25, whatever the input held.
 */
using Xunit;

namespace VPNClient.Tests
{
    public class WireGuardConfigTests
    {
        [Fact]
        public void GenerateConf_FromFields_WritesBothSections()
        {
            var cfg = new WireGuardManager.WireGuardConfig
            {
                PrivateKey = "priv", Address = "10.0.0.2/32", DNS = "1.1.1.1",
                PublicKey = "pub", Endpoint = "198.51.100.1:51820"
            };
            Assert.Equal(
                "[Interface]\nPrivateKey = priv\nAddress = 10.0.0.2/32\nDNS = 1.1.1.1\nMTU = 1280\n\n" +
                "[Peer]\nPublicKey = pub\nEndpoint = 198.51.100.1:51820\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n",
                cfg.GenerateConf());

            cfg.PresharedKey = "psk";
            // Setting a preshared key adds one line at the end of the Peer section, after
            // PersistentKeepalive.
            Assert.EndsWith("PersistentKeepalive = 25\nPresharedKey = psk\n", cfg.GenerateConf());
        }

        [Fact]
        public void GenerateConf_Raw_OverridesMtuAndKeepalive()
        {
            var cfg = new WireGuardManager.WireGuardConfig
            {
                PrivateKey = "ignored",
                RawConfig = "[Interface]\r\nPrivateKey = k\r\nMTU = 1420\r\n[Peer]\r\nPublicKey = p\r\nPersistentKeepalive = 10"
            };
            // CRLF endings become LF, and the existing MTU 1420 and keepalive 10 are replaced by
            // 1280 and 25; the PrivateKey field is ignored in favor of the raw text.
            Assert.Equal("[Interface]\nPrivateKey = k\nMTU = 1280\n[Peer]\nPublicKey = p\nPersistentKeepalive = 25",
                cfg.GenerateConf());
        }

        [Fact]
        public void GenerateConf_Raw_InsertsMissingMtuAndKeepalive()
        {
            var cfg = new WireGuardManager.WireGuardConfig
            {
                RawConfig = "[Interface]\nPrivateKey = k\n[Peer]\nPublicKey = p"
            };
            // A missing setting is inserted directly after its section header, ahead of the keys
            // that are already there.
            Assert.Equal("[Interface]\nMTU = 1280\nPrivateKey = k\n[Peer]\nPersistentKeepalive = 25\nPublicKey = p",
                cfg.GenerateConf());
        }
    }
}
