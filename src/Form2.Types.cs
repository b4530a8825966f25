/*
 * Holds the colour palette and the nested types that Form2 uses for server data and custom
 * drawing. VlessConfig is the stored server model: Newtonsoft.Json serializes its plain
 * properties, while the computed display and expiry properties carry JsonIgnore and are rebuilt on
 * every read. CardPanel takes its default fill and border from the palette fields, so changing
 * those colours changes every card that keeps its defaults.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using System.Drawing;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// Shared palette; CardPanel's BorderColor and FillColor defaults and its BackColor read
        /// PremiumBorder and PremiumCard.
        /// </summary>
        private static readonly Color PremiumBg = Color.FromArgb(248, 250, 252);
        private static readonly Color PremiumCard = Color.White;
        private static readonly Color PremiumBorder = Color.FromArgb(226, 232, 240);
        private static readonly Color PremiumText = Color.FromArgb(15, 23, 42);
        private static readonly Color PremiumMuted = Color.FromArgb(100, 116, 139);
        private static readonly Color PremiumPrimary = Color.FromArgb(37, 99, 235);
        private static readonly Color PremiumPrimaryHover = Color.FromArgb(29, 78, 216);
        private static readonly Color PremiumDanger = Color.FromArgb(220, 38, 38);
        private static readonly Color PremiumDangerHover = Color.FromArgb(185, 28, 28);

        class VlessConfig
        {
            public string Id { get; set; }
            public string UUID { get; set; }
            public string Server { get; set; }
            public int Port { get; set; }
            public string Type { get; set; }
            public string Encryption { get; set; }
            public string Security { get; set; }
            public string Remark { get; set; }
            public string Flow { get; set; }
            public string Sni { get; set; }
            public string PublicKey { get; set; }
            public string ShortId { get; set; }
            public string Fingerprint { get; set; }
            public string SpiderX { get; set; }
            public string Alpn { get; set; }
            public string ServiceName { get; set; }
            /// <summary>
            /// Defaults to "vless"; DisplayName treats only the exact lowercase value "wireguard"
            /// as special, and any other value falls through to the location, username and address
            /// checks.
            /// </summary>
            public string Protocol { get; set; } = "vless";

            public string Username { get; set; }
            public string Location { get; set; }
            public string Provider { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? ExpireDate { get; set; }
            public DateTime DateAdded { get; set; }
            public string RawConfig { get; set; }

            [JsonIgnore]
            public string DisplayName
            {
                get
                {
                    if (Protocol == "wireguard") return Remark ?? "WireGuard Server";
                    if (!string.IsNullOrEmpty(Location)) return $"{Location} - {Server}";
                    if (!string.IsNullOrEmpty(Username)) return $"{Username} - {Server}";
                    return $"{Server}:{Port}";
                }
            }

            /// <summary>
            /// Compared against local time on each read, so the result changes while the app runs;
            /// a config with no ExpireDate is never expired.
            /// </summary>
            [JsonIgnore]
            public bool IsExpired => ExpireDate.HasValue && ExpireDate.Value < DateTime.Now;
            /// <summary>
            /// True only when expiry is still in the future and less than 7 days away: 6.5 days
            /// left gives true, exactly 7.0 gives false, and an already expired config gives false.
            /// </summary>
            [JsonIgnore]
            public bool IsExpiringSoon => ExpireDate.HasValue && ExpireDate.Value > DateTime.Now && (ExpireDate.Value - DateTime.Now).TotalDays < 7;

            public override string ToString()
            {
                // A UUID longer than 12 characters is shortened to its first 8 and last 4
                // characters around "...", so a 36-character UUID shows as 15 characters. A null
                // UUID or one of 12 characters or fewer is shown unchanged.
                string shortUUID = UUID;
                if (shortUUID != null && shortUUID.Length > 12)
                    shortUUID = UUID.Substring(0, 8) + "..." + UUID.Substring(UUID.Length - 4);
                // Optional lines are appended only when their value is non-empty; the Expire line
                // comes last and has no trailing newline.
                return $"Server: {Server}:{Port}\nUUID: {shortUUID}\nType: {Type}\n" + $"Security: {Security}\nEncryption: {Encryption}\n" + (string.IsNullOrEmpty(Flow) ? "" : $"Flow: {Flow}\n") + (string.IsNullOrEmpty(Sni) ? "" : $"SNI: {Sni}\n") + (string.IsNullOrEmpty(PublicKey) ? "" : $"PublicKey: {PublicKey}\n") + (string.IsNullOrEmpty(ServiceName) ? "" : $"ServiceName: {ServiceName}\n") + (string.IsNullOrEmpty(Username) ? "" : $"User: {Username}\n") + (string.IsNullOrEmpty(Location) ? "" : $"Location: {Location}\n") + (string.IsNullOrEmpty(Provider) ? "" : $"Provider: {Provider}\n") + (ExpireDate.HasValue ? $"Expire: {ExpireDate.Value:yyyy-MM-dd HH:mm}" : "");
            }
        }

        private sealed class CardPanel : Panel
        {
            public int CornerRadius { get; set; } = 12;
            public Color BorderColor { get; set; } = PremiumBorder;
            public Color FillColor { get; set; } = PremiumCard;

            public CardPanel()
            {
                // Double buffering together with ResizeRedraw repaints the whole card on every
                // resize without flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = PremiumCard;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller so that the pen's right and bottom edges stay
                // inside the client area.
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                // A panel one pixel or less wide or high leaves nothing to draw, so only the base
                // painting runs.
                if (r.Width <= 0 || r.Height <= 0)
                {
                    base.OnPaint(e);
                    return;
                }
                using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedRectanglePath(r, CornerRadius))
                using (SolidBrush brush = new SolidBrush(FillColor))
                using (Pen pen = new Pen(BorderColor))
                {
                    // The clip stays set on e.Graphics after this block, so base.OnPaint and any
                    // Paint handlers draw only inside the rounded shape.
                    e.Graphics.SetClip(path);
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
                base.OnPaint(e);
            }
        }

        class ServerItem
        {
            public string Name { get; set; }
            public string Config { get; set; }
            public string ServerKey { get; set; }
            public string ClientIp { get; set; }
            public string Endpoint { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public int ConfigId { get; set; }
            public string ClientName { get; set; }
            public string ServerName { get; set; }
            public string TunnelAddress { get; set; }
            public string PublicKey { get; set; }
            public int ConfigIndex { get; set; }
            public DateTime? ClientExpireAt { get; set; }
            /// <summary>
            /// List controls call ToString, so they display Name.
            /// </summary>
            public override string ToString() => Name;
        }

        class ServerPackageInfo
        {
            public string PackageName { get; set; }
            public string ServerName { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public string ClientIp { get; set; }
            public string Endpoint { get; set; }
        }

        private enum PremiumButtonVariant
        {
            Primary,
            Secondary,
            Danger
        }

        /// <summary>
        /// A pair of byte counters, one for received traffic and one for sent.
        /// </summary>
        private struct InterfaceBytes { public long Received; public long Sent; }

    }
}
