/*
 * Builds a fixed-size About dialog from public string properties, which OnLoad reads once, so they
 * must be set before the form is shown. BuildContent stacks labels in a scrolling panel on a
 * rounded card. It keeps a running y offset that AddText and AddRow each advance and return. The
 * window height then follows the stacked content up to a cap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Hộp thoại Giới thiệu: giới thiệu dịch vụ, thông tin hỗ trợ, trạng thái khởi động cùng Windows,
    /// phiên bản (kèm phiên bản core) và bản quyền. Các chữ do btnAbout_Click gán theo ngôn ngữ.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// Width of every text column; with Edge on both sides it fills the 520-pixel client width
        /// exactly (26 + 468 + 26).
        /// </summary>
        private const int InnerWidth = 468;
        private const int Edge = 26;
        private const string WebsiteValue = "https://lotustunnel.example";
        private const string EmailValue = "support@lotustunnel.example";
        private const string HotlineValue = "0900.000.000";

        /// <summary>
        /// Receives every generated control; its scroll range is set from the final y offset.
        /// </summary>
        private readonly Panel content;

        public string IntroTitle { get; set; } = "INTRODUCTION";
        public string IntroBody { get; set; } = "";
        public string SupportTitle { get; set; } = "INFORMATION & SUPPORT";
        public string WebsiteLabel { get; set; } = "Website";
        public string EmailLabel { get; set; } = "Email";
        public string HotlineLabel { get; set; } = "Hotline/Zalo";
        public string DeveloperLabel { get; set; } = "Developer";
        public string DeveloperName { get; set; } = "";
        public string CopyrightText { get; set; } = "";
        public string AutoStartText { get; set; } = "Auto Start";
        public string AutoStartOnText { get; set; } = "";
        public string AutoStartOffText { get; set; } = "";
        public string CloseText { get; set; } = "Close";
        public string VersionText { get; set; } = "";

        public AboutForm()
        {
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = DarkTheme.AppBg;
            ClientSize = new Size(520, 600);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            var card = new DarkCard
            {
                Radius = 16,
                FillColor = DarkTheme.CardBg,
                BorderColor = DarkTheme.CardBorder,
                Dock = DockStyle.Fill
            };
            Controls.Add(card);

            content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                AutoScroll = true
            };
            card.Controls.Add(content);

        }

        protected override void OnLoad(EventArgs e)
        {
            // Dựng nội dung (và chiều cao) trước khi Form canh giữa theo cửa sổ cha.
            BuildContent();
            base.OnLoad(e);
        }

        private void BuildContent()
        {
            content.SuspendLayout();
            // Clearing first makes a second call replace the earlier controls instead of stacking
            // a copy below them.
            content.Controls.Clear();
            int y = 22;

            // Each caller adds its gap after the returned y even when AddText skipped an empty
            // text, so an empty IntroBody still leaves 16 pixels.
            y = AddText(IntroTitle, 11F, FontStyle.Bold, DarkTheme.TextPrimary, y) + 6;
            y = AddText(IntroBody, 9F, FontStyle.Regular, DarkTheme.TextSecondary, y) + 16;

            y = AddText(SupportTitle, 11F, FontStyle.Bold, DarkTheme.TextPrimary, y) + 6;
            y = AddRow(WebsiteLabel, WebsiteValue, y);
            y = AddRow(EmailLabel, EmailValue, y);
            y = AddRow(HotlineLabel, HotlineValue, y);
            // Rows are never skipped, so a blank DeveloperName still takes its 24-pixel row.
            y = AddRow(DeveloperLabel, DeveloperName, y) + 12;

            // Read once while building, so the shown state does not follow later changes while the
            // dialog is open.
            bool autoStart = AutoStartManager.IsAutoStartEnabled();
            y = AddText(AutoStartText, 9.5F, FontStyle.Bold, DarkTheme.TextPrimary, y) + 2;
            y = AddText(autoStart ? AutoStartOnText : AutoStartOffText, 9F, FontStyle.Regular,
                autoStart ? DarkTheme.Success : DarkTheme.TextMuted, y) + 14;

            y = AddText(VersionText, 8.5F, FontStyle.Regular, DarkTheme.TextSecondary, y) + 4;
            y = AddText(CopyrightText, 8.5F, FontStyle.Regular, DarkTheme.TextMuted, y) + 14;

            // Right-aligned with the text column: x = 26 + 468 - 112 = 382, so its right edge
            // meets the labels' right edge at 494.
            var close = new DarkButton
            {
                Text = CloseText,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = DarkTheme.TextOnAccent,
                FillColor = DarkTheme.Primary,
                HoverFill = DarkTheme.PrimaryHover,
                PressFill = DarkTheme.PrimarySoft,
                BorderColor = DarkTheme.Primary,
                Size = new Size(112, 34),
                Location = new Point(Edge + InnerWidth - 112, y)
            };
            close.Click += (s, e) => Close();
            content.Controls.Add(close);
            // The same button for Enter and Escape makes either key close the dialog.
            AcceptButton = close;
            CancelButton = close;
            y += 34 + 22;

            // Zero width keeps horizontal scrolling off; the height lets the panel scroll when the
            // window is capped below the content.
            content.AutoScrollMinSize = new Size(0, y);
            content.ResumeLayout();
            // Content ending at y = 540 gives a 540-high client area, while y = 760 is capped at
            // 680 and the panel scrolls the rest.
            ClientSize = new Size(ClientSize.Width, Math.Min(y, 680));
        }

        /// <summary>Thêm một đoạn chữ xuống dòng theo chiều rộng; trả về y ngay dưới đoạn.</summary>
        private int AddText(string text, float size, FontStyle style, Color color, int y)
        {
            // Null or empty text adds no label and returns y unchanged.
            if (string.IsNullOrEmpty(text)) return y;
            var font = new Font("Segoe UI", size, style);
            // Wrapped height is measured at the fixed column width; NoPrefix here and UseMnemonic
            // on the label keep an ampersand, as in the default support title, shown literally.
            Size measured = TextRenderer.MeasureText(text, font, new Size(InnerWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            var label = new Label
            {
                Text = text,
                UseMnemonic = false,
                Font = font,
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(InnerWidth, measured.Height + 4),
                Location = new Point(Edge, y)
            };
            content.Controls.Add(label);
            // Label height is the measured height plus 4, so a 40-pixel measurement advances y by
            // 44.
            return y + label.Height;
        }

        /// <summary>
        /// Puts the caption in a 130-pixel column and the bold value in the remaining 338 pixels at
        /// a fixed 22-pixel height; nothing is measured, so long values are cut off instead of
        /// pushing rows down, and each row advances y by 24.
        /// </summary>
        private int AddRow(string caption, string value, int y)
        {
            var cap = new Label
            {
                Text = caption,
                UseMnemonic = false,
                ForeColor = DarkTheme.TextMuted,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(130, 22),
                Location = new Point(Edge, y)
            };
            var val = new Label
            {
                Text = value,
                UseMnemonic = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = DarkTheme.TextPrimary,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(InnerWidth - 130, 22),
                Location = new Point(Edge + 130, y)
            };
            content.Controls.Add(cap);
            content.Controls.Add(val);
            return y + 24;
        }
    }
}
