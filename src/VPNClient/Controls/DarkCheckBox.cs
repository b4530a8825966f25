/*
 * Owner-drawn check box. OnPaint draws a 16-pixel rounded box, vertically centred, with a tick
 * when checked, then the text to its right. The control keeps a fixed size unless ApplyAutoSize
 * runs with AutoSizeToText set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>Ô đánh dấu vẽ tay: ô vuông bo góc (màu chính khi bật) và chữ bên phải.</summary>
    public class DarkCheckBox : CheckBox
    {
        private const int BoxSize = 16;
        private const int TextGap = 8;

        public DarkCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            AutoSize = false;
            ForeColor = DarkTheme.TextSecondary;
        }

        /// <summary>Khi bật, ApplyAutoSize đặt lại chiều rộng vừa đúng chữ.</summary>
        public bool AutoSizeToText { get; set; }

        public void ApplyAutoSize()
        {
            if (!AutoSizeToText) return;
            Size text = TextRenderer.MeasureText(Text ?? "", Font);
            // Box, gap, text and 4 spare pixels: text measuring 60 gives 16 + 8 + 60 + 4 = 88.
            // Nothing reruns this on Text or Font changes, so callers call it again.
            Width = BoxSize + TextGap + text.Width + 4;
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            // Repaints on each change because the box drawing depends on Checked.
            Invalidate();
            base.OnCheckedChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var box = new Rectangle(0, (Height - BoxSize) / 2, BoxSize, BoxSize);
            using (GraphicsPath path = DarkTheme.RoundedPath(box, 4))
            {
                if (Checked)
                {
                    // A checked but disabled box is filled muted instead of primary.
                    using (var fill = new SolidBrush(Enabled ? DarkTheme.Primary : DarkTheme.TextMuted))
                        g.FillPath(fill, path);
                    using (var pen = new Pen(DarkTheme.TextOnAccent, 2f))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        // Tick points are fixed offsets inside a 16-pixel box, so they fit only
                        // the current BoxSize.
                        g.DrawLines(pen, new[]
                        {
                            new PointF(box.X + 4f, box.Y + 8.5f),
                            new PointF(box.X + 7f, box.Y + 11.5f),
                            new PointF(box.X + 12f, box.Y + 5f),
                        });
                    }
                }
                else
                {
                    using (var fill = new SolidBrush(DarkTheme.InputBg))
                    using (var pen = new Pen(DarkTheme.CardBorder, 1.5f))
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(pen, path);
                    }
                }
            }

            // Text starts after box and gap at x = 24; Math.Max keeps the width at zero when the
            // control is narrower than that.
            var textRect = new Rectangle(BoxSize + TextGap, 0, Math.Max(0, Width - BoxSize - TextGap), Height);
            TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? ForeColor : DarkTheme.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
