/*
 * Shows a status notice as a click-through layered child window centred near the top of a parent
 * control, fading it in and out. SetNotice stores the text and tone and sets a target alpha. A 16
 * ms timer steps the current alpha toward that target, calling Present or HideWindow each step.
 * Present creates the window on demand and re-renders the pill into a cached DIB selected into a
 * memory DC when the text, tone, scale or width cap change. It then pushes that DIB with
 * UpdateLayeredWindow at the current alpha. Parent resize and visibility events re-present, and
 * Dispose unhooks everything and frees the GDI objects.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class NoticeOverlay : NativeWindow, IDisposable
{
    /// <summary>
    /// Fading in from 0 goes 38, 76, 114, 152, 190, 228, then clamps to 255, taking six timer
    /// ticks. Fading out from 255 in steps of 22 takes twelve ticks.
    /// </summary>
    private const int FadeInStep = 38;
    private const int FadeOutStep = 22;

    private readonly Control parent;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so the fade state is only touched from that
    /// thread.
    /// </summary>
    private readonly Timer fadeTimer = new Timer { Interval = 16 };
    /// <summary>
    /// The memory DC holds the rendered DIB. oldBitmap is the object it displaced, which is
    /// restored before the DC is deleted.
    /// </summary>
    private IntPtr dc;
    private IntPtr bitmap;
    private IntPtr oldBitmap;
    /// <summary>
    /// cachedSize, cachedMaxWidth and cachedScale describe the current DIB, so Present can tell
    /// when it must be rebuilt.
    /// </summary>
    private Size cachedSize;
    private int cachedMaxWidth;
    private float cachedScale;
    private string currentText = "";
    private NoticeTone currentTone;
    private byte currentAlpha;
    private byte targetAlpha;
    private bool bitmapDirty = true;
    private bool disposed;

    internal NoticeOverlay(Control parent)
    {
        if (parent == null)
            throw new ArgumentNullException("parent");
        this.parent = parent;
        parent.HandleDestroyed += OnParentHandleDestroyed;
        parent.SizeChanged += OnParentLayoutChanged;
        parent.VisibleChanged += OnParentLayoutChanged;
        fadeTimer.Tick += OnFadeTick;
    }

    internal void SetNotice(string text, NoticeTone tone)
    {
        if (disposed)
            return;
        string requested = text ?? "";
        // Empty or null text only fades out; currentText is kept, so the fade keeps drawing the
        // previous notice until alpha reaches 0.
        if (requested.Length == 0) {
            targetAlpha = 0;
            if (currentAlpha == 0) {
                HideWindow();
            } else if (!fadeTimer.Enabled) {
                fadeTimer.Start();
            }
            return;
        }

        bool changed = !string.Equals(currentText, requested, StringComparison.Ordinal)
            || currentTone != tone;
        currentText = requested;
        currentTone = tone;
        if (changed)
            bitmapDirty = true;
        targetAlpha = 255;
        // Starting at one fade step rather than 0 is needed because Present hides the window
        // whenever alpha is 0.
        if (currentAlpha == 0)
            currentAlpha = FadeInStep;
        Present();
        // The timer runs only while alpha still differs from its target, and it stops itself once
        // they match.
        if (currentAlpha != targetAlpha && !fadeTimer.Enabled)
            fadeTimer.Start();
    }

    internal void BringToFront()
    {
        // A zero alpha means the window is hidden or fading to nothing. Only the z-order changes
        // here: Present alone shows the window, so one it hid stays hidden.
        if (disposed || Handle == IntPtr.Zero || currentAlpha == 0)
            return;
        CursorNative.SetWindowPos(
            Handle, IntPtr.Zero, 0, 0, 0, 0,
            CursorNative.NoSize | CursorNative.NoMove | CursorNative.NoActivate);
    }

    private void OnFadeTick(object sender, EventArgs args)
    {
        if (disposed) {
            fadeTimer.Stop();
            return;
        }
        // The arithmetic is done in int and clamped to the target, so the byte never wraps. For
        // example, 10 - 22 gives -12, which clamps to a target of 0 and hides the window.
        if (currentAlpha < targetAlpha) {
            int next = currentAlpha + FadeInStep;
            currentAlpha = next >= targetAlpha ? targetAlpha : (byte)next;
            Present();
        } else if (currentAlpha > targetAlpha) {
            int next = currentAlpha - FadeOutStep;
            currentAlpha = next <= targetAlpha ? targetAlpha : (byte)next;
            if (currentAlpha == 0)
                HideWindow();
            else
                Present();
        }
        if (currentAlpha == targetAlpha)
            fadeTimer.Stop();
    }

    private void OnParentHandleDestroyed(object sender, EventArgs args)
    {
        // Present creates a fresh handle under the current parent handle whenever Handle is zero.
        if (Handle != IntPtr.Zero)
            Platform.DestroyHandle(this);
    }

    private void OnParentLayoutChanged(object sender, EventArgs args)
    {
        if (disposed)
            return;
        // Present recentres the pill after a resize, and hides it when the parent became
        // invisible.
        if (currentAlpha > 0)
            Present();
        else
            HideWindow();
    }

    private void HideWindow()
    {
        if (Handle != IntPtr.Zero)
            CursorNative.ShowWindow(Handle, CursorNative.SwHide);
    }

    private void Present()
    {
        // Any of these conditions hides the window instead of drawing; a later call to Present
        // shows it again.
        if (disposed || currentAlpha == 0 || currentText.Length == 0
            || parent.IsDisposed || !parent.Visible || !parent.IsHandleCreated) {
            HideWindow();
            return;
        }
        Size parentSize = parent.ClientSize;
        // Parents smaller than 120×60 client pixels get no notice.
        if (parentSize.Width < 120 || parentSize.Height < 60) {
            HideWindow();
            return;
        }
        if (Handle == IntPtr.Zero) {
            // Mono needs a caption, even an empty one, for every window it creates.
            CreateParams create = new CreateParams {
                ClassName = "STATIC", Caption = "",
                Parent = parent.Handle,
                Style = CursorNative.WsChild,
                ExStyle = CursorNative.ExLayered
                    | CursorNative.ExNoActivate
                    | CursorNative.ExTransparent,
                Width = 1, Height = 1
            };
            CreateHandle(create);
        }

        // Scale is relative to 96 DPI, so 144 DPI gives 1.5.
        float scale = Platform.DeviceDpi(parent) / 96.0f;
        // The width cap is min(640 × scale, parent width - 32 × scale), but at least 200 × scale.
        // At scale 1 a 500-pixel parent gives min(640, 468) = 468. A 150-pixel parent gives 118,
        // which is raised to 200, so the pill can be wider than the parent.
        int maxWidth = Math.Min((int)(640 * scale), parentSize.Width - (int)(32 * scale));
        maxWidth = Math.Max((int)(200 * scale), maxWidth);
        // The cached bitmap is rebuilt when the width cap shrinks below it, or when the cap grows,
        // because text wrapped or trimmed at the old cap may then fit on fewer lines.
        if (bitmapDirty || dc == IntPtr.Zero
            || Math.Abs(cachedScale - scale) > 0.01f
            || cachedSize.Width > maxWidth
            || cachedMaxWidth < maxWidth)
            RenderBitmap(scale, maxWidth);

        // The pill is centred horizontally, with left clamped to 0 when it is wider than the
        // parent, and placed 12 × scale pixels from the top.
        int left = Math.Max(0, (parentSize.Width - cachedSize.Width) / 2);
        int top = Math.Max(0, (int)Math.Round(12 * scale));
        Point destination = new Point(left, top);
        Point source = Point.Empty;
        Size size = cachedSize;
        // Operation 0 is source-over, and AlphaFormat uses the DIB's per-pixel premultiplied
        // alpha. The constant Alpha scales the whole image, which is what produces the fade.
        CursorNative.Blend blend = new CursorNative.Blend {
            Alpha = currentAlpha,
            Format = CursorNative.AlphaFormat
        };
        CursorNative.Check(CursorNative.UpdateLayeredWindow(
            Handle, IntPtr.Zero, ref destination, ref size, dc, ref source, 0,
            ref blend, CursorNative.UlwAlpha), "Update status overlay");
        // A zero insert-after handle places the window at the top of the z-order among its
        // siblings; size and position are left unchanged.
        CursorNative.Check(CursorNative.SetWindowPos(
            Handle, IntPtr.Zero, 0, 0, 0, 0,
            CursorNative.NoSize | CursorNative.NoMove | CursorNative.NoActivate
            | CursorNative.SwpShowWindow), "Show status overlay");
    }

    private void RenderBitmap(float scale, int maxPillWidth)
    {
        // The old DC and DIB are freed first; the cache fields are updated only after the new ones
        // are ready.
        ReleaseBitmap();

        // The tone picks the accent colour used for the border, the dot and its halo.
        Color accent = currentTone == NoticeTone.Error
            ? Color.FromArgb(248, 113, 113)
            : currentTone == NoticeTone.Warning
                ? Color.FromArgb(245, 158, 11)
                : Color.FromArgb(0x38, 0xBD, 0xF8);
        // At scale 1: shadow 6, leftPad 14, rightPad 16, dot 8 and textGap 10. Text then gets the
        // pill cap minus 60 pixels, at least 80; a 468 cap leaves 408.
        int shadow = Math.Max(4, (int)Math.Round(6 * scale));
        int leftPad = (int)Math.Round(14 * scale);
        int rightPad = (int)Math.Round(16 * scale);
        int dotGap = (int)Math.Round(8 * scale);
        int dot = Math.Max(6, (int)Math.Round(8 * scale));
        int textGap = (int)Math.Round(10 * scale);
        int textMaxWidth = Math.Max(80, maxPillWidth - shadow * 2
            - leftPad - dot - textGap - rightPad);

        using (Font font = new Font("Segoe UI Semibold", 9.5f,
            FontStyle.Regular, GraphicsUnit.Point)) {
            // LineLimit shows only whole lines, and the ellipsis marks text cut off at the width
            // cap.
            using (StringFormat format = new StringFormat(StringFormatFlags.LineLimit)) {
                format.Trimming = StringTrimming.EllipsisCharacter;
                SizeF measured;
                // A 1×1 probe bitmap supplies a Graphics object, with the same rendering hint,
                // purely for measuring the text.
                using (Bitmap probe = new Bitmap(1, 1, PixelFormat.Format32bppPArgb)) {
                    using (Graphics graphics = Graphics.FromImage(probe)) {
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        measured = graphics.MeasureString(currentText, font, textMaxWidth, format);
                    }
                }

                int textWidth = Math.Max(1, (int)Math.Ceiling(measured.Width));
                int textHeight = Math.Max(1, (int)Math.Ceiling(measured.Height));
                // The pill is at least 34 × scale tall, or taller when wrapped text plus top and
                // bottom gaps needs more.
                int pillWidth = leftPad + dot + textGap + textWidth + rightPad;
                int pillHeight = Math.Max((int)Math.Round(34 * scale),
                    textHeight + dotGap * 2);
                int contentWidth = pillWidth + shadow * 2;
                // The extra 2 × scale rows leave room for the glow, which is drawn shifted
                // downward.
                int contentHeight = pillHeight + shadow * 2
                    + (int)Math.Round(2 * scale);

                using (Bitmap image = new Bitmap(contentWidth, contentHeight,
                    PixelFormat.Format32bppPArgb)) {
                    using (Graphics graphics = Graphics.FromImage(image)) {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        graphics.Clear(Color.Transparent);

                        // The pill is inset by the shadow margin on every side; the -1 keeps its
                        // outline inside the bitmap.
                        Rectangle pill = new Rectangle(shadow, shadow,
                            pillWidth - 1, pillHeight - 1);
                        int radius = Math.Min(pillHeight,
                            (int)Math.Round(34 * scale));
                        // The glow and the shadow are filled before the pill, so they show only
                        // around its edges.
                        Rectangle glowBounds = new Rectangle(pill.X - 1,
                            pill.Y + (int)Math.Round(2 * scale),
                            pill.Width + 2, pill.Height + 2);
                        using (GraphicsPath glowPath = AppTheme.RoundedRectangle(glowBounds, radius))
                        using (SolidBrush glow = new SolidBrush(
                            Color.FromArgb(40, 0, 0, 0))) {
                            graphics.FillPath(glow, glowPath);
                        }
                        Rectangle shadowBounds = new Rectangle(pill.X,
                            pill.Y + (int)Math.Round(1 * scale),
                            pill.Width, pill.Height + 1);
                        using (GraphicsPath shadowPath = AppTheme.RoundedRectangle(shadowBounds, radius))
                        using (SolidBrush shade = new SolidBrush(
                            Color.FromArgb(64, 0, 0, 0))) {
                            graphics.FillPath(shade, shadowPath);
                        }
                        using (GraphicsPath path = AppTheme.RoundedRectangle(pill, radius))
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(234, 0x16, 0x1A, 0x23)))
                        using (Pen stroke = new Pen(Color.FromArgb(165, accent),
                            Math.Max(1, scale))) {
                            graphics.FillPath(fill, path);
                            graphics.DrawPath(stroke, path);
                        }

                        float dotX = pill.X + leftPad;
                        float dotY = pill.Y + (pill.Height - dot) / 2.0f;
                        // The translucent halo is 1.85 times the dot's size and shares its centre.
                        float halo = dot * 1.85f;
                        using (SolidBrush haloBrush = new SolidBrush(
                            Color.FromArgb(62, accent)))
                            graphics.FillEllipse(haloBrush, dotX - (halo - dot) / 2.0f,
                                dotY - (halo - dot) / 2.0f, halo, halo);
                        using (SolidBrush dotBrush = new SolidBrush(accent))
                            graphics.FillEllipse(dotBrush, dotX, dotY, dot, dot);

                        // Two extra pixels in each direction keep rounded-up measurements from
                        // clipping the last glyphs.
                        RectangleF textBounds = new RectangleF(dotX + dot + textGap,
                            pill.Y + (pill.Height - textHeight) / 2.0f,
                            textWidth + 2, textHeight + 2);
                        using (SolidBrush textBrush = new SolidBrush(
                            Color.FromArgb(245, 241, 245, 249)))
                            graphics.DrawString(currentText, font, textBrush, textBounds, format);
                    }
                    // The DIB copy outlives the managed image disposed below, and is owned by the
                    // bitmap field until ReleaseBitmap.
                    bitmap = CursorNative.CreateDib(image);
                }

                // The DC is compatible with the screen. If either step here throws, the handles
                // already stored are freed by the next ReleaseBitmap, and bitmapDirty stays true
                // so the next Present retries.
                dc = CursorNative.CreateCompatibleDC(IntPtr.Zero);
                if (dc == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Create status overlay DC");
                oldBitmap = CursorNative.SelectObject(dc, bitmap);
                // SelectObject returns null or HGDI_ERROR (-1) when it fails.
                if (oldBitmap == IntPtr.Zero || oldBitmap == new IntPtr(-1))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Select status overlay bitmap");
                cachedSize = new Size(contentWidth, contentHeight);
                cachedMaxWidth = maxPillWidth;
                cachedScale = scale;
                bitmapDirty = false;
            }
        }
    }

    /// <summary>
    /// HTTRANSPARENT passes mouse input to the window underneath, and MA_NOACTIVATE keeps clicks
    /// from activating the overlay.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        const int WM_NCHITTEST = 0x0084;
        const int WM_MOUSEACTIVATE = 0x0021;
        if (message.Msg == WM_NCHITTEST) {
            message.Result = new IntPtr(-1); // HTTRANSPARENT
        } else if (message.Msg == WM_MOUSEACTIVATE) {
            message.Result = new IntPtr(3); // MA_NOACTIVATE
        } else {
            base.WndProc(ref message);
        }
    }

    private void ReleaseBitmap()
    {
        if (dc != IntPtr.Zero) {
            // The original object is reselected before the DC is deleted, so the DIB is no longer
            // selected when DeleteBitmap frees it.
            if (oldBitmap != IntPtr.Zero && oldBitmap != new IntPtr(-1))
                CursorNative.SelectObject(dc, oldBitmap);
            CursorNative.DeleteDC(dc);
            dc = IntPtr.Zero;
        }
        oldBitmap = IntPtr.Zero;
        CursorNative.DeleteBitmap(bitmap);
        bitmap = IntPtr.Zero;
    }

    public void Dispose()
    {
        // Dispose runs once. It unsubscribes from the parent's events so they stop reaching a
        // disposed overlay, then destroys the handle and frees the GDI objects.
        if (disposed)
            return;
        disposed = true;
        fadeTimer.Stop();
        fadeTimer.Tick -= OnFadeTick;
        fadeTimer.Dispose();
        parent.HandleDestroyed -= OnParentHandleDestroyed;
        parent.SizeChanged -= OnParentLayoutChanged;
        parent.VisibleChanged -= OnParentLayoutChanged;
        if (Handle != IntPtr.Zero)
            Platform.DestroyHandle(this);
        ReleaseBitmap();
    }
}
