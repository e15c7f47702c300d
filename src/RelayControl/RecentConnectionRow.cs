/*
 * Draws one recent-connection entry as a custom-painted card and turns mouse, keyboard and
 * context-menu input into connect, remove or copy-code actions for its single stored entry. The
 * owner subscribes to ConnectRequested and RemoveRequested and acts on them, and pushes presence
 * updates through the Presence property. Each presence change refreshes the accessible
 * description, the tooltip and the painted dot together, so the three always describe the same
 * state. All three input paths funnel into Activate, Remove and CopyCode, so the Enabled check in
 * the first two applies however the action was triggered. OnPaint lays the card out from scratch
 * on every repaint, scaling every size through the local LogicalToDeviceUnits helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RelayControl
{
    // One recent partner, as a full-width, selectable button of the dashboard list: an icon
    // tile on the left and "Label / detail" text.
    //
    // Clicking the row connects. The presence dot is duplicated in words for people who
    // cannot see it, and keyboard focus is drawn. Pressing Return or Space activates the
    // focused row, pressing Delete removes the entry, Ctrl+C copies the code and
    // right-clicking opens the menu.
    internal sealed class RecentConnectionRow : Control
    {
        // Shared by every row and created once per process.
        private static readonly Font NameFont = new Font("Segoe UI Semibold", 10.5f);
        private static readonly Font CodeFont = new Font("Consolas", 10f);
        private static readonly Font DetailFont = new Font("Segoe UI", 9f);
        private static readonly Font StatusFont = new Font("Segoe UI Semibold", 9f);
        private static readonly Font ActionFont = new Font("Segoe UI Semibold", 9.5f);
        private static readonly Color HotBorder = Color.FromArgb(160, 210, 204);
        private static readonly Color Busy = Color.FromArgb(176, 106, 0);
        private static readonly Color OfflineDot = Color.FromArgb(160, 172, 186);

        /// <summary>
        /// Shared by the menu item, the painted hover label and the width reserved for it, so
        /// changing it here keeps the layout consistent.
        /// </summary>
        private const string ActionText = "Connect";

        private readonly RecentConnection entry;
        private readonly ToolTip tip = new ToolTip();
        private PeerPresence presence;
        /// <summary>
        /// True while the mouse is over the row; changed only through SetHot, except that disabling
        /// clears it directly.
        /// </summary>
        private bool hot;

        /// <summary>
        /// Hides the base method with new so every size in this class, including those in OnPaint
        /// and GetPreferredSize, is scaled through Platform.DeviceUnits instead.
        /// </summary>
        private new int LogicalToDeviceUnits(int value) { return Platform.DeviceUnits(this, value); }

        internal string Code
        {
            get { return entry.Code; }
        }

        internal PeerPresence Presence
        {
            get { return presence; }
            set
            {
                // Skipping an unchanged value avoids rebuilding the tooltip and repainting when
                // the owner reports the same presence again.
                if (presence == value) { return; }
                presence = value;
                AccessibleDescription = Describe();
                tip.SetToolTip(this, ToolTipText());
                Invalidate();
            }
        }

        // Explains the presence dot for those who cannot see it, and keeps the details one
        // hover away rather than cluttering the row.
        private string ToolTipText()
        {
            // Any presence other than the three named values, such as Unknown, leaves status null
            // and drops that line from the tooltip.
            string status = presence == PeerPresence.Available
                ? "Available to connect"
                : presence == PeerPresence.Busy ? "In a session with another operator"
                : presence == PeerPresence.Offline ? "Offline or Remoto has no access password set"
                : null;
            string seen = LastSeen(entry.LastConnected);
            return DisplayName + "\n"
                 + Transport.DisplayCode(entry.Code)
                 + (status == null ? "" : "\n" + status)
                 + (seen == null ? "" : "\nLast connected: " + seen)
                 + "\nRight-click for more options";
        }

        // What the presence dot means in words, read in place of seeing it; null while the
        // presence is not known.
        private string PresenceText
        {
            get
            {
                if (presence == PeerPresence.Available) { return "Available"; }
                if (presence == PeerPresence.Busy) { return "In session"; }
                if (presence == PeerPresence.Offline) { return "Offline"; }
                return null;
            }
        }

        /// <summary>
        /// Builds the accessible description from the same words the row paints; with an unknown
        /// presence and no stored timestamp it returns an empty string.
        /// </summary>
        private string Describe()
        {
            string seen = LastSeen(entry.LastConnected);
            var parts = new List<string>();
            if (PresenceText != null) { parts.Add(PresenceText); }
            if (seen != null) { parts.Add("last connected " + seen); }
            return string.Join(", ", parts);
        }

        // A stored timestamp becomes a recency label ("2 min ago", "yesterday at 18:30")
        // rather than a raw date. Anything a week or more ago falls back to a calendar date.
        // Culture-independent on purpose.
        internal static string LastSeen(long unixSeconds)
        {
            // Zero or negative means no timestamp was stored; values beyond the range
            // DateTimeOffset accepts are caught below and also give null.
            if (unixSeconds <= 0) { return null; }
            DateTime when;
            try { when = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime; }
            catch (ArgumentOutOfRangeException) { return null; }

            DateTime now = DateTime.Now;
            TimeSpan age = now - when;
            // A timestamp in the future, for example after the clock moved back, is clamped so it
            // reads "just now" rather than a negative age.
            if (age < TimeSpan.Zero) { age = TimeSpan.Zero; }

            if (age.TotalMinutes < 1) { return "just now"; }
            // The minute count is truncated, so an age of 59.9 minutes reads "59 min ago". Because
            // this test runs before the calendar checks, a connection 30 minutes before midnight
            // still reads "30 min ago" just after midnight.
            if (age.TotalMinutes < 60) { return ((int)age.TotalMinutes) + " min ago"; }

            if (when.Date == now.Date)
            {
                return "today at " + when.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            if (when.Date == now.Date.AddDays(-1))
            {
                return "yesterday at " + when.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            // Counts calendar days rather than elapsed hours: something from late evening three
            // calendar days back gives 3 and "3 days ago" even if fewer than 72 hours have passed.
            int days = (now.Date - when.Date).Days;
            if (days < 7) { return days + " days ago"; }
            // Seven or more days back shows day and abbreviated month, adding the year only when
            // it differs from the current one.
            return when.ToString(when.Year == now.Year ? "d MMM" : "d MMM yyyy",
                CultureInfo.InvariantCulture);
        }

        internal event Action<RecentConnection> ConnectRequested;
        internal event Action<RecentConnection> RemoveRequested;

        internal RecentConnectionRow(RecentConnection entry)
        {
            this.entry = entry;
            // Opaque with AllPaintingInWmPaint skips the separate background erase because OnPaint
            // clears the whole client area itself; Selectable lets the row take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                   | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            AutoSize = true;
            TabStop = true;
            Cursor = Cursors.Hand;

            AccessibleRole = AccessibleRole.PushButton;
            // The accessible name is fixed here, as the entry's name and code do not change; only
            // the description is refreshed when presence changes.
            AccessibleName = "Connect to " + DisplayName
                + ", code " + Transport.DisplayCode(entry.Code);
            AccessibleDescription = Describe();

            var menu = new ContextMenuStrip();
            menu.Items.Add(ActionText, null, delegate { Activate(); });
            menu.Items.Add("Copy code", null, delegate { CopyCode(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Remove from recent connections", null, delegate { Remove(); });
            ContextMenuStrip = menu;

            // The presence and the last connection are also one hover away.
            tip.SetToolTip(this, ToolTipText());
            // The tooltip and menu belong to this row alone, so they are disposed with it.
            Disposed += delegate { tip.Dispose(); menu.Dispose(); };
        }

        private string DisplayName
        {
            // A missing or blank name falls back to "Remote PC", and surrounding whitespace is
            // trimmed before display.
            get { return string.IsNullOrWhiteSpace(entry.Name) ? "Remote PC" : entry.Name.Trim(); }
        }

        // Takes the proposed width when there is one and a fixed height, scaled to device units.
        public override Size GetPreferredSize(Size proposedSize)
        {
            // A proposed width of 0 or int.MaxValue means the layout has no width to offer, so the
            // row falls back to 320 logical units; the height is always 60.
            int width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue
                      ? proposedSize.Width : LogicalToDeviceUnits(320);
            return new Size(width, LogicalToDeviceUnits(60));
        }

        private void Activate()
        {
            // A disabled row or one with no subscriber does nothing, so the menu item and keys are
            // inert in the same cases as a click.
            if (!Enabled || ConnectRequested == null) { return; }
            ConnectRequested(entry);
        }

        private void Remove()
        {
            if (!Enabled || RemoveRequested == null) { return; }
            RemoveRequested(entry);
        }

        // A successful copy is silent; only a failure to reach the clipboard is reported,
        // in a message box over the form.
        private void CopyCode()
        {
            // Copies the code in its display form rather than the raw stored value.
            // ExternalException is what the clipboard raises when another process holds it open.
            try { Clipboard.SetText(Transport.DisplayCode(entry.Code)); }
            catch (ExternalException)
            {
                MessageBox.Show(FindForm(), "Could not copy the code to the clipboard.", "Remoto");
            }
        }

        // The tooltip's last-connected age is worked out again on each hover, as the row paints it.
        protected override void OnMouseEnter(EventArgs e) { tip.SetToolTip(this, ToolTipText()); base.OnMouseEnter(e); SetHot(true); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHot(false); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            // Clearing hot keeps a disabled row from painting the hover look; after re-enabling,
            // the highlight returns only on the next mouse enter.
            if (!Enabled) { hot = false; }
            Invalidate();
        }

        private void SetHot(bool value)
        {
            if (hot == value) { return; }
            hot = value;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only the left button connects; the right button is left to the context menu.
            if (e.Button == MouseButtons.Left) { Activate(); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Return and Delete are claimed as input keys so they arrive at OnKeyDown instead of
            // being processed as dialog keys by the form. The comparison is exact, so a modified
            // key such as Shift+Return is not claimed.
            if (keyData == Keys.Return || keyData == Keys.Delete) { return true; }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Calls the base first so external KeyDown handlers see the key before the row acts;
            // Handled is then set for the keys it consumes.
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                Activate();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                Remove();
            }
            else if (e.KeyCode == Keys.C && e.Control)
            {
                e.Handled = true;
                CopyCode();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // lit drives the highlighted colours for hover or visible focus, while focused alone
            // selects the thicker accent border.
            bool lit = Enabled && (hot || (Focused && ShowFocusCues));
            bool focused = Focused && Enabled && ShowFocusCues;
            // With the 2-pixel focus pen the card shrinks by one pixel on each side, and the extra
            // minus 1 keeps the right and bottom strokes inside the client area.
            int inset = focused ? 1 : 0;

            var card = new Rectangle(inset, inset,
                ClientSize.Width - 1 - 2 * inset, ClientSize.Height - 1 - 2 * inset);
            // The background was already cleared, so a row too small for a card is left blank.
            if (card.Width <= 0 || card.Height <= 0) { return; }

            Color fill = !Enabled ? AppTheme.Background : (lit ? AppTheme.Tint : Color.White);
            Color border = focused ? AppTheme.Accent : (hot && Enabled ? HotBorder : AppTheme.Border);

            using (var cardPath = AppTheme.RoundedRectangle(card, LogicalToDeviceUnits(12)))
            using (var brush = new SolidBrush(fill))
            using (var pen = new Pen(border, focused ? 2f : 1f))
            {
                g.FillPath(brush, cardPath);
                g.DrawPath(pen, cardPath);
            }

            int iconPad = LogicalToDeviceUnits(12);
            int tileSize = LogicalToDeviceUnits(36);
            var tileRect = new Rectangle(iconPad, (ClientSize.Height - tileSize) / 2,
                tileSize, tileSize);
            // Unknown presence counts as online, and a lit row draws in online colours even when
            // the peer is offline, so hover feedback looks the same for every entry.
            bool online = presence != PeerPresence.Offline || lit;
            Color tileFill = !Enabled ? AppTheme.Border
                : (lit ? AppTheme.Accent : (online ? AppTheme.Tint : AppTheme.Background));
            Color tileGlyph = (!Enabled || !online) ? AppTheme.Muted
                : (lit ? Color.White : AppTheme.Accent);

            using (var tilePath = AppTheme.RoundedRectangle(tileRect, LogicalToDeviceUnits(10)))
            using (var brush = new SolidBrush(tileFill))
            {
                g.FillPath(brush, tilePath);
            }
            int glyphSize = LogicalToDeviceUnits(20);
            AppTheme.DrawGlyph(g, AppTheme.Glyph.Monitor,
                new Rectangle(tileRect.X + (tileSize - glyphSize) / 2,
                              tileRect.Y + (tileSize - glyphSize) / 2,
                              glyphSize, glyphSize),
                tileGlyph);

            // The presence dot sits on the tile's lower right corner, ringed in the card's fill,
            // and is left out while the presence is not known.
            Color dot = StatusColor();
            // With the logical values 12 and 2, the dot starts 10 units in from the tile's right
            // and bottom edges and overhangs them by 2; the halo, inflated by the ring width and
            // filled with the card colour, cuts a gap between dot and tile.
            if (presence != PeerPresence.Unknown)
            {
                int dotSize = LogicalToDeviceUnits(12);
                int dotRing = LogicalToDeviceUnits(2);
                var dotRect = new Rectangle(tileRect.Right - dotSize + dotRing,
                    tileRect.Bottom - dotSize + dotRing, dotSize, dotSize);
                using (var halo = new SolidBrush(fill))
                {
                    g.FillEllipse(halo, Rectangle.Inflate(dotRect, dotRing, dotRing));
                }
                using (var brush = new SolidBrush(Enabled ? dot : AppTheme.Muted))
                {
                    g.FillEllipse(brush, dotRect);
                }
            }

            Color actionColor = lit ? AppTheme.Accent : AppTheme.Muted;
            int trail = LogicalToDeviceUnits(16);
            Size actionSize = TextRenderer.MeasureText(g, ActionText, ActionFont,
                Size.Empty, TextFormatFlags.NoPadding);
            int textRight = ClientSize.Width - iconPad;
            // Below 300 logical units there is no room for the action label, so only the arrow is
            // kept on the right.
            bool actionFits = ClientSize.Width >= LogicalToDeviceUnits(300);
            // Space for the label is reserved whenever it fits, even though it is drawn only when
            // lit, so the text beside it does not shift on hover.
            int textLeft = textRight - trail - (actionFits ? actionSize.Width + LogicalToDeviceUnits(6) : 0);

            if (actionFits)
            {
                if (lit)
                {
                    TextRenderer.DrawText(g, ActionText, ActionFont,
                        new Rectangle(textLeft, 0, actionSize.Width, ClientSize.Height),
                        actionColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            // The arrow moves 2 units right while lit, giving a small movement on hover or focus.
            int arrowNudge = lit ? LogicalToDeviceUnits(2) : 0;
            AppTheme.DrawGlyph(g, AppTheme.Glyph.Arrow,
                new Rectangle(textRight - trail + arrowNudge - LogicalToDeviceUnits(2),
                    (ClientSize.Height - trail) / 2, trail, trail),
                actionColor);

            int codeLeft = tileRect.Right + iconPad;
            // Leaves 12 units before the action area; Math.Max keeps the width at least 1 so the
            // text rectangles stay valid on very narrow rows.
            int codeWidth = Math.Max(1, textLeft - LogicalToDeviceUnits(12) - codeLeft);
            Color nameColor = Enabled && online ? AppTheme.Ink : AppTheme.Muted;
            int lineGap = LogicalToDeviceUnits(2);
            // "Ag" is measured to include both ascender and descender height, and top centres the
            // name line, the gap and the code line vertically.
            int nameH = TextRenderer.MeasureText(g, "Ag", NameFont, Size.Empty,
                TextFormatFlags.NoPadding).Height;
            int codeH = TextRenderer.MeasureText(g, "0", CodeFont, Size.Empty,
                TextFormatFlags.NoPadding).Height;
            int top = (ClientSize.Height - nameH - lineGap - codeH) / 2;

            TextRenderer.DrawText(g, DisplayName, NameFont,
                new Rectangle(codeLeft, top, codeWidth, nameH), nameColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            int detailTop = top + nameH + lineGap;
            string code = Transport.DisplayCode(entry.Code);
            Size codeSize = TextRenderer.MeasureText(g, code, CodeFont, Size.Empty,
                TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, code, CodeFont,
                new Rectangle(codeLeft, detailTop, codeWidth, codeH), AppTheme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            // The presence words and the last connection continue the detail line, separated
            // by a quiet middot, and each is skipped once the line is full.
            int detailEnd = codeLeft + codeWidth;
            // x starts after the full measured code width. If the code was cut with an ellipsis,
            // that width already reaches detailEnd and the presence and last-connected pieces are
            // skipped.
            int x = codeLeft + codeSize.Width;

            string status = PresenceText;
            if (status != null && x < detailEnd)
            {
                string piece = "  \u00B7  " + status;
                TextRenderer.DrawText(g, piece, StatusFont,
                    new Rectangle(x, detailTop, detailEnd - x, codeH),
                    Enabled && presence != PeerPresence.Offline ? dot : AppTheme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.NoPadding);
                // x advances by the full measured width of the piece even if it was cut short, so
                // a truncated presence piece also leaves no room for the last-connected piece.
                x += TextRenderer.MeasureText(g, piece, StatusFont,
                    Size.Empty, TextFormatFlags.NoPadding).Width;
            }

            string seen = LastSeen(entry.LastConnected);
            if (seen != null && x < detailEnd)
            {
                string piece = "  \u00B7  " + seen;
                TextRenderer.DrawText(g, piece, DetailFont,
                    new Rectangle(x, detailTop, detailEnd - x, codeH), AppTheme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Offline and Unknown both fall to the default; the dot itself is only drawn for known
        /// presence.
        /// </summary>
        private Color StatusColor()
        {
            switch (presence)
            {
                case PeerPresence.Available: return AppTheme.Accent;
                case PeerPresence.Busy: return Busy;
                default: return OfflineDot;
            }
        }
    }
}
