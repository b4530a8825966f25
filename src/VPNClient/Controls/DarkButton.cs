/*
 * Paints a flat button as a rounded rectangle whose fill follows the mouse. The mouse handlers set
 * hover and left-press flags and invalidate. OnPaint picks the fill from those flags and draws the
 * centred text. Click and keyboard handling stay with the base Button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>Nút bo góc vẽ tay: màu nền theo trạng thái thường / di chuột / nhấn.</summary>
    public class DarkButton : Button
    {
        private bool _hover;
        private bool _pressed;

        public DarkButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = DarkTheme.TextPrimary;
            Cursor = Cursors.Hand;
        }

        public Color FillColor { get; set; } = DarkTheme.CardBgAlt;
        public Color BorderColor { get; set; } = DarkTheme.CardBorder;
        public Color HoverFill { get; set; } = Color.FromArgb(30, 41, 59);
        public Color PressFill { get; set; } = Color.FromArgb(37, 51, 74);

        protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the press flag, so dragging off a held button drops the pressed
        /// fill.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Cleared on release of any mouse button, not only the left one.
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the control so the border's right and bottom edges land
            // inside it; zero or negative sizes draw only the cleared background.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            // A disabled button always uses the normal fill; otherwise pressed wins over hover.
            Color fill = !Enabled ? FillColor : _pressed ? PressFill : _hover ? HoverFill : FillColor;
            DarkTheme.FillRounded(g, r, 8, fill, BorderColor);

            TextRenderer.DrawText(g, Text, Font, r, Enabled ? ForeColor : DarkTheme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
