using System;
using System.Drawing;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Apply modern light Windows 11 style theme to all WinForms controls.
    /// - Background: #f5f7fa (light gray-blue)
    /// - Panel: #ffffff
    /// - Text primary: #1e1e1e
    /// - Text secondary: #5a5a5a
    /// - Accent: #007acc (blue)
    /// - Danger: #dc3545 (red, for Disconnect)
    /// - Success: #28a745 (green, for Reset/Support/About buttons)
    /// </summary>
    public static class ThemeHelper
    {
        // Color palette - Windows 11 modern light
        private static readonly Color BgForm        = Color.FromArgb(245, 247, 250);  // #f5f7fa
        private static readonly Color BgPanel       = Color.White;                    // #ffffff
        private static readonly Color Accent        = Color.FromArgb(0, 122, 204);    // #007acc
        private static readonly Color AccentDanger  = Color.FromArgb(220, 53, 69);    // #dc3545
        private static readonly Color AccentSuccess = Color.FromArgb(40, 167, 69);    // #28a745
        private static readonly Color TextPrimary   = Color.FromArgb(30, 30, 30);     // #1e1e1e
        private static readonly Color TextSecondary = Color.FromArgb(90, 90, 90);     // #5a5a5a

        /// <summary>
        /// Apply theme to single Form or UserControl (and all child controls).
        /// </summary>
        public static void ApplyModernLight(Control root)
        {
            if (root == null) return;

            // Only the root gets the form gray. It never goes through the type checks below, so a
            // Panel passed as root stays gray rather than white.
            root.BackColor = BgForm;
            ApplyRecursive(root);
        }
        private static void ApplyRecursive(Control control)
        {
            foreach (Control c in control.Controls)
            {
                // Subclasses of Panel, such as FlowLayoutPanel, also match here and turn white.
                if (c is GroupBox || c is Panel)
                {
                    // Containers → white background
                    c.BackColor = BgPanel;
                    c.ForeColor = TextPrimary;
                }
                else if (c is Label)
                {
                    c.ForeColor = TextSecondary;
                }
                else if (c is TextBox tb)
                {
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    tb.BackColor   = Color.White;
                    tb.ForeColor   = TextPrimary;
                }
                else if (c is ComboBox cb)
                {
                    cb.FlatStyle = FlatStyle.Flat;
                    cb.BackColor = Color.White;
                    cb.ForeColor = TextPrimary;
                }
                else if (c is Button btn)
                {
                    StyleButton(btn);
                }

                // Children are styled before their own descendants, so nested containers are
                // reached at every depth.
                if (c.HasChildren)
                    ApplyRecursive(c);
            }
        }

        private static void StyleButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            // BorderSize only takes effect while FlatStyle is Flat, so it is set after it.
            btn.FlatAppearance.BorderSize = 0;
            btn.ForeColor = Color.White;

            // A null Text becomes empty, which matches no keyword and falls through to the default
            // blue. Lowercasing makes the matching case-insensitive.
            string text = btn.Text?.ToLowerInvariant() ?? "";

            // Determine button color by role
            if (text.Contains("ngắt") || text.Contains("disconnect") || text.Contains("logout") || text.Contains("đăng xuất"))
            {
                // The danger check must come first because "disconnect" contains "connect" and
                // "ngắt kết nối" contains "kết nối". Moving it lower would paint Disconnect
                // buttons blue.
                btn.BackColor = AccentDanger;
            }
            else if (text.Contains("kết nối") || text.Contains("connect"))
            {
                btn.BackColor = Accent;
            }
            else if (text.Contains("reset") || text.Contains("hỗ trợ") || text.Contains("support") || text.Contains("about"))
            {
                btn.BackColor = AccentSuccess;
            }
            else
            {
                // Default: accent blue
                btn.BackColor = Accent;
            }
        }
    }
}
