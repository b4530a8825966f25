/*
 * Draws a traffic chart with two tabs in its top-right corner. One tab plots download and upload
 * speed over the last MaxSamples samples, and the other shows the connected time as hh:mm:ss.
 * Callers push samples with AddSample, reset with ClearSamples and set Duration, and each of these
 * repaints. OnMouseDown switches tabs through _durationTab. OnPaint lays out the title, tabs, plot
 * area and legend from the current size, scales both series against one shared maximum and hands
 * each series to DrawSeries. The label text properties do not repaint when they are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Biểu đồ lưu lượng với hai tab: "Lưu lượng" (đường tải xuống / tải lên trong cửa sổ
    /// MaxSamples mẫu gần nhất, mỗi tick của speedTimer một mẫu) và "Thời gian" (thời gian đã kết nối).
    /// </summary>
    public class TrafficChartControl : Control
    {
        /// <summary>
        /// This is the number of samples kept per series. It also fixes the horizontal spacing, so
        /// a full window spans the plot's width.
        /// </summary>
        internal const int MaxSamples = 60;

        /// <summary>
        /// The two lists are added to and trimmed together, so they keep the same count and one
        /// index means the same tick in both.
        /// </summary>
        internal readonly List<double> DownloadSamples = new List<double>();
        internal readonly List<double> UploadSamples = new List<double>();
        private TimeSpan _duration;
        /// <summary>
        /// False shows the traffic tab and true shows the duration tab; only OnMouseDown changes
        /// it.
        /// </summary>
        private bool _durationTab;

        private readonly Font _titleFont = new Font("Segoe UI", 10F, FontStyle.Bold);
        private readonly Font _smallFont = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        private readonly Font _bigFont = new Font("Consolas", 26F, FontStyle.Bold);

        public TrafficChartControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public string ChartTitle { get; set; } = "";
        public string DurationLabel { get; set; } = "";
        public string DownloadLabel { get; set; } = "";
        public string UploadLabel { get; set; } = "";
        public string NoDataLabel { get; set; } = "";
        public string TrafficTabLabel { get; set; } = "";
        public string DurationTabLabel { get; set; } = "";

        /// <summary>Thời gian đã kết nối, hiện ở tab "Thời gian".</summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            // The traffic tab never draws the duration, so a repaint is only needed while the
            // duration tab is showing.
            set { _duration = value; if (_durationTab) Invalidate(); }
        }

        /// <summary>Thêm một mẫu tốc độ (Mbps); mẫu cũ nhất bị bỏ khi vượt MaxSamples.</summary>
        public void AddSample(double downloadMbps, double uploadMbps)
        {
            // Negative readings are clamped to zero so a line never drops below the plot's
            // baseline.
            DownloadSamples.Add(Math.Max(0, downloadMbps));
            UploadSamples.Add(Math.Max(0, uploadMbps));
            // Each call adds only one sample, so dropping the single oldest keeps at most
            // MaxSamples; for example, the 61st sample removes index 0 from both lists.
            if (DownloadSamples.Count > MaxSamples)
            {
                DownloadSamples.RemoveAt(0);
                UploadSamples.RemoveAt(0);
            }
            Invalidate();
        }

        /// <summary>Xóa các mẫu (phiên kết nối mới / đã ngắt).</summary>
        public void ClearSamples()
        {
            DownloadSamples.Clear();
            UploadSamples.Clear();
            // The field is reset directly, without the Duration setter, and the single Invalidate
            // below repaints whichever tab is showing.
            _duration = TimeSpan.Zero;
            Invalidate();
        }

        private Rectangle TabBounds(int index)
        {
            const int w = 84;
            // Tabs are 84 pixels wide with a 4-pixel gap and end 8 pixels from the right edge.
            // Index 0 starts at Width-184 and index 1 at Width-96; for example, a width of 400
            // puts them at x 216 and 304.
            return new Rectangle(Width - 8 - (2 - index) * (w + 4), 6, w, 24);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click outside both tabs changes nothing, and a click on the tab already showing
            // only repaints.
            if (TabBounds(0).Contains(e.Location)) { _durationTab = false; Invalidate(); }
            else if (TabBounds(1).Contains(e.Location)) { _durationTab = true; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Below this size the layout rectangles would be empty or negative, so only the
            // background is painted.
            if (Width < 40 || Height < 60) return;

            var left = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            var center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, ChartTitle, _titleFont, new Rectangle(4, 6, Width / 2, 24), DarkTheme.TextPrimary, left);

            string[] tabs = { TrafficTabLabel, DurationTabLabel };
            for (int i = 0; i < 2; i++)
            {
                Rectangle tab = TabBounds(i);
                // Tab 0 is highlighted while _durationTab is false, and tab 1 while it is true.
                bool active = (i == 1) == _durationTab;
                using (GraphicsPath path = DarkTheme.RoundedPath(tab, 8))
                using (var fill = new SolidBrush(active ? DarkTheme.Primary : DarkTheme.CardBgAlt))
                    g.FillPath(fill, path);
                TextRenderer.DrawText(g, tabs[i], _smallFont, tab, active ? DarkTheme.TextOnAccent : DarkTheme.TextSecondary, center);
            }

            // The plot starts below the tab row at y 40 and leaves 26 pixels at the bottom for the
            // legend row at Height-22.
            var plot = new Rectangle(4, 40, Width - 12, Height - 66);
            using (GraphicsPath path = DarkTheme.RoundedPath(plot, 10))
            using (var fill = new SolidBrush(DarkTheme.InnerBg))
                g.FillPath(fill, path);

            if (_durationTab)
            {
                var top = new Rectangle(plot.X, plot.Y + 10, plot.Width, 22);
                TextRenderer.DrawText(g, DurationLabel, _smallFont, top, DarkTheme.TextMuted, center);
                // Hours are taken from TotalHours so they keep counting past a day instead of
                // wrapping; for example, 26 h 5 min 3 s shows as 26:05:03.
                string hhmmss = string.Format("{0:00}:{1:00}:{2:00}", (int)_duration.TotalHours, _duration.Minutes, _duration.Seconds);
                TextRenderer.DrawText(g, hhmmss, _bigFont, plot, DarkTheme.Primary, center);
                // Returning here skips the legend, so the duration tab shows only its label and
                // the time.
                return;
            }

            if (DownloadSamples.Count == 0)
            {
                TextRenderer.DrawText(g, NoDataLabel, _smallFont, plot, DarkTheme.TextMuted, center);
            }
            else
            {
                // Starting at 1 keeps the scale at 1 Mbps or more, so all-zero samples draw flat
                // along the bottom rather than dividing by zero. The 15 percent headroom keeps the
                // peak below the top edge; for example, a peak of 20 gives a scale of 23.0 Mbps.
                double max = 1;
                foreach (double v in DownloadSamples) max = Math.Max(max, v);
                foreach (double v in UploadSamples) max = Math.Max(max, v);
                max *= 1.15;

                using (var grid = new Pen(Color.FromArgb(30, 41, 59)))
                {
                    // This draws three grid lines, at one, two and three quarters of the plot's
                    // height.
                    for (int i = 1; i < 4; i++)
                    {
                        int y = plot.Y + plot.Height * i / 4;
                        g.DrawLine(grid, plot.X + 8, y, plot.Right - 8, y);
                    }
                }
                // The label shows the top of the scale, including the headroom, not the peak
                // sample.
                TextRenderer.DrawText(g, max.ToString("0.0") + " Mbps", _smallFont,
                    new Rectangle(plot.X + 8, plot.Y + 2, 120, 18), DarkTheme.TextMuted, left);
                // Upload is drawn first, so the download fill and line lie on top where the two
                // overlap.
                DrawSeries(g, plot, UploadSamples, max, DarkTheme.Warning);
                DrawSeries(g, plot, DownloadSamples, max, DarkTheme.Success);
            }

            // Chú thích: chấm màu + nhãn + giá trị mới nhất
            int ly = Height - 22;
            // Each legend entry shows the newest sample with two decimals, or only the label when
            // there are no samples yet.
            string down = DownloadLabel + (DownloadSamples.Count > 0 ? ": " + DownloadSamples[DownloadSamples.Count - 1].ToString("0.00") : "");
            string up = UploadLabel + (UploadSamples.Count > 0 ? ": " + UploadSamples[UploadSamples.Count - 1].ToString("0.00") : "");
            DrawLegend(g, 8, ly, DarkTheme.Success, down, left);
            // The upload entry starts at least 180 pixels to the right of the download entry, or a
            // third of the width on wider controls.
            DrawLegend(g, 8 + Math.Max(180, Width / 3), ly, DarkTheme.Warning, up, left);
        }

        private void DrawLegend(Graphics g, int x, int y, Color color, string text, TextFormatFlags flags)
        {
            using (var dot = new SolidBrush(color))
                g.FillEllipse(dot, x, y + 6, 8, 8);
            // The text box is a third of the control's width less 20 pixels, clamped to zero on
            // narrow controls.
            TextRenderer.DrawText(g, text, _smallFont, new Rectangle(x + 14, y, Math.Max(0, Width / 3 - 20), 20), DarkTheme.TextSecondary, flags);
        }

        private static void DrawSeries(Graphics g, Rectangle plot, List<double> samples, double max, Color color)
        {
            int n = samples.Count;
            // The array always holds at least two points, which AddLines and DrawLines need; a
            // single sample gets its second point made below.
            var pts = new PointF[Math.Max(n, 2)];
            // The step comes from MaxSamples, not from the current count, so spacing stays fixed
            // and a partial window grows leftward from the right edge. For example, a plot 400
            // pixels wide gives (400-16)/59, about 6.5 pixels.
            float step = (plot.Width - 16f) / (MaxSamples - 1);
            // Mẫu mới nhất sát mép phải
            float x0 = plot.Right - 8 - (n - 1) * step;
            for (int i = 0; i < n; i++)
                pts[i] = new PointF(x0 + i * step, (float)(plot.Bottom - 6 - samples[i] / max * (plot.Height - 12)));
            // A lone sample becomes a flat segment one step long that ends at that sample.
            if (n == 1) pts[1] = new PointF(pts[0].X - step, pts[0].Y);

            using (var fillPath = new GraphicsPath())
            {
                fillPath.AddLines(pts);
                // Running from the last point down to the baseline and back under the first point
                // closes the shape under the curve for the fill.
                fillPath.AddLine(pts[pts.Length - 1].X, plot.Bottom - 6, pts[0].X, plot.Bottom - 6);
                fillPath.CloseFigure();
                // An alpha of 40 keeps the fill faint, so the other series stays visible through
                // it.
                using (var area = new SolidBrush(Color.FromArgb(40, color)))
                    g.FillPath(area, fillPath);
            }
            using (var pen = new Pen(color, 2f))
            {
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, pts);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _titleFont.Dispose(); _smallFont.Dispose(); _bigFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
