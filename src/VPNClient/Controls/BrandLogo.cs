/*
 * Shows a brand image loaded from disk, or one line of fallback text when no image is loaded.
 * Setting ImagePath or DarkTextRecolor reloads the file. LoadImage copies it into a private 32-bit
 * ARGB bitmap and can turn its dark pixels into the recolor color. OnPaint then scales that bitmap
 * to fit, keeping its aspect ratio. The recolor color also tints the fallback text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Logo thương hiệu: ảnh ImagePath (tương đối theo thư mục chương trình) nếu có,
    /// nếu không thì vẽ FallbackText. DarkTextRecolor tô lại phần chữ tối của ảnh
    /// để đọc được trên nền tối.
    /// </summary>
    public class BrandLogo : Control
    {
        private string _imagePath = "";
        private string _fallbackText = "";
        private Color _recolor = Color.Empty;
        private Image _image;

        public BrandLogo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            ForeColor = DarkTheme.TextPrimary;
        }

        public string ImagePath { get { return _imagePath; } set { _imagePath = value ?? ""; LoadImage(); } }
        public string FallbackText { get { return _fallbackText; } set { _fallbackText = value ?? ""; Invalidate(); } }
        public Color DarkTextRecolor { get { return _recolor; } set { _recolor = value; LoadImage(); } }

        private void LoadImage()
        {
            // The old bitmap is released first, so a missing file or failed load leaves no image
            // and OnPaint draws the text instead.
            if (_image != null) { _image.Dispose(); _image = null; }
            try
            {
                string path = _imagePath;
                // Relative paths resolve against the program's base directory; an empty path loads
                // nothing.
                if (path.Length > 0 && !Path.IsPathRooted(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                if (path.Length > 0 && File.Exists(path))
                {
                    // Đọc qua bộ nhớ để không giữ khóa file ảnh.
                    using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                    using (var src = Image.FromStream(ms))
                    {
                        // Drawing into a new 32bpp ARGB bitmap gives Recolor the four-byte BGRA
                        // layout it walks and lets the stream be closed, since a GDI+ image made
                        // from a stream needs that stream kept open.
                        var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
                        if (!_recolor.IsEmpty) Recolor(bmp, _recolor);
                        _image = bmp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read and decode errors are only logged; the control carries on with the fallback
                // text.
                AppLog.Warning("UI", "Không đọc được logo " + _imagePath + ": " + ex.Message);
            }
            Invalidate();
        }

        /// <summary>Điểm ảnh tối (chữ đen của wordmark) đổi sang màu cho trước, giữ nguyên độ trong.</summary>
        private static void Recolor(Bitmap bmp, Color color)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // The locked pixels are copied into a managed array, edited, and copied back
                // before UnlockBits runs in finally.
                int count = Math.Abs(data.Stride) * bmp.Height;
                var px = new byte[count];
                Marshal.Copy(data.Scan0, px, 0, count);
                for (int i = 0; i + 3 < count; i += 4)
                {
                    // BGRA
                    if (px[i + 3] == 0) continue;
                    // A pixel is dark when its brightest channel is below 90: (40, 40, 40) is
                    // replaced, (200, 30, 30) is kept; alpha is never written.
                    int max = Math.Max(px[i], Math.Max(px[i + 1], px[i + 2]));
                    if (max >= 90) continue;
                    px[i] = color.B;
                    px[i + 1] = color.G;
                    px[i + 2] = color.R;
                }
                Marshal.Copy(px, 0, data.Scan0, count);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            if (_image != null)
            {
                // Vừa khung, giữ tỉ lệ, canh trái giữa.
                float scale = Math.Min((float)Width / _image.Width, (float)Height / _image.Height);
                // Scale is the smaller ratio, so the whole image fits: 400×200 in a 200×50 control
                // gets 0.25 and is drawn 100×50 at the left edge; small images are enlarged the
                // same way.
                float w = _image.Width * scale, h = _image.Height * scale;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_image, 0, (Height - h) / 2f, w, h);
                return;
            }
            // With no loaded image, the fallback text is drawn on one left-aligned, vertically
            // centred line.
            TextRenderer.DrawText(g, _fallbackText, Font, ClientRectangle,
                _recolor.IsEmpty ? ForeColor : _recolor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _image != null) { _image.Dispose(); _image = null; }
            base.Dispose(disposing);
        }
    }
}
