/*
 * Implements a selector that paints its own face and, when clicked or opened by keyboard, shows a
 * separate borderless, top-most form that lists grouped entries below or above it. The control
 * owns the entry list and the committed selection index. The popup works on a copied list with its
 * own highlight, hover and scroll state, and reports a pick back through an event, which the
 * control turns into a selection change and a SelectionChanged notification. Opening refreshes the
 * popup's items before positioning it, because placement depends on the height that refresh
 * computes. The popup records when it loses activation so the control can ignore the click that
 * caused it, and locking blocks every way of opening the list from this control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// A borderless, owner-drawn dark "selector" control.
    ///
    /// Implementation strategy:
    ///   * The visible control is a fixed-height Control that owner-draws
    ///     a rounded background + status indicator + selected server
    ///     name + optional status text, or — when <see cref="Locked"/> is
    ///     true — a non-interactive padlock icon in place of the chevron.
    ///   * When clicked (and not locked), a borderless item-list form is shown
    ///     BELOW the control. That form closes on selection, Escape, or
    ///     losing activation.
    /// </summary>
    internal sealed class DarkServerSelector : Control
    {
        // --------------------------------------------------------------
        // Public model
        // --------------------------------------------------------------
        public sealed class ServerEntry
        {
            public string Name { get; set; } = "";
            /// <summary>
            /// Optional second line; when it is empty, list rows draw the name alone, lower down in
            /// the row, instead of two lines.
            /// </summary>
            public string SubText { get; set; } = "";
            /// <summary>Object behind this entry.</summary>
            public object Payload { get; set; }
            /// <summary>
            /// Headers are group labels: they are drawn in the list, but every selection path skips
            /// them.
            /// </summary>
            public bool IsHeader { get; set; }
        }

        /// <summary>
        /// Owned list that the popup copies from; SetEntries replaces it as a whole.
        /// </summary>
        private readonly List<ServerEntry> _entries = new List<ServerEntry>();
        /// <summary>
        /// -1 means nothing is selected; otherwise it indexes a non-header entry, because
        /// SetEntries and SetSelectedIndex only store such indices.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Set by BeginSilentUpdate and cleared by EndSilentUpdate; it is a single flag, not a
        /// counter, so nested pairs end at the first EndSilentUpdate.
        /// </summary>
        private bool _suppressEvents;

        /// <summary>The Server object behind the selected entry, or null if none/none row.</summary>
        public object SelectedServer =>
            (_selectedIndex < 0 || _selectedIndex >= _entries.Count) ? null : _entries[_selectedIndex].Payload;

        /// <summary>Name of the selected entry, drawn on the trigger face.</summary>
        public string DisplayText =>
            _selectedIndex >= 0 && _selectedIndex < _entries.Count ? _entries[_selectedIndex].Name : "";
        /// <summary>
        /// Second line on the face under the name; empty when nothing is selected.
        /// </summary>
        public string DisplaySubText =>
            _selectedIndex >= 0 && _selectedIndex < _entries.Count ? _entries[_selectedIndex].SubText : "";

        /// <summary>true when no selectable (non-header) entry exists.</summary>
        public bool IsEmpty => !_entries.Any(e => !e.IsHeader);

        // --------------------------------------------------------------
        // Locked / padlock state
        // --------------------------------------------------------------
        private bool _locked;

        /// <summary>
        /// When true the selector becomes non-interactive: clicks, Space/Enter
        /// and nav keys are swallowed and the chevron is replaced with a
        /// padlock icon.
        /// </summary>
        public bool Locked
        {
            get { return _locked; }
            set
            {
                // Setting the same value again is a no-op, so the cursor change and repaint only
                // happen on a real change.
                if (_locked == value) return;
                _locked = value;
                Cursor = value ? Cursors.Default : Cursors.Hand;
                // Locking hides an open list; unlocking does not reopen it.
                if (value) CloseDropDown();
                Invalidate();
            }
        }

        /// <summary>Number of selectable (non-header) entries.</summary>
        public int UsableCount =>
            _entries.Count(e => !e.IsHeader);

        // --------------------------------------------------------------
        // Public methods
        // --------------------------------------------------------------
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Replace the full grouped entry list.  Preserves the currently selected
        /// server by Payload where possible, otherwise falls back to the first usable entry.
        /// </summary>
        public void SetEntries(IEnumerable<ServerEntry> entries)
        {
            // Ignored after disposal so late updates do not touch a disposed control or its popup.
            if (IsDisposed) return;
            // Captured before the list is cleared, because SelectedServer reads from the old list;
            // if the old Payload is also in the new list, that entry stays selected even at a
            // different index.
            object keep = SelectedServer;
            _entries.Clear();
            if (entries != null) _entries.AddRange(entries);

            // First pass picks the first non-header entry as the fallback: for [header, A, B] that
            // is index 1, and for a list of only headers it stays -1.
            _selectedIndex = -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].IsHeader) continue;
                _selectedIndex = i;
                break;
            }
            // Second pass overrides the fallback with the entry whose Payload matches by
            // object.Equals, so payload types with their own equality match by value;
            // SelectionChanged is not raised here even when the selected entry ends up different.
            if (keep != null)
            {
                for (int i = 0; i < _entries.Count; i++)
                {
                    if (_entries[i].IsHeader) continue;
                    if (Equals(_entries[i].Payload, keep))
                    {
                        _selectedIndex = i;
                        break;
                    }
                }
            }
            // An open list is rebuilt from the new entries; this also resets its hover and scroll
            // position.
            if (_popup != null && !_popup.IsDisposed && _popup.Visible)
            {
                try { _popup.RefreshItems(); } catch (Exception) { }
            }
            Invalidate();
        }

        /// <summary>Select the entry whose Payload is the supplied Server (raises SelectionChanged).</summary>
        public bool SelectByPayload(object payload)
        {
            // Returns true on a match even when that entry was already selected; in that case
            // SetSelectedIndex raises no event.
            if (payload == null) return false;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].IsHeader) continue;
                if (Equals(_entries[i].Payload, payload))
                {
                    SetSelectedIndex(i, raiseEvent: true);
                    return true;
                }
            }
            return false;
        }

        public void SelectByIndex(int index)
        {
            // Out-of-range and header indices are ignored without any signal to the caller.
            if (index < 0 || index >= _entries.Count) return;
            if (_entries[index].IsHeader) return;
            SetSelectedIndex(index, raiseEvent: true);
        }

        /// <summary>
        /// Funnel for selection changes: it validates, repaints the face, syncs an open popup's
        /// highlight and then notifies; selecting the current index again returns early, so no
        /// event fires for a non-change.
        /// </summary>
        private void SetSelectedIndex(int index, bool raiseEvent)
        {
            if (index < 0 || index >= _entries.Count) return;
            if (_entries[index].IsHeader) return;
            if (index == _selectedIndex) return;

            _selectedIndex = index;
            Invalidate();

            if (_popup != null && !_popup.IsDisposed && _popup.Visible)
            {
                try { _popup.SetHighlight(index); } catch (Exception) { }
            }

            // Exceptions from handlers are swallowed, so the keyboard or mouse handling that led
            // here still completes.
            if (raiseEvent && !_suppressEvents)
            {
                try { SelectionChanged?.Invoke(this, EventArgs.Empty); }
                catch (Exception) { }
            }
        }

        // --------------------------------------------------------------
        // Constructor
        // --------------------------------------------------------------
        public DarkServerSelector()
        {
            // ResizeRedraw repaints on every size change, since the text budget and widget
            // positions depend on Width.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            BackColor = DarkTheme.InputBg;
            ForeColor = DarkTheme.TextPrimary;
            Cursor = Cursors.Hand;
            TabStop = true;

            // Equals RowHeight, and OnPaint's text offsets (name at y 8, sub-text at y 26) are
            // laid out for this height.
            Height = 46;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Focus is taken before the lock check, so a locked selector still gets keyboard focus
            // on click.
            Focus();
            // Non-interactive while locked — the padlock icon is the only cue.
            if (_locked) return;
            // The click that deactivated (and so closed) the open list must not reopen it.
            if ((DateTime.UtcNow - _popupDeactivatedAt).TotalMilliseconds < 250) return;
            ToggleDropDown();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys and Space are claimed as input keys so they reach OnKeyDown instead of
            // being used for focus navigation.
            if (keyData == Keys.Down || keyData == Keys.Up || keyData == Keys.Space)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
            {
                if (_locked) { e.Handled = true; return; }
                // The first arrow press only opens the list; arrows while the list is open and
                // this control still has focus move the committed selection by one usable entry,
                // raising SelectionChanged at each step.
                int dir = e.KeyCode == Keys.Down ? +1 : -1;
                if (!IsDropDownOpen) ToggleDropDown();
                else MoveSelection(dir);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                if (_locked) { e.Handled = true; return; }
                ToggleDropDown();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && IsDropDownOpen)
            {
                // Escape is handled only when the list is open; otherwise it is left for the
                // container.
                CloseDropDown();
                e.Handled = true;
            }
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Defensive close — the popup also auto-closes on its own Deactivate.
            if (_popup != null && !_popup.IsDisposed && _popup.Visible &&
                !_popup.ContainsFocus && !ContainsFocus)
            {
                // Reached only when neither this control nor the popup holds focus, so focus
                // moving into the opened popup leaves it showing.
                CloseDropDown();
            }
        }

        private void MoveSelection(int dir)
        {
            if (_entries.Count == 0) return;
            // Starts from -1 when nothing is selected, so Down begins at index 0.
            int i = _selectedIndex;
            // Steps at most Count times, clamping at the ends instead of wrapping; for [header, A,
            // B] with A selected, Up lands on the header at index 0 on every step and the loop
            // ends with no change, while Down selects B.
            for (int iter = 0; iter < _entries.Count; iter++)
            {
                i += dir;
                if (i < 0) i = 0;
                if (i >= _entries.Count) i = _entries.Count - 1;
                if (!_entries[i].IsHeader) { SetSelectedIndex(i, raiseEvent: true); return; }
            }
        }

        // --------------------------------------------------------------
        // Drop-down (child form)
        // --------------------------------------------------------------
        private DropDownForm _popup;
        /// <summary>
        /// Time the popup last lost activation; OnMouseDown compares it against a 250 ms window.
        /// </summary>
        private DateTime _popupDeactivatedAt;

        /// <summary>
        /// Open means created and visible; closing only hides the popup, so one instance is reused
        /// across openings.
        /// </summary>
        internal bool IsDropDownOpen => _popup != null && _popup.Visible;

        internal void ToggleDropDown()
        {
            if (IsDropDownOpen) CloseDropDown();
            else ShowDropDown();
        }

        private void ShowDropDown()
        {
            // A handle is needed because positioning converts client points to screen coordinates.
            if (IsDisposed || !IsHandleCreated) return;
            // An empty list does not open, but a list of only headers does.
            if (_entries.Count == 0) return;
            try
            {
                if (_popup != null && _popup.IsDisposed) _popup = null;   // recover after dispose
                if (_popup == null)
                {
                    // The pick handler is attached once per popup instance, not on each opening,
                    // so a pick is delivered once.
                    _popup = new DropDownForm(this);
                    _popup.ItemPicked += Popup_ItemPicked;
                }
                // Refresh items (SetItems clears hover/scroll), THEN anchor below us.
                _popup.SetItems(_entries, _selectedIndex);
                // ShowAt reads the Height that SetItems just computed to decide whether the list
                // fits below or must open above.
                _popup.ShowAt(this);
            }
            catch (Exception)
            {
                // On failure the popup is unhooked and destroyed, so the next opening builds a
                // fresh one.
                try { if (_popup != null && !_popup.IsDisposed) { _popup.ItemPicked -= Popup_ItemPicked; _popup.Close(); _popup.Dispose(); } } catch { }
                _popup = null;
            }
        }

        internal void CloseDropDown()
        {
            // Hides rather than closes, keeping the instance and its subscription for reuse.
            try { if (_popup != null && !_popup.IsDisposed) _popup.Hide(); } catch { }
        }

        /// <summary>
        /// While silent, SetSelectedIndex still stores the index and repaints but skips
        /// SelectionChanged; EndSilentUpdate only repaints and raises nothing for changes made
        /// meanwhile.
        /// </summary>
        internal void BeginSilentUpdate() { _suppressEvents = true; }
        internal void EndSilentUpdate() { _suppressEvents = false; Invalidate(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The popup is a separate top-level form that is never added to Controls, so
                    // it is unhooked, closed and disposed here explicitly.
                    if (_popup != null && !_popup.IsDisposed)
                    {
                        _popup.ItemPicked -= Popup_ItemPicked;
                        _popup.Close();
                        _popup.Dispose();
                    }
                    _popup = null;
                }
                catch { }
            }
            base.Dispose(disposing);
        }
        private void Popup_ItemPicked(object sender, int index)
        {
            // Indices from the popup are rechecked against the current list, and headers are
            // rejected, before the selection changes.
            if (index < 0 || index >= _entries.Count) return;
            if (_entries[index].IsHeader) return;
            try { SetSelectedIndex(index, raiseEvent: true); }
            catch (Exception) { }
        }

        // --------------------------------------------------------------
        // Rendering — the visible trigger face.
        // --------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // One pixel smaller than the control so the border stroke on the right and bottom
            // edges stays visible; at the fixed height of 46 this rectangle is 45 tall.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            using (GraphicsPath pth = DarkTheme.RoundedPath(r, 10))
            using (SolidBrush bg = new SolidBrush(DarkTheme.InputBg))
            using (Pen border = new Pen(DarkTheme.CardBorder))
            {
                g.FillPath(bg, pth);
                g.DrawPath(border, pth);
            }

            // Left status indicator (dim when no usable server).
            int dot = 9;
            int dotX = 15;
            // Centres the dot vertically: (45 - 9) / 2 = 18 at the default height.
            int dotY = (r.Height - dot) / 2;
            // The colour reflects whether any selectable entry exists, not whether one is
            // selected.
            using (SolidBrush ci = new SolidBrush(!IsEmpty ? DarkTheme.Success : DarkTheme.TextMuted))
                g.FillEllipse(ci, dotX, dotY, dot, dot);

            // Text lives in the zone to the LEFT of the trigger widget (chevron
            // or padlock). Two lines if a sub-text exists; one line otherwise.
            using (Font nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            using (SolidBrush nameBrush = new SolidBrush(_locked ? DarkTheme.TextSecondary : DarkTheme.TextPrimary))
            {
                string t = IsEmpty ? "" : DisplayText;
                // Reserves 70 pixels for the dot area and trigger widget, plus 22 while the
                // padlock shows; a 300-wide control gives 299 - 70 = 229, or 207 when locked.
                float maxW = r.Width - 70 - (_locked ? 22 : 0);
                // Only text wider than the budget goes through ClipText, which ends it with an
                // ellipsis.
                if (g.MeasureString(t, nameFont).Width > maxW) t = ClipText(g, t, nameFont, maxW);
                // Text starts right of the dot at x = 15 + 9 + 10 = 34.
                g.DrawString(t, nameFont, nameBrush, dotX + dot + 10, 8);
            }

            // Drawn on a second line at y 26, below the name at y 8, only when the selected entry
            // has sub-text.
            string sub = DisplaySubText;
            if (!string.IsNullOrEmpty(sub))
            {
                using (Font subFont = new Font("Segoe UI", 8.5f, FontStyle.Regular))
                using (SolidBrush subBrush = new SolidBrush(DarkTheme.TextSecondary))
                    g.DrawString(sub, subFont, subBrush, dotX + dot + 10, 26);
            }

            // Trigger widget: padlock while locked (non-interactive cue),
            // otherwise the subtle expand chevron.
            if (_locked)
                DrawPadlock(g, r.Right - 17, r.Height / 2, DarkTheme.TextMuted);
            else
                DrawChevron(g, new Rectangle(r.Right - 28, r.Top, 22, r.Height));
        }

        /// <summary>
        /// Draws a small padlock glyph: an outlined rectangle body with an arc
        /// shackle above it. Used in place of the chevron when the selector is
        /// non-interactive.
        /// </summary>
        private static void DrawPadlock(Graphics g, float cx, float cy, Color color)
        {
            using (Pen p = new Pen(color, 1.5f))
            {
                // The 8 by 7 body sits 2.5 pixels below centre; the 6 by 6 arc from 180 degrees
                // sweeping 180 is the upper half of a circle centred on cx, forming the shackle.
                float bodyW = 8f;
                float bodyH = 7f;
                // Shackle sits above the body, drawn as a half arc.
                RectangleF body = new RectangleF(cx - bodyW / 2f, cy - bodyH / 2f + 2.5f, bodyW, bodyH);
                g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
                g.DrawArc(p, cx - 3f, cy - bodyH / 2f - 3.6f, 6f, 6f, 180, 180);
            }
        }

        private void DrawChevron(Graphics g, Rectangle area)
        {
            // The area is 22 wide starting 28 from the right, so cx is r.Right - 17, the same
            // centre the padlock uses; the two lines form a down-pointing V 8 wide and 4 tall.
            int cx = area.Left + area.Width / 2;
            int cy = area.Top + area.Height / 2;
            using (Pen p = new Pen(DarkTheme.TextMuted, 1.8f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                g.DrawLine(p, cx - 4, cy - 2, cx, cy + 2);
                g.DrawLine(p, cx, cy + 2, cx + 4, cy - 2);
            }
        }

        // ==============================================================
        // The borderless item-list child form.
        // ==============================================================
        private sealed class DropDownForm : Form
        {
            /// <summary>
            /// Used to read the owner's entries, record deactivation time and return focus; it is
            /// not set as the form's Owner.
            /// </summary>
            private readonly DarkServerSelector _owner;

            /// <summary>Raised on the OWNER's UI thread when the user picks an item.</summary>
            public event EventHandler<int> ItemPicked;

            /// <summary>
            /// Copy taken in SetItems, so the owner replacing its list changes nothing shown until
            /// the next refresh.
            /// </summary>
            private readonly List<ServerEntry> _items = new List<ServerEntry>();
            /// <summary>
            /// The popup's own highlight: it starts at the owner's selection, and arrow keys move
            /// it without changing the owner until an item is picked.
            /// </summary>
            private int _selectedIndex = -1;
            /// <summary>
            /// -1 when the mouse is over no row or has left the form; when set, Enter, Space and
            /// the arrows start from it instead of _selectedIndex.
            /// </summary>
            private int _hoverIndex = -1;
            /// <summary>
            /// Pixels of content scrolled off the top, kept between 0 and content height minus
            /// client height.
            /// </summary>
            private int _scrollOffset;

            public DropDownForm(DarkServerSelector owner)
            {
                _owner = owner;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                // Top-most and kept off the taskbar so it floats over other windows; its position
                // is set only by ShowAt.
                TopMost = true;
                BackColor = DarkTheme.CardBgAlt;
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
            }

            private int TotalContentHeight
            {
                get
                {
                    // Unscrolled height of all rows; one header and three servers give 30 + 3 × 46
                    // = 168.
                    int total = 0;
                    foreach (ServerEntry it in _items)
                        total += it.IsHeader ? HeaderHeight : RowHeight;
                    return total;
                }
            }

            public void SetItems(List<ServerEntry> items, int selectedIndex)
            {
                var snapshot = new List<ServerEntry>();
                if (items != null) snapshot.AddRange(items);
                _items.Clear();
                _items.AddRange(snapshot);
                _selectedIndex = selectedIndex;
                _hoverIndex = -1;
                // Scroll and hover reset, so a refreshed open list returns to the top until
                // EnsureSelectionVisible runs.
                _scrollOffset = 0;
                int total = TotalContentHeight + 2;
                // The cap is the smaller of 420 and the working-area height less 40, never below
                // 64; 12 server rows need 12 × 46 + 2 = 554 and get 420, with the rest reached by
                // scrolling.
                int maxH = Math.Min(MaxVisibleHeight, Math.Max(64, Screen.FromControl(this).WorkingArea.Height - 40));
                if (total > maxH) total = maxH;
                // Width follows the owner's current width, with a floor of 120.
                Height = total; ClientSize = new Size(Math.Max(120, _owner.Width), Math.Max(1, total - 2));
                Invalidate();
            }

            public void RefreshItems()
            {
                // Reads the owner's private fields directly, which a nested class may do.
                SetItems(_owner._entries, _owner._selectedIndex);
            }

            /// <summary>
            /// Called when the owner's selection changes while the list is open, keeping the
            /// highlight and scroll in step.
            /// </summary>
            public void SetHighlight(int index)
            {
                _selectedIndex = index;
                EnsureSelectionVisible();
                Invalidate();
            }

            public void ShowAt(Control anchor)
            {
                try
                {
                    if (anchor == null) return;
                    // The default anchor is the owner's bottom-left corner in screen coordinates.
                    Point screenPt = anchor.PointToScreen(new Point(0, anchor.Height));
                    Rectangle wa = Screen.FromControl(anchor).WorkingArea;
                    // If the list would overflow the working area below, it opens above instead:
                    // with the owner's top at 854 and a 420-tall list, its top goes to 434; the
                    // next checks clamp it inside the working area on every side.
                    if (screenPt.Y + Height > wa.Bottom)
                    {
                        int above = anchor.PointToScreen(new Point(0, 0)).Y - Height;
                        if (above < wa.Top) above = wa.Top;
                        screenPt = new Point(screenPt.X, above);
                    }
                    if (screenPt.Y + Height > wa.Bottom) screenPt = new Point(screenPt.X, Math.Max(wa.Top, wa.Bottom - Height));
                    if (screenPt.Y < wa.Top) screenPt = new Point(screenPt.X, wa.Top);
                    if (screenPt.X + Width > wa.Right) screenPt = new Point(Math.Max(wa.Left, wa.Right - Width), screenPt.Y);
                    if (screenPt.X < wa.Left) screenPt = new Point(wa.Left, screenPt.Y);
                    Location = screenPt;
                    // Scroll is adjusted before showing so the highlighted row is visible on the
                    // first paint.
                    EnsureSelectionVisible();
                    Show();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Taking activation on show is what lets OnDeactivate fire when the user clicks
            /// elsewhere, and it sends keys to ProcessCmdKey here.
            /// </summary>
            protected override bool ShowWithoutActivation => false;
            protected override void OnDeactivate(EventArgs e)
            {
                base.OnDeactivate(e);
                // Recorded before hiding so the owner can ignore the click that caused this
                // deactivation.
                _owner._popupDeactivatedAt = DateTime.UtcNow;
                try { Hide(); } catch { }
            }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                switch (keyData)
                {
                    case Keys.Escape:
                        try { Hide(); } catch { }
                        // Focus returns to the owner so its own key handling works again after the
                        // list closes.
                        _owner.Focus();
                        return true;
                    case Keys.Down:
                        MoveHighlight(+1);
                        return true;
                    case Keys.Up:
                        MoveHighlight(-1);
                        return true;
                    case Keys.Enter:
                    case Keys.Space:
                        // Picks the hovered row if any, else the highlighted one; headers and -1
                        // pick nothing, but the list still closes.
                        int idx = _hoverIndex >= 0 ? _hoverIndex : _selectedIndex;
                        if (idx >= 0 && idx < _items.Count && !_items[idx].IsHeader)
                            ItemPicked?.Invoke(this, idx);
                        try { Hide(); } catch { }
                        _owner.Focus();
                        return true;
                    default:
                        return base.ProcessCmdKey(ref msg, keyData);
                }
            }

            private void MoveHighlight(int dir)
            {
                if (_items.Count == 0) return;
                // Unlike the owner's MoveSelection, this moves only the popup's highlight and
                // hover; the owner changes only when Enter, Space or a click picks the row.
                int i = _hoverIndex >= 0 ? _hoverIndex : _selectedIndex;
                for (int iter = 0; iter < _items.Count; iter++)
                {
                    i += dir;
                    if (i < 0) i = 0;
                    if (i >= _items.Count) i = _items.Count - 1;
                    if (!_items[i].IsHeader) { _hoverIndex = i; _selectedIndex = i; EnsureSelectionVisible(); Invalidate(); return; }
                }
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                int maxScroll = Math.Max(0, TotalContentHeight - ClientSize.Height);
                // No scrolling when all rows fit.
                if (maxScroll <= 0) return;
                // One standard notch of 120 scrolls one row, upward for a positive Delta; smaller
                // deltas such as 60 divide to zero and fall back to one row in the wheel's
                // direction.
                int delta = (-e.Delta / 120) * RowHeight;
                if (delta == 0) delta = e.Delta > 0 ? -RowHeight : RowHeight;
                int ns = Math.Max(0, Math.Min(maxScroll, _scrollOffset + delta));
                if (ns == _scrollOffset) return;
                _scrollOffset = ns;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                int idx = HitTest(e.Location);
                // HitTest returns -1 for headers and empty space, so clicks there leave the list
                // open; which mouse button was pressed is not checked.
                if (idx >= 0)
                {
                    try { ItemPicked?.Invoke(this, idx); }
                    catch (Exception) { }
                    try { Hide(); } catch { }
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int idx = HitTest(e.Location);
                // Repaints only when the hovered row changes, not on every move.
                if (idx != _hoverIndex) { _hoverIndex = idx; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_hoverIndex != -1) { _hoverIndex = -1; Invalidate(); }
            }

            private int HitTest(Point p)
            {
                // Row tops start at 1 minus the scroll offset, matching OnPaint; with no scroll
                // and [header, A], the header covers y 1 to 30 and A covers y 31 to 76, so y 40
                // returns 1.
                int cy = 1 - _scrollOffset;
                for (int i = 0; i < _items.Count; i++)
                {
                    int rowH = _items[i].IsHeader ? HeaderHeight : RowHeight;
                    if (p.Y >= cy && p.Y < cy + rowH)
                    {
                        // Headers take up space but are not hit targets.
                        return _items[i].IsHeader ? -1 : i;
                    }
                    cy += rowH;
                }
                return -1;
            }

            private void EnsureSelectionVisible()
            {
                if (_selectedIndex < 0 || _selectedIndex >= _items.Count) return;

                // Top of the selected row in content coordinates, including the 1-pixel offset;
                // for [header, A, B, C] with C selected it is 1 + 30 + 46 + 46 = 123.
                int accum = 1;
                for (int i = 0; i < _selectedIndex; i++)
                    accum += _items[i].IsHeader ? HeaderHeight : RowHeight;
                int selH = _items[_selectedIndex].IsHeader ? HeaderHeight : RowHeight;
                int view = ClientSize.Height;
                int maxScroll = Math.Max(0, TotalContentHeight - view);

                // Scrolls up when the row's top is above the view, or down just enough to show its
                // bottom: with a 100-tall view and no scroll, C's bottom at 169 exceeds 100, so
                // the offset becomes 69, capped at maxScroll.
                if (accum - _scrollOffset < 0)
                    _scrollOffset = Math.Max(0, accum);
                else if (accum + selH - _scrollOffset > view)
                    _scrollOffset = Math.Min(maxScroll, accum + selH - view);

                // The final clamp keeps the offset in range even when neither branch ran, such as
                // after the list shrank.
                _scrollOffset = Math.Max(0, Math.Min(_scrollOffset, maxScroll));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                Rectangle outer = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                if (outer.Width <= 0 || outer.Height <= 0) return;

                using (GraphicsPath pth = DarkTheme.RoundedPath(outer, 10))
                using (SolidBrush bg = new SolidBrush(DarkTheme.CardBgAlt))
                using (Pen border = new Pen(DarkTheme.CardBorder))
                {
                    g.FillPath(bg, pth);
                    g.DrawPath(border, pth);
                }

                // Rows are clipped to the popup's bounds so partly scrolled rows do not paint
                // outside it.
                g.SetClip(outer);

                int y = 1 - _scrollOffset;
                for (int i = 0; i < _items.Count; i++)
                {
                    ServerEntry it = _items[i];
                    int rowH = it.IsHeader ? HeaderHeight : RowHeight;
                    // Rows wholly above the top still advance y so later rows keep their
                    // positions; drawing stops at the first row that starts below the bottom.
                    if (y + rowH < 0) { y += rowH; continue; }   // above visible area
                    if (y > outer.Bottom) break;

                    // The header label is upper-cased and underlined by a divider 2 pixels above
                    // the row's bottom.
                    if (it.IsHeader)
                    {
                        using (Font f = new Font("Segoe UI", 8f, FontStyle.Bold))
                        using (SolidBrush tx = new SolidBrush(DarkTheme.TextMuted))
                            g.DrawString(it.Name.ToUpperInvariant(), f, tx, ItemPadding, y + 9);
                        using (Pen hline = new Pen(Color.FromArgb(30, 41, 59)))
                            g.DrawLine(hline, ItemPadding, y + rowH - 2, outer.Right - ItemPadding, y + rowH - 2);
                    }
                    else
                    {
                        bool hlt = i == _selectedIndex;
                        bool hov = i == _hoverIndex;
                        int rowLeft = 1;
                        int rowWidth = outer.Width - 2;
                        int rowTop = y;
                        int rowHeight = rowH;
                        // The selected row gets a filled background and a 3-pixel accent strip on
                        // its left edge; hover shading applies only to other rows.
                        if (hlt)
                        {
                            using (SolidBrush hb = new SolidBrush(Color.FromArgb(30, 58, 138)))
                                g.FillRectangle(hb, rowLeft, rowTop, rowWidth, rowHeight);
                            using (SolidBrush ab = new SolidBrush(DarkTheme.Primary))
                                g.FillRectangle(ab, rowLeft, rowTop, 3, rowHeight);
                        }
                        else if (hov)
                        {
                            using (SolidBrush hb = new SolidBrush(Color.FromArgb(30, 41, 59)))
                                g.FillRectangle(hb, rowLeft, rowTop, rowWidth, rowHeight);
                        }

                        int dotD = 7;
                        using (SolidBrush dc = new SolidBrush(hlt ? DarkTheme.Primary : DarkTheme.TextMuted))
                            g.FillEllipse(dc, ItemPadding, y + (rowH - dotD) / 2, dotD, dotD);

                        using (Font nf = new Font("Segoe UI", 10.5f, hlt ? FontStyle.Bold : FontStyle.Regular))
                        using (SolidBrush ntxt = new SolidBrush(DarkTheme.TextPrimary))
                        {
                            // The text budget is the client width less 28 and less HeaderHeight; a
                            // 300-wide list gives 299 - 28 - 30 = 241.
                            float defaultMaxW = outer.Width - 28 - HeaderHeight;
                            string clippedName = DarkServerSelector.ClipText(g, it.Name, nf, defaultMaxW);
                            // The name sits at y + 15 when it is alone, or at y + 6 above a
                            // sub-text line at y + 24.
                            g.DrawString(clippedName, nf, ntxt,
                                ItemPadding + dotD + 8, y + (string.IsNullOrEmpty(it.SubText) ? 15 : 6));
                        }
                        if (!string.IsNullOrEmpty(it.SubText))
                        using (Font sfont = new Font("Segoe UI", 8.5f, FontStyle.Regular))
                        using (SolidBrush stxt = new SolidBrush(DarkTheme.TextSecondary))
                        {
                            float defaultMaxW = outer.Width - 28 - HeaderHeight;
                            string clippedSub = DarkServerSelector.ClipText(g, it.SubText, sfont, defaultMaxW);
                            g.DrawString(clippedSub, sfont, stxt,
                                ItemPadding + dotD + 8, y + 24);
                        }
                        // The checkmark runs from (right - 22, middle - 2) down to (right - 18,
                        // middle + 2) and up to (right - 12, middle - 6).
                        if (hlt)
                        {
                            using (Pen cp = new Pen(DarkTheme.Primary, 2f))
                            {
                                cp.StartCap = LineCap.Round;
                                cp.EndCap = LineCap.Round;
                                g.DrawLines(cp, new[]
                                {
                                    new PointF(outer.Right - 22, y + rowH / 2f - 2),
                                    new PointF(outer.Right - 18, y + rowH / 2f + 2),
                                    new PointF(outer.Right - 12, y + rowH / 2f - 6),
                                });
                            }
                        }
                    }
                    // Advances by this row's height so the next row starts directly below it.
                    y += rowH;
                }
            }
        }

        internal static string ClipText(Graphics g, string text, Font font, float maxWidth)
        {
            // Returns empty for empty text or a non-positive width, and the text unchanged if it
            // already fits; otherwise it trims one character at a time until the text plus an
            // ellipsis fits.
            if (string.IsNullOrEmpty(text)) return "";
            if (maxWidth <= 0) return "";
            if (g.MeasureString(text, font).Width <= maxWidth) return text;
            string ellipsis = "…";
            // Trimming stops at one character, so the result can still exceed maxWidth when even
            // one character and the ellipsis are too wide; each trimmed character costs one more
            // measurement.
            while (text.Length > 1 && g.MeasureString(text + ellipsis, font).Width > maxWidth)
                text = text.Substring(0, text.Length - 1);
            return text + ellipsis;
        }

        // Layout constants.
        internal const int RowHeight = 46;
        /// <summary>
        /// Header rows are 30 tall and server rows are 46, the same as the selector's height; both
        /// drive painting, hit testing, scrolling and the popup's height.
        /// </summary>
        internal const int HeaderHeight = 30;
        /// <summary>
        /// Left inset of header labels, dividers and row dots.
        /// </summary>
        private const int ItemPadding = 14;

        // Cap on the visible popup height; inner rows scroll when exceeded.
        private const int MaxVisibleHeight = 420;
    }
}
