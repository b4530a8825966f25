/*
 * Round power button with a caption strip below. IsConnected and IsBusy pick the accent color:
 * busy first, then connected, then idle. OnPaint draws a halo, a filled disc, a ring (dashed while
 * busy), a power symbol and the caption from that color. Clicked is raised only when not busy, and
 * IsBusy also swaps the cursor to the wait cursor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Nút nguồn tròn ở giữa: xanh lá khi đã kết nối, vàng khi đang xử lý, xanh dương khi chờ.
    /// Chú thích (Caption) nằm dưới vòng tròn. Clicked không phát ra khi đang bận.
    /// </summary>
    public class PowerButton : Control
    {
        private string _caption = "";
        private bool _connected;
        private bool _busy;
        private bool _hover;

        public event EventHandler Clicked;

        public PowerButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        }

        public string Caption { get { return _caption; } set { _caption = value ?? ""; Invalidate(); } }
        public bool IsConnected { get { return _connected; } set { _connected = value; Invalidate(); } }
        public bool IsBusy
        {
            get { return _busy; }
            set { _busy = value; Cursor = value ? Cursors.WaitCursor : Cursors.Hand; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            // The base Click event still fires while busy; only Clicked is held back.
            base.OnClick(e);
            if (_busy) return;
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int captionH = 30;
            // Diameter is the smaller of the width and the height left after the 30-pixel caption,
            // minus 12: 200×240 gives min(200, 210) − 12 = 188, placed at (6, 6).
            int d = Math.Min(Width, Height - captionH) - 12;
            if (d <= 0) return;
            var circle = new Rectangle((Width - d) / 2, 6, d, d);
            Color accent = _busy ? DarkTheme.Warning : _connected ? DarkTheme.Success : DarkTheme.Primary;

            // Quầng sáng ngoài
            for (int i = 3; i >= 1; i--)
            {
                // Rings grow outward by 6, 4 and 2 pixels; idle alpha is 10, 20, 30 and hover
                // alpha 24, 36, 48, so the outermost ring is faintest, and hover brightens only
                // when not busy.
                var halo = Rectangle.Inflate(circle, i * 2, i * 2);
                using (var pen = new Pen(Color.FromArgb(_hover && !_busy ? 60 - i * 12 : 40 - i * 10, accent), 2f))
                    g.DrawEllipse(pen, halo);
            }

            Color fill = _connected && !_busy ? Color.FromArgb(20, 83, 45) : DarkTheme.CardBgAlt;
            using (var brush = new SolidBrush(fill))
                g.FillEllipse(brush, circle);

            using (var ring = new Pen(accent, 4f))
            {
                if (_busy)
                {
                    // Vòng đứt đoạn báo đang kết nối / ngắt kết nối
                    ring.DashStyle = DashStyle.Dash;
                }
                // Inset by 2 so the 4-pixel pen's outer edge meets the disc's edge.
                g.DrawEllipse(ring, Rectangle.Inflate(circle, -2, -2));
            }

            // Biểu tượng nguồn: cung tròn hở phía trên + vạch đứng
            float cx = circle.X + circle.Width / 2f, cy = circle.Y + circle.Height / 2f;
            // Symbol radius is a fifth of the diameter; pen width is d / 22 with a floor of 3, so
            // 188 gives about 8.5.
            float gr = d * 0.2f;
            using (var pen = new Pen(_connected && !_busy ? DarkTheme.TextOnAccent : accent, Math.Max(3f, d / 22f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // The arc starts at −60° and sweeps 300°, leaving a 60° gap centred at the top,
                // where the bar from 1.35 to 0.25 radii above the centre runs.
                g.DrawArc(pen, cx - gr, cy - gr, gr * 2, gr * 2, -60, 300);
                g.DrawLine(pen, cx, cy - gr * 1.35f, cx, cy - gr * 0.25f);
            }

            var capRect = new Rectangle(0, Height - captionH, Width, captionH);
            TextRenderer.DrawText(g, _caption, Font, capRect, _busy ? DarkTheme.Warning : DarkTheme.TextPrimary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
