/*
 * Row of equal-width segments inside a rounded track, with one segment selected. Every selection
 * change goes through the SelectedIndex setter, which raises SegmentChanged only for a new valid
 * index. A mouse press picks the segment under the pointer unless its tag is locked. Locks are
 * kept by tag in a separate list, so they survive SetItems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// Công tắc nhiều đoạn (ví dụ VLESS | WIREGUARD). Đoạn bị khóa không chọn được bằng chuột;
    /// SegmentChanged chỉ phát ra khi lựa chọn thực sự đổi.
    /// </summary>
    public class SegmentedToggle : Control
    {
        public sealed class SegmentItem
        {
            public string Text { get; set; } = "";
            public object Tag { get; set; }
        }

        private readonly List<SegmentItem> _items = new List<SegmentItem>();
        /// <summary>
        /// Tags are compared with Equals, so equal boxed values match; a locked tag that no current
        /// segment carries has no effect until one does.
        /// </summary>
        private readonly List<object> _lockedTags = new List<object>();
        private int _selectedIndex = -1;

        public event EventHandler SegmentChanged;

        public SegmentedToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        }

        /// <summary>Thay danh sách đoạn; chọn đoạn đầu tiên (không phát sự kiện).</summary>
        public void SetItems(IEnumerable<SegmentItem> items)
        {
            _items.Clear();
            if (items != null) _items.AddRange(items);
            // Selection resets to the first segment even if it is locked, and no event fires.
            _selectedIndex = _items.Count > 0 ? 0 : -1;
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // Out-of-range or unchanged values are ignored; an index set from code still
                // raises SegmentChanged and can select a locked segment, since only mouse input
                // checks locks.
                if (value < 0 || value >= _items.Count || value == _selectedIndex) return;
                _selectedIndex = value;
                Invalidate();
                SegmentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedTag =>
            _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex].Tag : null;

        public void SetSegmentLocked(object tag, bool locked)
        {
            int at = _lockedTags.FindIndex(t => Equals(t, tag));
            // Adding is skipped when the tag is already present, so each tag is listed once.
            if (locked && at < 0) _lockedTags.Add(tag);
            else if (!locked && at >= 0) _lockedTags.RemoveAt(at);
            Invalidate();
        }

        private bool IsLocked(int index)
        {
            object tag = _items[index].Tag;
            return _lockedTags.Exists(t => Equals(t, tag));
        }

        private Rectangle SegmentBounds(int index)
        {
            // Segments share the width left after 4-pixel padding on each side: Width 208 with two
            // items gives 100 each, at x = 4 and 104. An integer-division remainder stays empty at
            // the right, and Math.Max avoids dividing by zero with no items.
            int w = (Width - 8) / Math.Max(1, _items.Count);
            return new Rectangle(4 + index * w, 4, w, Height - 8);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < _items.Count; i++)
            {
                if (!SegmentBounds(i).Contains(e.Location)) continue;
                // The first segment containing the point decides; a locked one ignores the press,
                // and points in the padding select nothing. Selection happens on press, not
                // release.
                if (!IsLocked(i)) SelectedIndex = i;
                return;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            DarkTheme.FillRounded(g, r, 10, DarkTheme.InputBg, DarkTheme.CardBorder);

            for (int i = 0; i < _items.Count; i++)
            {
                Rectangle seg = SegmentBounds(i);
                bool selected = i == _selectedIndex;
                bool locked = IsLocked(i);
                // A selected but locked segment is filled with the softer primary color.
                if (selected)
                {
                    using (GraphicsPath path = DarkTheme.RoundedPath(seg, 8))
                    using (var fill = new SolidBrush(locked ? DarkTheme.PrimarySoft : DarkTheme.Primary))
                        g.FillPath(fill, path);
                }
                Color fore = selected ? DarkTheme.TextOnAccent : locked ? DarkTheme.TextMuted : DarkTheme.TextSecondary;
                TextRenderer.DrawText(g, _items[i].Text, Font, seg, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }
}
