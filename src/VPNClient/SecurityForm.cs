/*
 * Shows a dark-themed dialog of four toggle switches whose states are read from and written to
 * AutoStartManager. The constructor only builds the card and the scrolling panel. BuildContent
 * runs when the form loads and lays out the switches, status line and close button, so text
 * properties set before the form is shown take effect. It places controls top to bottom using a
 * running y offset, then LoadStates sets each box while a suppression flag is raised, so loading
 * does not write values back. A user toggle goes through OnSwitchChanged, which saves that one
 * setting, refreshes the status line and raises SecuritySettingChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VPNClient
{
    internal sealed class SecurityForm : Form
    {
        /// <summary>
        /// Width in pixels of every row: the 560-pixel client width less the panel's 26-pixel left
        /// and right padding (560 - 52 = 508).
        /// </summary>
        private const int InnerWidth = 508;

        private readonly Panel scroll;
        private DarkCheckBox chkKillSwitch;
        private DarkCheckBox chkDnsLeak;
        private DarkCheckBox chkAutoReconnect;
        private DarkCheckBox chkAutoUpdate;
        private Label lblStatus;
        /// <summary>
        /// Set only while SetChecked assigns a value, so CheckedChanged handlers ignore changes
        /// made by code; being static, it is shared by all instances of the form.
        /// </summary>
        private static bool _suppressEvents;

        /// <summary>
        /// Caption strings read by BuildContent; changing them after the form has loaded has no
        /// effect until BuildContent is called again.
        /// </summary>
        public string TitleText { get; set; } = "SECURITY";
        public string KillSwitchText { get; set; } = "Kill Switch";
        public string KillSwitchDesc { get; set; } = "";
        public string DnsLeakText { get; set; } = "DNS Leak Protection";
        public string DnsLeakDesc { get; set; } = "";
        public string AutoReconnectText { get; set; } = "Automatic Reconnection";
        public string AutoReconnectDesc { get; set; } = "";
        public string AutoUpdateText { get; set; } = "Automatic App Updates";
        public string AutoUpdateDesc { get; set; } = "";
        public string CloseText { get; set; } = "Close";
        /// <summary>
        /// Shown when no switch is on; otherwise UpdateStatus replaces it with the list of active
        /// features.
        /// </summary>
        public string StatusText { get; set; } = "";

        /// <summary>
        /// Raised after a user toggle has been saved; exceptions thrown by subscribers are
        /// swallowed.
        /// </summary>
        public event EventHandler SecuritySettingChanged;

        public SecurityForm()
        {
            Text = "Security";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = DarkTheme.AppBg;
            ClientSize = new Size(560, 560);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            KeyPreview = true;

            var card = new DarkCard
            {
                Radius = 16,
                FillColor = DarkTheme.CardBg,
                BorderColor = DarkTheme.CardBorder,
                Dock = DockStyle.Fill
            };
            Controls.Add(card);

            // All content lives in this panel, which scrolls vertically once AutoScrollMinSize,
            // set in BuildContent, exceeds the visible area.
            scroll = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                AutoScroll = true,
                Padding = new Padding(26, 22, 26, 22)
            };
            card.Controls.Add(scroll);

            // Deferred to Load so callers can set the text properties after construction but
            // before showing the form.
            Load += (s, e) => BuildContent();
        }

        /// <summary>
        /// Rebuilds all content from scratch. Clearing the panel first means a second call replaces
        /// the earlier controls and reassigns the checkbox fields rather than adding duplicates;
        /// layout is suspended so the many additions cause a single layout pass.
        /// </summary>
        public void BuildContent()
        {
            scroll.SuspendLayout();
            scroll.Controls.Clear();

            // Running vertical offset; each block advances it by its own height plus spacing, e.g.
            // the 24-pixel title advances it by 30, leaving a 6-pixel gap.
            int y = 0;
            var title = MakeLabel(TitleText, 13F, FontStyle.Bold, DarkTheme.TextPrimary, InnerWidth, 24);
            title.Location = new Point(0, y);
            scroll.Controls.Add(title);
            y += 30;

            var rule = new Panel
            {
                BackColor = DarkTheme.CardBorder,
                Height = 1,
                Width = InnerWidth,
                Location = new Point(0, y)
            };
            scroll.Controls.Add(rule);
            // Advancing 18 past the 1-pixel rule leaves 17 pixels of space below it.
            y += 18;

            // Each field is passed by ref so AddSwitch can store the box it creates; the return
            // value is the y where the next row starts.
            y = AddSwitch(scroll, ref chkKillSwitch, KillSwitchText, KillSwitchDesc, InnerWidth, y);
            y = AddSwitch(scroll, ref chkDnsLeak, DnsLeakText, DnsLeakDesc, InnerWidth, y);
            y = AddSwitch(scroll, ref chkAutoReconnect, AutoReconnectText, AutoReconnectDesc, InnerWidth, y);
            y = AddSwitch(scroll, ref chkAutoUpdate, AutoUpdateText, AutoUpdateDesc, InnerWidth, y);

            // Starts empty; the LoadStates call at the end of BuildContent fills it through
            // UpdateStatus.
            lblStatus = MakeLabel("", 8.5F, FontStyle.Regular, DarkTheme.TextMuted, InnerWidth, 16);
            lblStatus.Location = new Point(0, y);
            scroll.Controls.Add(lblStatus);
            y += 24;

            // x = 396 right-aligns the 112-pixel button within the 508-pixel row (396 + 112 =
            // 508).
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
                Location = new Point(396, y),
                Cursor = Cursors.Hand
            };
            close.Click += (s, e) => Close();
            scroll.Controls.Add(close);
            y += 42;

            // Total content height plus a 10-pixel margin; a width of 0 means horizontal scrolling
            // is never forced.
            scroll.AutoScrollMinSize = new Size(0, y + 10);
            scroll.ResumeLayout();
            // Must run after the boxes and lblStatus exist, because SetChecked skips null boxes
            // and UpdateStatus returns early without the label.
            LoadStates();
        }

        /// <summary>
        /// Adds a bold checkbox with its wrapped description indented 26 pixels below it and
        /// returns the next free y. The row height is 22 for the box, plus the measured description
        /// height, plus 10 of spacing; for an empty description that is 22 + 18 + 10 = 50.
        /// </summary>
        private int AddSwitch(Control parent, ref DarkCheckBox box, string caption, string description, int width, int y)
        {
            var checkBox = new DarkCheckBox
            {
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = DarkTheme.TextPrimary,
                AutoSizeToText = true,
                Size = new Size(280, 22),
                Cursor = Cursors.Hand
            };
            checkBox.Text = caption;
            checkBox.ApplyAutoSize();
            checkBox.Location = new Point(0, y);
            parent.Controls.Add(checkBox);

            // The description width excludes the 26-pixel indent so its right edge lines up with
            // the full row width.
            int descHeight = MeasureParagraphHeight(description, width - 26, 8.5F);
            var descLabel = MakeDescription(description, width - 26, descHeight);
            descLabel.Location = new Point(26, y + 22);
            parent.Controls.Add(descLabel);

            // The closure captures this particular box, so the handler can tell by reference which
            // switch fired.
            checkBox.CheckedChanged += (s, e) => OnSwitchChanged(checkBox);
            box = checkBox;
            return y + 22 + descHeight + 10;
        }

        /// <summary>
        /// Reads the stored value of each setting; SetChecked keeps these assignments from
        /// triggering writes.
        /// </summary>
        private void LoadStates()
        {
            SetChecked(chkKillSwitch, AutoStartManager.IsKillSwitchEnabled());
            SetChecked(chkDnsLeak, AutoStartManager.IsDnsLeakProtectionEnabled());
            SetChecked(chkAutoReconnect, AutoStartManager.IsAutoReconnectEnabled());
            SetChecked(chkAutoUpdate, AutoStartManager.IsAutoUpdateEnabled());
            UpdateStatus();
        }

        /// <summary>
        /// The finally block clears the flag even if setting Checked throws; otherwise every later
        /// user toggle would be ignored.
        /// </summary>
        private static void SetChecked(DarkCheckBox box, bool value)
        {
            if (box == null) return;
            _suppressEvents = true;
            try { box.Checked = value; }
            finally { _suppressEvents = false; }
        }

        /// <summary>
        /// Dispatches on object identity to the matching AutoStartManager setter; a box that
        /// matches none of the four fields saves nothing but still refreshes the status line and
        /// raises the event.
        /// </summary>
        private void OnSwitchChanged(DarkCheckBox box)
        {
            if (box == null || _suppressEvents) return;
            if (ReferenceEquals(box, chkKillSwitch))
                AutoStartManager.SetKillSwitchEnabled(box.Checked);
            else if (ReferenceEquals(box, chkDnsLeak))
                AutoStartManager.SetDnsLeakProtectionEnabled(box.Checked);
            else if (ReferenceEquals(box, chkAutoReconnect))
                AutoStartManager.SetAutoReconnectEnabled(box.Checked);
            else if (ReferenceEquals(box, chkAutoUpdate))
                AutoStartManager.SetAutoUpdateEnabled(box.Checked);

            UpdateStatus();
            var handler = SecuritySettingChanged;
            if (handler != null)
            {
                // Subscriber exceptions are discarded so a failing listener cannot interrupt a
                // toggle that has already been saved.
                try { handler(this, EventArgs.Empty); }
                catch { }
            }
        }

        /// <summary>
        /// Lists the enabled features in a fixed order joined by a spaced bullet, e.g. Kill Switch
        /// and Auto Update on gives "Kill Switch  •  Auto Update"; these names are fixed here
        /// rather than taken from the caption properties.
        /// </summary>
        private void UpdateStatus()
        {
            if (lblStatus == null) return;
            var active = new List<string>();
            if (chkKillSwitch != null && chkKillSwitch.Checked) active.Add("Kill Switch");
            if (chkDnsLeak != null && chkDnsLeak.Checked) active.Add("DNS Leak Protection");
            if (chkAutoReconnect != null && chkAutoReconnect.Checked) active.Add("Auto Reconnect");
            if (chkAutoUpdate != null && chkAutoUpdate.Checked) active.Add("Auto Update");
            lblStatus.Text = active.Count == 0 ? StatusText : string.Join("  •  ", active.ToArray());
        }

        /// <summary>
        /// Builds a fixed-size label; its text is mnemonic-escaped so an ampersand in a caption is
        /// shown literally instead of underlining the next character.
        /// </summary>
        private static Label MakeLabel(string text, float size, FontStyle style, Color color, int width, int height)
        {
            return new Label
            {
                UseCompatibleTextRendering = false,
                Text = EscapeMnemonic(text),
                Font = new Font("Segoe UI", size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(width, height),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static TextBox MakeParagraph(string text, int width, int height)
        {
            var tb = new TextBox
            {
                Text = text ?? "",
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = DarkTheme.InnerBg,
                ForeColor = DarkTheme.TextSecondary,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ScrollBars = ScrollBars.None,
                TabStop = false,
                Size = new Size(width, Math.Max(height, 18))
            };
            return tb;
        }

        /// <summary>
        /// Like MakeLabel but top-aligned for multi-line text; the height has a floor of 18 so an
        /// empty description still reserves one line.
        /// </summary>
        private static Label MakeDescription(string text, int width, int height)
        {
            return new Label
            {
                UseCompatibleTextRendering = false,
                Text = EscapeMnemonic(text),
                ForeColor = DarkTheme.TextSecondary,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                AutoSize = false,
                Size = new Size(width, Math.Max(height, 18)),
                TextAlign = ContentAlignment.TopLeft
            };
        }

        /// <summary>
        /// Measures wrapped text height at the given width using the Graphics of a throwaway 1×1
        /// bitmap, so it works before any control is shown, and adds 6 pixels of padding. NoPrefix
        /// measures ampersands literally, matching how the escaped label displays them. Empty text
        /// returns 18, and any failure while measuring falls back to a fixed 36.
        /// </summary>
        private static int MeasureParagraphHeight(string text, int width, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return 18;
            try
            {
                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe))
                using (var font = new Font("Segoe UI", fontSize, FontStyle.Regular))
                {
                    Size size = TextRenderer.MeasureText(
                        g,
                        text,
                        font,
                        new Size(width, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                    return size.Height + 6;
                }
            }
            catch { return 36; }
        }

        /// <summary>
        /// Doubles each ampersand, e.g. "A &amp; B" becomes "A &amp;&amp; B", which a Label renders
        /// as "A &amp; B"; null becomes an empty string.
        /// </summary>
        private static string EscapeMnemonic(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return text.Replace("&", "&&");
        }

        /// <summary>
        /// Escape closes the dialog whichever control has focus; returning true marks the key as
        /// handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
