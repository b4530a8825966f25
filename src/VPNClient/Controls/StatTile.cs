/*
 * Draws a small stat tile: a rounded card with a muted label on top, a bold value below in the
 * accent colour, and a thin accent bar at the left edge. Setting Label, Value or Accent repaints
 * the tile, and the two fonts it creates are released when it is disposed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>Ô số liệu nhỏ: nhãn mờ phía trên, giá trị đậm phía dưới, vạch màu nhấn bên trái.</summary>
    public class StatTile : Control
    {
        private string _label = "";
        private string _value = "";
        private Color _accent = DarkTheme.Primary;
        private readonly Font _labelFont = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        private readonly Font _valueFont = new Font("Segoe UI", 12F, FontStyle.Bold);

        public StatTile()
        {
            // The control paints all of itself, double-buffered, and ResizeRedraw repaints it on
            // every size change, because every position in OnPaint is worked out from Width and
            // Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Null becomes an empty string, so OnPaint never has a null text to draw.
        /// </summary>
        public string Label { get { return _label; } set { _label = value ?? ""; Invalidate(); } }
        public string Value { get { return _value; } set { _value = value ?? ""; Invalidate(); } }
        public Color Accent { get { return _accent; } set { _accent = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel comes off the width and height so the rounded border's right and bottom
            // edges stay inside the control.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            DarkTheme.FillRounded(g, r, 10, DarkTheme.InnerBg, DarkTheme.CardBorder);
            using (var bar = new SolidBrush(_accent))
                g.FillRectangle(bar, 8, 12, 3, Height - 24);

            var flags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, _label, _labelFont, new Rectangle(18, 7, Width - 24, 18), DarkTheme.TextMuted, flags);
            TextRenderer.DrawText(g, _value, _valueFont, new Rectangle(18, 25, Width - 24, Height - 28), _accent, flags);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _labelFont.Dispose(); _valueFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
