/*
 * Small round button that draws one glyph centred in a filled circle. Hovering lightens the fill
 * and switches the glyph to the primary text color. It adds no click handling, so callers use the
 * inherited Click event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>Nút tròn nhỏ chỉ có một ký tự biểu tượng (ví dụ chuông thông báo).</summary>
    public class IconButton : Control
    {
        private string _glyph = "";
        private Color _glyphColor = DarkTheme.TextSecondary;
        private bool _hover;

        public IconButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            // A symbol font so icon characters in Glyph can render.
            Font = new Font("Segoe UI Symbol", 12F, FontStyle.Regular);
        }

        public string Glyph { get { return _glyph; } set { _glyph = value ?? ""; Invalidate(); } }
        public Color GlyphColor { get { return _glyphColor; } set { _glyphColor = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the control so the outline fits inside; a zero-sized control
            // draws only the cleared background.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            using (var fill = new SolidBrush(_hover ? Color.FromArgb(30, 41, 59) : DarkTheme.CardBgAlt))
            using (var pen = new Pen(DarkTheme.CardBorder))
            {
                g.FillEllipse(fill, r);
                g.DrawEllipse(pen, r);
            }
            // While hovered, GlyphColor is ignored in favour of TextPrimary.
            TextRenderer.DrawText(g, _glyph, Font, r, _hover ? DarkTheme.TextPrimary : _glyphColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
