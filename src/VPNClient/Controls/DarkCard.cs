/*
 * Panel that paints a rounded card with an optional glow in the primary color.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>Panel dạng thẻ bo góc; Glow vẽ thêm viền sáng màu chính.</summary>
    public class DarkCard : Panel
    {
        private int _radius = 12;
        private Color _fill = DarkTheme.CardBg;
        private Color _border = DarkTheme.CardBorder;
        private bool _glow;

        public DarkCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = _fill;
        }

        public int Radius { get { return _radius; } set { _radius = value; Invalidate(); } }
        /// <summary>
        /// Also sets BackColor, keeping it equal to the card fill.
        /// </summary>
        public Color FillColor { get { return _fill; } set { _fill = value; BackColor = value; Invalidate(); } }
        public Color BorderColor { get { return _border; } set { _border = value; Invalidate(); } }
        public bool Glow { get { return _glow; } set { _glow = value; Invalidate(); } }

        /// <summary>
        /// Painting in the background step rather than OnPaint puts the card under any child
        /// controls.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            DarkTheme.FillRounded(g, r, _radius, _fill, _border);

            if (_glow)
            {
                // Vài viền mờ dần vào trong, tạo quầng sáng xanh quanh thẻ.
                for (int i = 0; i < 3; i++)
                {
                    // Three outlines inset by 0, 1 and 2 pixels with alpha 110, 75 and 40 fade
                    // inward; the radius shrinks by the same step so the curves stay concentric.
                    var ri = Rectangle.Inflate(r, -i, -i);
                    using (GraphicsPath path = DarkTheme.RoundedPath(ri, _radius - i))
                    using (var pen = new Pen(Color.FromArgb(110 - i * 35, DarkTheme.Primary)))
                        g.DrawPath(pen, path);
                }
            }
        }
    }
}
