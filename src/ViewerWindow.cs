/*
 * Shows a remote desktop and turns local mouse and keyboard input into small command packets on
 * the session's input queue. Decoded frames and cursor updates arrive on other threads through
 * QueueFrame and QueueCursor, which keep only the newest item under presentationGate and use
 * BeginInvoke to present it on the UI thread. The nested Surface draws either a GDI+ bitmap or
 * hands decoded frames to a GPU presenter, and it computes the image rectangle that mouse
 * coordinates are scaled against. Every desktop command carries the current layout revision, so
 * SetDisplays must run before any input is sent. Display and quality switches clear the image and
 * discard frames until the next layout arrives. A 250 ms timer turns the shared counters into
 * once-per-second statistics and a feedback packet for the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RemoteAccessTool;

// Sends keyboard and mouse input and displays the host image.
internal sealed class ViewerWindow : Form, IMessageFilter {
    /// <summary>
    /// Key message ids: each up variant is odd and each down variant even, so PreFilterMessage uses
    /// Msg &amp; 1 directly as the key-up flag.
    /// </summary>
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    /// <summary>
    /// The horizontal wheel is read in PreFilterMessage because the surface's MouseWheel handler
    /// only ever sends the vertical PointerWheel action.
    /// </summary>
    private const int WmMouseHWheel = 0x020E;

    /// <summary>
    /// Bit flags in the host's status byte. SecureDesktop and HostInput both block input through
    /// CanInput; UacActive only changes the notice.
    /// </summary>
    private const byte StatusSecureDesktop = 1;
    private const byte StatusUacActive = 2;
    private const byte StatusHostInput = 4;

    /// <summary>
    /// First byte of each desktop command. SendDesktopInput inserts the four-byte layout revision
    /// right after it.
    /// </summary>
    private const byte CommandPointer = 3;
    private const byte CommandKey = 4;
    private const byte CommandRelease = 5;
    private const byte CommandDisplay = 8;
    private const byte CommandQuality = 15;

    /// <summary>
    /// Action byte of a CommandPointer packet, which is followed by 16-bit x, y and a signed data
    /// value.
    /// </summary>
    private const byte PointerMove = 0;
    private const byte PointerDown = 1;
    private const byte PointerUp = 2;
    private const byte PointerWheel = 3;
    private const byte PointerHorizontalWheel = 4;

    /// <summary>
    /// Bits of the key flags byte. PreFilterMessage takes the up bit from the message id and the
    /// extended bit from key-data bit 24, shifted down by 23.
    /// </summary>
    private const byte KeyUpFlag = 1;
    private const byte KeyExtendedFlag = 2;

    /// <summary>
    /// Values of StreamStatistics.Encoder. SetStatistics shows any value other than 1 or 2 as
    /// JPEG/PNG, but shows a JPEG quality only for exactly 0.
    /// </summary>
    private const int EncoderJpeg = 0;
    private const int EncoderHardware = 1;
    private const int EncoderCpu = 2;

    private static readonly Color BarBack = Color.FromArgb(30, 34, 42);
    private static readonly Color BarHover = Color.FromArgb(50, 56, 68);
    private static readonly Color BarPressed = Color.FromArgb(64, 72, 86);
    private static readonly Color BarText = Color.FromArgb(226, 232, 240);
    private static readonly Color BarMuted = Color.FromArgb(150, 162, 180);
    private static readonly Color BarAccent = Color.FromArgb(45, 190, 172);
    private static readonly Color BarWarning = Color.FromArgb(251, 191, 36);
    private static readonly Color BarDanger = Color.FromArgb(255, 145, 145);

    private readonly Session session;
    private readonly Surface surface = new Surface();
    /// <summary>
    /// The columns hold, in order, the monitor buttons, the stretching summary, Options, full
    /// screen and Disconnect; only the summary column takes spare width.
    /// </summary>
    private readonly TableLayoutPanel toolbar = new TableLayoutPanel {
        Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5, RowCount = 1,
        BackColor = BarBack, ForeColor = BarText, Font = new Font("Segoe UI", 9F)
    };
    private readonly FlowLayoutPanel monitors = new FlowLayoutPanel {
        AutoSize = true, WrapContents = false, Margin = Padding.Empty,
        Anchor = AnchorStyles.Left, Visible = false
    };
    private readonly Label summary = new Label {
        AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft, ForeColor = BarMuted,
        UseMnemonic = false, Text = "Waiting for the desktop…"
    };
    private readonly TableLayoutPanel details = new TableLayoutPanel {
        Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4,
        Visible = false, BackColor = Color.FromArgb(38, 43, 53),
        ForeColor = BarMuted, Font = new Font("Segoe UI", 9F)
    };
    private readonly ContextMenuStrip options = new ContextMenuStrip {
        ShowCheckMargin = true, ShowImageMargin = false
    };
    /// <summary>
    /// The scale items are indexed by ViewScale value, and the quality items by the quality byte
    /// sent in CommandQuality.
    /// </summary>
    private readonly ToolStripMenuItem[] scaleItems;
    private readonly ToolStripMenuItem[] qualityItems;
    private readonly ToolStripMenuItem detailsItem = new ToolStripMenuItem("Show connection details") { CheckOnClick = true };
    private readonly ToolStripMenuItem shortcutsItem = new ToolStripMenuItem("Send Windows shortcuts (Alt+Tab)");
    /// <summary>
    /// Non-null only while Windows shortcut capture is on; ToggleShortcutCapture creates it and
    /// StopShortcutCapture disposes it.
    /// </summary>
    private ShortcutCapture shortcutCapture;
    /// <summary>
    /// Holds identities (scan code, plus 256 for extended keys) whose key-down the capture callback
    /// swallowed, so the matching key-up is swallowed too.
    /// </summary>
    private readonly HashSet<int> consumedKeys = new HashSet<int>();
    /// <summary>
    /// Holds the subset of consumed keys that were actually sent to the host, mapped to Keys so
    /// CapturedModifiers can derive Ctrl, Shift and Alt.
    /// </summary>
    private readonly Dictionary<int, Keys> forwardedKeys = new Dictionary<int, Keys>();
    private readonly Button optionsButton;
    private readonly Button fullScreenButton;
    /// <summary>
    /// One button per remote display, in display index order.
    /// </summary>
    private readonly List<CheckBox> monitorButtons = new List<CheckBox>();
    private readonly ToolTip toolbarTips = new ToolTip { ShowAlways = true };
    private readonly NoticeOverlay noticeOverlay;
    /// <summary>
    /// Once set, this error outranks every other notice in RefreshDesktopStatus.
    /// </summary>
    private string fatalNotice;
    private readonly Label streamNotice = new Label {
        AutoSize = true, Margin = new Padding(3, 2, 3, 2), Text = "Waiting for the desktop…"
    };
    private readonly Label performanceNotice = new Label {
        AutoSize = true, Visible = false, Margin = new Padding(3, 2, 3, 2)
    };
    private readonly Label localPerformance = new Label {
        AutoSize = true, Margin = new Padding(3, 2, 3, 2)
    };
    private readonly Label clipboardNotice = new Label {
        AutoSize = true, Margin = new Padding(3, 2, 3, 2), Text = "Connecting clipboard…"
    };
    /// <summary>
    /// Route label shown in the statistics text; ResetForFailover replaces it.
    /// </summary>
    private string route;
    private string streamSummary = "Waiting for the desktop…";
    private string transientText;
    /// <summary>
    /// An Environment.TickCount deadline that is compared by subtraction, so the check still works
    /// when TickCount wraps.
    /// </summary>
    private int transientUntil;
    private const int TransientMilliseconds = 6000;
    private ViewScale viewScale = ViewScale.Fit;
    /// <summary>
    /// Index of the selected quality item; it starts at 0, the first choice.
    /// </summary>
    private int quality;
    /// <summary>
    /// Recomputed by RefreshDesktopStatus. SetQuality ignores any choice made while it is false.
    /// </summary>
    private bool qualityAvailable;
    /// <summary>
    /// Restarted each time the timer folds a window of at least one second into rates.
    /// </summary>
    private readonly Stopwatch statistics = Stopwatch.StartNew();
    /// <summary>
    /// receivedUpdates and receivedBytes are incremented on receive threads with Interlocked, and
    /// the timer swaps them back to zero.
    /// </summary>
    private int receivedUpdates;
    private long receivedBytes;
    private Size receivedSize;
    private string streamMode = "JPEG/PNG";
    private readonly System.Windows.Forms.Timer statisticsTimer = new System.Windows.Forms.Timer { Interval = 250 };
    /// <summary>
    /// Newest statistics from another thread. Interlocked.Exchange overwrites any unread value, so
    /// the timer shows only the latest.
    /// </summary>
    private StreamStatistics pendingStatistics;
    /// <summary>
    /// Gates the quality menu and the local performance row.
    /// </summary>
    private readonly bool modern;
    private bool fullScreen;
    /// <summary>
    /// True from an unmodified F11 press that toggled full screen until its key-up, so the repeats
    /// and the key-up are swallowed too.
    /// </summary>
    private bool fullScreenKeyDown;
    private Rectangle windowedBounds;
    private FormWindowState windowedState;
    private bool streamReady;
    /// <summary>
    /// Guards the pending frame fields, both scheduling flags, receivedCursor and the decode
    /// totals, which decoder threads and the UI thread share.
    /// </summary>
    private readonly object presentationGate = new object();
    private DecodedVideoFrame pendingFrame;
    private string pendingMode;
    private long pendingAt;
    /// <summary>
    /// True while a PresentLatest call is queued, so a burst of frames schedules only one
    /// BeginInvoke.
    /// </summary>
    private bool presentationScheduled;
    private bool cursorScheduled;
    private ReceivedCursorState receivedCursor = new ReceivedCursorState();
    /// <summary>
    /// queueTotal and paintTotal are only touched on the UI thread; decodeTotal is updated under
    /// presentationGate.
    /// </summary>
    private double decodeTotal, queueTotal, paintTotal;
    /// <summary>
    /// Written by SetHostTimings with Interlocked.Exchange and read by the timer.
    /// </summary>
    private double hostCapture, hostEncode;
    private int decodeSamples, queueSamples, presentedFrames, droppedFrames;
    /// <summary>
    /// Input needs a layout, no switch in progress, neither the secure-desktop nor the host-input
    /// status, and a non-empty on-screen image.
    /// </summary>
    private bool CanInput {
        get {
            return layout != null && !waitingForDisplay &&
                (desktopStatus & (StatusSecureDesktop | StatusHostInput)) == 0 &&
                !surface.ImageBounds.IsEmpty;
        }
    }
    /// <summary>
    /// Bitmask of held mouse buttons, with bit positions from ButtonIndex. While it is non-zero,
    /// moves outside the image are still forwarded so drags continue.
    /// </summary>
    private int buttons;
    private DisplayLayout layout;
    private byte desktopStatus;
    /// <summary>
    /// Set by SwitchDisplay and SetQuality, and cleared by SetDisplays when the next layout
    /// arrives. Frames and cursors are discarded while it is set.
    /// </summary>
    private bool waitingForDisplay;
    /// <summary>
    /// Checked before a paste shortcut is forwarded; the default allows every paste.
    /// </summary>
    internal Func<bool> ClipboardCanPaste = () => true;

    /// <summary>
    /// Builds the toolbar, options menu, details panel and surface, wires input and statistics, and
    /// registers as a message filter that OnFormClosed removes.
    /// </summary>
    internal ViewerWindow(Session session, string deviceName, bool modern = false, string route = "Server") {
        this.session = session;
        this.modern = modern;
        this.route = route;
        Text = "Remoto | " + deviceName;
        Icon = AppTheme.Icon;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        ClientSize = new Size(1100, 650);
        MinimumSize = new Size(360, 260);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = AppTheme.Body;
        ForeColor = AppTheme.Ink;

        // LogicalToDeviceUnits here is the private version below, which goes through
        // Platform.DeviceUnits.
        toolbar.Padding = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(3), LogicalToDeviceUnits(6), LogicalToDeviceUnits(3));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        summary.Margin = new Padding(LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8), 0);
        summary.Height = LogicalToDeviceUnits(28);
        optionsButton = BarButton("Options ▾", "Scaling, stream quality, and connection details");
        fullScreenButton = BarButton("", "Full screen (F11)");
        fullScreenButton.AutoSize = false;
        fullScreenButton.Size = new Size(LogicalToDeviceUnits(34), LogicalToDeviceUnits(28));
        fullScreenButton.Paint += DrawFullScreenIcon;
        Button disconnect = BarButton("Disconnect", "End the remote control session");
        disconnect.ForeColor = BarDanger;
        disconnect.FlatAppearance.MouseOverBackColor = Color.FromArgb(110, 38, 42);
        disconnect.FlatAppearance.MouseDownBackColor = Color.FromArgb(135, 45, 50);
        // The column indexes match the ColumnStyles added above.
        toolbar.Controls.Add(monitors, 0, 0);
        toolbar.Controls.Add(summary, 1, 0);
        toolbar.Controls.Add(optionsButton, 2, 0);
        toolbar.Controls.Add(fullScreenButton, 3, 0);
        toolbar.Controls.Add(disconnect, 4, 0);
        monitors.TabIndex = 0;
        optionsButton.TabIndex = 1;
        fullScreenButton.TabIndex = 2;
        disconnect.TabIndex = 3;

        // MenuChoices passes each item's position as its value, so these texts must stay in
        // ViewScale order: Fit, Original, FitAndEnlarge.
        scaleItems = MenuChoices(
            value => SetViewScale(value),
            "Fit to window", "Actual size (100%)", "Fit and enlarge");
        // The quality items start disabled; RefreshDesktopStatus enables them once
        // qualityAvailable is true.
        qualityItems = MenuChoices(
            value => SetQuality(value),
            "Balanced (auto)", "Smooth (720p auto)", "Sharp text (native)", "Native video (auto)");
        string hint = modern
            ? "Sharp text preserves every pixel and uses more bandwidth. Native video keeps video compression enabled."
            : "Update both PCs to choose stream quality.";
        foreach (ToolStripMenuItem item in qualityItems) {
            item.ToolTipText = hint;
            item.Enabled = false;
        }
        options.Items.Add(MenuHeader("Scaling"));
        options.Items.AddRange(scaleItems);
        options.Items.Add(new ToolStripSeparator());
        options.Items.Add(MenuHeader("Stream quality"));
        options.Items.AddRange(qualityItems);
        options.Items.Add(new ToolStripSeparator());
        options.Items.Add(shortcutsItem);
        options.Items.Add(detailsItem);
        options.ShowItemToolTips = true;
        RefreshMenuChecks();
        // Anchoring at the button's bottom-right corner with BelowLeft lines the menu's right edge
        // up with the button.
        optionsButton.Click += delegate {
            options.Show(optionsButton, new Point(optionsButton.Width, optionsButton.Height),
                ToolStripDropDownDirection.BelowLeft);
        };
        // Returns focus to the surface, since key capture in PreFilterMessage requires
        // surface.Focused.
        options.Closed += delegate {
            if (!IsDisposed && !fullScreen) surface.Focus();
        };
        // The details panel stays hidden in full screen whatever the check state is.
        detailsItem.CheckedChanged += delegate { details.Visible = detailsItem.Checked && !fullScreen; };
        shortcutsItem.Click += delegate { ToggleShortcutCapture(); };

        details.Padding = new Padding(LogicalToDeviceUnits(10), LogicalToDeviceUnits(3), LogicalToDeviceUnits(10), LogicalToDeviceUnits(5));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int row = 0; row < details.RowCount; row++) details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        localPerformance.Visible = modern;
        details.Controls.Add(streamNotice, 0, 0);
        details.Controls.Add(performanceNotice, 0, 1);
        details.Controls.Add(localPerformance, 0, 2);
        details.Controls.Add(clipboardNotice, 0, 3);
        // Caps each AutoSize label at the panel's inner width so long text wraps instead of
        // widening the panel; Math.Max keeps the width at least 1.
        details.SizeChanged += delegate {
            int width = Math.Max(1, details.ClientSize.Width - details.Padding.Horizontal - 6);
            streamNotice.MaximumSize = performanceNotice.MaximumSize =
                clipboardNotice.MaximumSize = localPerformance.MaximumSize = new Size(width, 0);
        };

        // The GPU child control can cover the overlay when it becomes visible, so the overlay is
        // brought to the front again each time that happens.
        noticeOverlay = new NoticeOverlay(surface);
        surface.GpuVisibilityChanged = delegate { noticeOverlay.BringToFront(); };
        // Docking starts from the last control added, so the toolbar takes the top, details sits
        // below it, and the surface fills the rest.
        Controls.Add(surface);
        Controls.Add(details);
        Controls.Add(toolbar);
        disconnect.Click += delegate { Close(); };
        fullScreenButton.Click += delegate { ToggleFullScreen(); };
        Shown += delegate { surface.Focus(); };
        // Runs on the UI thread after a frame's first paint, adding its render time in
        // milliseconds.
        surface.Presented = delegate(double elapsed) {
            paintTotal += elapsed;
            presentedFrames++;
        };
        // Interlocked is used because QueueFrame also increments droppedFrames from decoder
        // threads.
        surface.Dropped = delegate { Interlocked.Increment(ref droppedFrames); };
        // A paint failure shows a persistent error and fails the whole session.
        surface.PresentationFailed = delegate(Exception error) {
            fatalNotice = "Display interrupted: " + error.Message;
            noticeOverlay.SetNotice(fatalNotice, NoticeTone.Error);
            session.Fail(fatalNotice);
        };
        // Moves outside the visible image are sent only while a button is held; SendMouse clamps
        // them to the image edge.
        surface.MouseMove += delegate(object sender, MouseEventArgs args) {
            if (CanInput && (surface.VisibleImageBounds.Contains(args.Location) || buttons != 0)) {
                SendMouse(PointerMove, args.Location, 0);
            }
        };
        // Pressing a button starts mouse capture so the matching MouseUp still arrives if the
        // pointer leaves the surface.
        surface.MouseDown += delegate(object sender, MouseEventArgs args) {
            int button = ButtonIndex(args.Button);
            if (!CanInput || button < 0 || !surface.VisibleImageBounds.Contains(args.Location)) return;
            surface.Focus();
            buttons |= 1 << button;
            surface.Capture = true;
            SendMouse(PointerDown, args.Location, (short)button);
        };
        // An up for a button that was never recorded as down is ignored. Capture ends only when no
        // buttons remain, and SendMouse still checks CanInput.
        surface.MouseUp += delegate(object sender, MouseEventArgs args) {
            int button = ButtonIndex(args.Button);
            if (button < 0 || (buttons & (1 << button)) == 0) return;
            SendMouse(PointerUp, args.Location, (short)button);
            buttons &= ~(1 << button);
            if (buttons == 0) surface.Capture = false;
        };
        // The vertical wheel Delta is sent unchanged as the signed data value.
        surface.MouseWheel += delegate(object sender, MouseEventArgs args) {
            if (surface.VisibleImageBounds.Contains(args.Location)) SendMouse(PointerWheel, args.Location, (short)args.Delta);
        };
        // Losing focus or capture, or deactivating the window, sends a release so no key or button
        // stays held on the host.
        surface.LostFocus += delegate { Release(); };
        surface.MouseCaptureChanged += delegate { if (!surface.Capture && buttons != 0) Release(); };
        Deactivate += delegate { Release(); };
        // Each tick applies the newest statistics. Rates are computed only once at least 1000 ms
        // have passed since the last restart.
        statisticsTimer.Tick += delegate {
            StreamStatistics metrics = Interlocked.Exchange(ref pendingStatistics, null);
            if (metrics != null) SetStatistics(metrics);
            // For example, 1.25 s with 75 updates and 2,500,000 bytes gives 60 received/s and
            // 2,500,000 × 8 / 1.25 / 1,000,000 = 16.0 Mbit/s.
            if (statistics.ElapsedMilliseconds >= 1000) {
                double seconds = statistics.Elapsed.TotalSeconds;
                int frames = Interlocked.Exchange(ref receivedUpdates, 0);
                long bytes = Interlocked.Exchange(ref receivedBytes, 0);
                var feedback = new ViewerFeedback();
                // Decode totals are written by QueueFrame on decoder threads, so they are read and
                // reset under the lock. The queue and paint totals below belong to the UI thread.
                lock (presentationGate) {
                    feedback.Decode = decodeSamples == 0 ? 0 : decodeTotal / decodeSamples;
                    decodeSamples = 0;
                    decodeTotal = 0;
                }
                feedback.Queue = queueSamples == 0 ? 0 : queueTotal / queueSamples;
                feedback.Paint = presentedFrames == 0 ? 0 : paintTotal / presentedFrames;
                feedback.Presented = presentedFrames;
                feedback.Dropped = Interlocked.Exchange(ref droppedFrames, 0);
                streamNotice.Text = receivedSize.IsEmpty
                    ? "Waiting for the desktop…"
                    : string.Format("{0} · {1} · {2} × {3} · {4:F0} received/s · {5:F0} presented/s · {6:F1} Mbit/s",
                        route, streamMode, receivedSize.Width, receivedSize.Height,
                        frames / seconds, presentedFrames / seconds, bytes * 8 / seconds / 1000000);
                streamSummary = receivedSize.IsEmpty
                    ? "Waiting for the desktop…"
                    : string.Format("{0} · {1} × {2} · {3:F0} fps · {4:F1} Mbit/s",
                        route, receivedSize.Width, receivedSize.Height,
                        presentedFrames / seconds, bytes * 8 / seconds / 1000000);
                // Feedback goes to the host only after EnableStreaming.
                if (streamReady) {
                    Send(feedback.Packet());
                    localPerformance.Text = string.Format(
                        "Capture {0:F1} ms · Encode {1:F1} ms · Decode {2:F1} ms · UI wait {3:F1} ms · Render {4:F1} ms · Dropped {5}",
                        hostCapture, hostEncode, feedback.Decode, feedback.Queue, feedback.Paint, feedback.Dropped);
                }
                // Starts a new measurement window.
                queueTotal = paintTotal = 0;
                queueSamples = presentedFrames = 0;
                statistics.Restart();
            }
            // Runs on every tick, so a transient message is replaced within about 250 ms of its
            // deadline.
            RefreshSummary();
        };
        Application.AddMessageFilter(this);
        statisticsTimer.Start();
    }
    /// <summary>
    /// Switches between a borderless window covering the current screen and the saved windowed
    /// bounds and state.
    /// </summary>
    private void ToggleFullScreen() {
        // Held input is released only when this surface was the one capturing it.
        if (surface.Focused && CanInput) Release();
        SuspendLayout();
        try {
            fullScreen = !fullScreen;
            if (fullScreen) {
                Rectangle area = Screen.FromControl(this).Bounds;
                // Setting Normal before reading Bounds saves the restored rectangle rather than
                // the maximized one.
                windowedState = WindowState;
                WindowState = FormWindowState.Normal;
                windowedBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = area;
            } else {
                FormBorderStyle = FormBorderStyle.Sizable;
                // The bounds are restored before the state, so a window that was maximized is
                // maximized again last.
                Bounds = windowedBounds;
                WindowState = windowedState;
            }
            toolbar.Visible = !fullScreen;
            details.Visible = !fullScreen && detailsItem.Checked;
        } finally {
            ResumeLayout();
        }
        // The overlay is raised again after the layout change, then focus returns to the surface.
        noticeOverlay.BringToFront();
        surface.Focus();
    }
    /// <summary>
    /// Flat toolbar button with a tooltip. A button with empty text, such as full screen, uses its
    /// description as its accessible name.
    /// </summary>
    private Button BarButton(string text, string description) {
        var button = new Button {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Text = text,
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
            BackColor = BarBack, ForeColor = BarText, Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(LogicalToDeviceUnits(2), 0, 0, 0),
            Padding = new Padding(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(6), 0),
            MinimumSize = new Size(0, LogicalToDeviceUnits(28)),
            AccessibleName = text.Length == 0 ? description : text,
            AccessibleDescription = description
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = BarHover;
        button.FlatAppearance.MouseDownBackColor = BarPressed;
        toolbarTips.SetToolTip(button, description);
        return button;
    }
    /// <summary>
    /// Non-clickable section label for the options menu.
    /// </summary>
    private static ToolStripItem MenuHeader(string text) {
        return new ToolStripLabel(text) {
            ForeColor = AppTheme.Muted, Font = new Font("Segoe UI Semibold", 8.5F),
            Margin = new Padding(0, 4, 0, 1)
        };
    }
    /// <summary>
    /// Each handler captures its own copy of the index; the for variable is shared, and closing
    /// over it would give every item the final value.
    /// </summary>
    private static ToolStripMenuItem[] MenuChoices(Action<int> selected, params string[] texts) {
        var items = new ToolStripMenuItem[texts.Length];
        for (int index = 0; index < texts.Length; index++) {
            int captured = index;
            items[index] = new ToolStripMenuItem(texts[index]);
            items[index].Click += delegate { selected(captured); };
        }
        return items;
    }
    /// <summary>
    /// Checks the one item whose index equals the current value.
    /// </summary>
    private void RefreshMenuChecks() {
        for (int index = 0; index < scaleItems.Length; index++) scaleItems[index].Checked = index == (int)viewScale;
        for (int index = 0; index < qualityItems.Length; index++) qualityItems[index].Checked = index == quality;
    }
    /// <summary>
    /// Scaling is purely local: nothing is sent to the host.
    /// </summary>
    private void SetViewScale(int selected) {
        viewScale = (ViewScale)selected;
        RefreshMenuChecks();
        surface.SetScale(viewScale);
    }
    /// <summary>
    /// Ignored while unavailable, while a switch is pending, or when the choice is unchanged.
    /// Otherwise the image is cleared and frames are discarded until the host's next layout reaches
    /// SetDisplays.
    /// </summary>
    private void SetQuality(int selected) {
        if (!qualityAvailable || layout == null || waitingForDisplay || selected == quality) return;
        quality = selected;
        RefreshMenuChecks();
        Release();
        ClearPendingFrame();
        surface.Clear();
        waitingForDisplay = true;
        SendDesktopInput(new byte[] { CommandQuality, (byte)selected });
        RefreshDesktopStatus();
    }
    /// <summary>
    /// The text replaces the summary for TransientMilliseconds (6000 ms).
    /// </summary>
    private void ShowTransient(string text) {
        transientText = text;
        transientUntil = Environment.TickCount + TransientMilliseconds;
        RefreshSummary();
    }
    /// <summary>
    /// The summary shows, in priority order, an unexpired transient message, the local-control
    /// warning, or the stream summary.
    /// </summary>
    private void RefreshSummary() {
        bool transient = transientText != null && transientUntil - Environment.TickCount > 0;
        if (!transient) transientText = null;
        bool hostInput = (desktopStatus & StatusHostInput) != 0;
        string text = transient ? transientText
            : hostInput ? "Local control active" : streamSummary;
        // The text is assigned only when it differs from the current text.
        if (summary.Text != text) summary.Text = text;
        summary.ForeColor = transient ? BarText : hostInput ? BarWarning : BarMuted;
    }
    /// <summary>
    /// Draws four corner brackets of a 12-pixel square with 4-pixel arms, scaled by DPI / 96. At
    /// 144 DPI the scale is 1.5, giving an 18-pixel square, 6-pixel arms and a 2.25-pixel pen.
    /// </summary>
    private static void DrawFullScreenIcon(object sender, PaintEventArgs e) {
        var button = (Button)sender;
        float scale = Platform.DeviceDpi(button) / 96F;
        float size = 12F * scale, corner = 4F * scale;
        float left = (button.Width - size) / 2, top = (button.Height - size) / 2;
        float right = left + size, bottom = top + size;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(button.ForeColor, 1.5F * scale)) {
            e.Graphics.DrawLines(pen, new[] {
                new PointF(left, top + corner), new PointF(left, top), new PointF(left + corner, top)});
            e.Graphics.DrawLines(pen, new[] {
                new PointF(right - corner, top), new PointF(right, top), new PointF(right, top + corner)});
            e.Graphics.DrawLines(pen, new[] {
                new PointF(right, bottom - corner), new PointF(right, bottom), new PointF(right - corner, bottom)});
            e.Graphics.DrawLines(pen, new[] {
                new PointF(left + corner, bottom), new PointF(left, bottom), new PointF(left, bottom - corner)});
        }
    }
    /// <summary>
    /// GDI+ path for image updates. It counts traffic even when the image is discarded during a
    /// switch or on the secure desktop, and it needs a layout first.
    /// </summary>
    internal void Display(DesktopUpdate update, Image frame, string mode = "JPEG/PNG") {
        if (layout == null) throw new InvalidDataException("Missing display layout.");
        // The header bytes are counted per update as well as the image bytes.
        Interlocked.Add(ref receivedBytes, update.Image.Length + DesktopUpdate.HeaderSize);
        Interlocked.Increment(ref receivedUpdates);
        // receivedSize and streamMode feed the statistics text.
        receivedSize = update.Desktop;
        streamMode = mode;
        if (frame != null && !waitingForDisplay && (desktopStatus & StatusSecureDesktop) == 0) {
            surface.Display(update, frame);
        }
    }
    /// <summary>
    /// Adds traffic that does not pass through Display to the byte rate.
    /// </summary>
    internal void ReceivedBytes(int bytes) {
        Interlocked.Add(ref receivedBytes, bytes);
    }

    /// <summary>
    /// Runs once; the refresh lets the quality menu become available.
    /// </summary>
    internal void EnableStreaming() {
        if (streamReady) return;
        streamReady = true;
        RefreshDesktopStatus();
    }

    /// <summary>
    /// Clearing the layout makes CanInput false, and Release sends nothing until the next
    /// SetDisplays. The cursor state is replaced under the lock because QueueCursor reads it from
    /// other threads.
    /// </summary>
    internal void ResetForFailover(string newRoute, string notice) {
        route = newRoute;
        layout = null;
        streamReady = false;
        waitingForDisplay = false;
        desktopStatus = 0;
        lock (presentationGate) {
            receivedCursor = new ReceivedCursorState();
        }
        ClearPendingFrame();
        surface.Clear();
        RefreshDesktopStatus();
        ShowTransient(notice);
    }

    /// <summary>
    /// Exchange is used for the doubles so the timer never reads a half-written value.
    /// </summary>
    internal void SetHostTimings(double capture, double encode) {
        Interlocked.Exchange(ref hostCapture, capture);
        Interlocked.Exchange(ref hostEncode, encode);
    }

    /// <summary>
    /// Called from decoding threads and takes ownership of the frame. A frame that arrives while
    /// the window is disposed or the session is stopping is disposed at once. A pending frame that
    /// was not yet shown is disposed and counted as dropped.
    /// </summary>
    internal void QueueFrame(DecodedVideoFrame frame, string mode, double decode) {
        bool schedule;
        lock (presentationGate) {
            if (IsDisposed || session.Stopped.IsCancellationRequested) {
                frame.Dispose();
                return;
            }
            if (pendingFrame != null) {
                pendingFrame.Dispose();
                Interlocked.Increment(ref droppedFrames);
            }
            pendingFrame = frame;
            pendingMode = mode;
            pendingAt = Stopwatch.GetTimestamp();
            decodeTotal += decode;
            decodeSamples++;
            Interlocked.Increment(ref receivedUpdates);
            // Only the first frame since the last PresentLatest schedules a call; later frames
            // only replace pendingFrame.
            schedule = !presentationScheduled;
            presentationScheduled = true;
        }
        if (schedule) BeginInvoke(new Action(PresentLatest));
    }

    /// <summary>
    /// UI-thread half of QueueFrame. It takes the newest frame and clears the scheduled flag, so
    /// the next queued frame schedules again.
    /// </summary>
    private void PresentLatest() {
        DecodedVideoFrame frame;
        string mode;
        long queuedAt;
        lock (presentationGate) {
            frame = pendingFrame;
            pendingFrame = null;
            mode = pendingMode;
            queuedAt = pendingAt;
            presentationScheduled = false;
        }
        // The frame can be null when ClearPendingFrame emptied it after the call was scheduled.
        if (frame == null) return;
        if (IsDisposed || waitingForDisplay || (desktopStatus & StatusSecureDesktop) != 0) {
            frame.Dispose();
            return;
        }
        // Converts timestamp ticks to milliseconds; for example, 30,000 ticks at 10,000,000 per
        // second add 3 ms.
        queueTotal += (Stopwatch.GetTimestamp() - queuedAt) * 1000.0 / Stopwatch.Frequency;
        queueSamples++;
        receivedSize = frame.Size;
        streamMode = mode;
        // On success the surface owns the frame. If Display throws, the frame is disposed here and
        // the error is reported like a paint failure.
        try {
            surface.Display(frame);
        } catch (Exception error) {
            frame.Dispose();
            surface.PresentationFailed(error);
        }
    }

    /// <summary>
    /// receivedCursor.Accept decides whether an update counts. At most one presentation is
    /// scheduled at a time, and it reads the newest state when it runs.
    /// </summary>
    internal void QueueCursor(RemoteCursor update) {
        lock (presentationGate) {
            if (IsDisposed || session.Stopped.IsCancellationRequested) return;
            if (!receivedCursor.Accept(update) || cursorScheduled) return;
            cursorScheduled = true;
        }
        BeginInvoke(new Action(delegate {
            // The flag is cleared before presenting, so an update that arrives meanwhile schedules
            // another pass.
            lock (presentationGate) cursorScheduled = false;
            PresentLatestCursor();
        }));
    }

    /// <summary>
    /// Only a cursor whose revision matches the current layout is shown; nothing is shown while
    /// hidden or switching.
    /// </summary>
    private void PresentLatestCursor() {
        if (IsDisposed || waitingForDisplay || layout == null ||
            (desktopStatus & StatusSecureDesktop) != 0) return;
        RemoteCursor cursor;
        lock (presentationGate) cursor = receivedCursor.Latest;
        if (cursor == null || cursor.Revision != layout.Revision) return;
        try {
            surface.SetCursor(cursor);
        } catch (Exception error) {
            surface.PresentationFailed(error);
        }
    }

    /// <summary>
    /// Disposes a queued frame that was never shown, under the same lock that QueueFrame uses.
    /// </summary>
    private void ClearPendingFrame() {
        lock (presentationGate) {
            if (pendingFrame != null) {
                pendingFrame.Dispose();
                pendingFrame = null;
            }
        }
    }

    /// <summary>
    /// The text appears in the details panel and briefly in the summary.
    /// </summary>
    internal void SetClipboardStatus(string text) {
        clipboardNotice.Text = text;
        ShowTransient(text);
    }

    /// <summary>
    /// Called from another thread; the timer applies the value on the UI thread.
    /// </summary>
    internal void QueueStatistics(StreamStatistics metrics) {
        Interlocked.Exchange(ref pendingStatistics, metrics);
    }
    /// <summary>
    /// For example, a bitrate of 8,500,000 shows as "8.5 Mbit/s target".
    /// </summary>
    private void SetStatistics(StreamStatistics metrics) {
        string encoder = metrics.Encoder == EncoderHardware
            ? "Remote GPU encoder"
            : metrics.Encoder == EncoderCpu ? "Remote H.264 CPU encoder" : "JPEG/PNG";
        string target = metrics.Encoder == EncoderJpeg
            ? "JPEG Q" + metrics.Quality
            : string.Format("{0:F1} Mbit/s target", metrics.Bitrate / 1000000.0);
        performanceNotice.Text = string.Format(
            "{0} · {1} · Target {2} fps · Processing {3:F0} ms · Send wait {4:F0} ms · Queue {5:F0} ms",
            encoder, target, metrics.FramesPerSecond, metrics.Work, metrics.Blocked, metrics.Queue);
        performanceNotice.Visible = true;
    }
    /// <summary>
    /// Layout revisions must strictly increase; an equal or lower one throws. Release runs before
    /// the assignment, so it is sent with the old layout's revision.
    /// </summary>
    internal void SetDisplays(DisplayLayout updated) {
        if (layout != null && updated.Revision <= layout.Revision) {
            throw new InvalidDataException("Out-of-order display layout.");
        }
        if (layout != null) Release();
        layout = updated;
        ClearPendingFrame();
        waitingForDisplay = false;
        surface.Clear();
        // The surface gets the selected display's native size for cursor placement.
        surface.SetRemoteDesktop(layout.Displays[layout.Selected].Bounds.Size,
            (desktopStatus & StatusHostInput) != 0);
        // Shows a cursor that arrived before this layout and already carries its revision.
        PresentLatestCursor();
        UpdateMonitorButtons();
        RefreshDesktopStatus();
    }

    /// <summary>
    /// Hides Control.LogicalToDeviceUnits so that every size in this form is scaled through
    /// Platform.DeviceUnits.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) { return Platform.DeviceUnits(this, value); }

    /// <summary>
    /// Reuses buttons by index, disposes extras from the end and creates missing ones. The bar is
    /// shown only when there is more than one display.
    /// </summary>
    private void UpdateMonitorButtons() {
        monitors.SuspendLayout();
        try {
            while (monitorButtons.Count > layout.Displays.Length) {
                int index = monitorButtons.Count - 1;
                CheckBox button = monitorButtons[index];
                monitorButtons.RemoveAt(index);
                toolbarTips.SetToolTip(button, null);
                button.Dispose();
            }
            for (int index = 0; index < layout.Displays.Length; index++) {
                if (index == monitorButtons.Count) AddMonitorButton(index);
                Display display = layout.Displays[index];
                CheckBox button = monitorButtons[index];
                button.Checked = index == layout.Selected;
                button.FlatAppearance.BorderColor = button.Checked ? BarAccent : BarBack;
                button.AccessibleName = string.Format("Display {0}{1}",
                    index + 1, display.Primary ? " (primary)" : "");
                button.AccessibleDescription = string.Format("{0} × {1}",
                    display.Bounds.Width, display.Bounds.Height);
                toolbarTips.SetToolTip(button, button.AccessibleName + " · " + button.AccessibleDescription);
            }
            monitors.Visible = monitorButtons.Count > 1;
        } finally {
            monitors.ResumeLayout();
        }
    }

    /// <summary>
    /// Tag holds the one-based number drawn on the button. With AutoCheck off, the checked state
    /// changes only when a new layout arrives.
    /// </summary>
    private void AddMonitorButton(int index) {
        var button = new CheckBox {
            Appearance = Appearance.Button, AutoCheck = false, AutoSize = false,
            FlatStyle = FlatStyle.Flat, Text = "", Tag = index + 1,
            Cursor = Cursors.Hand, Size = new Size(LogicalToDeviceUnits(46), LogicalToDeviceUnits(28)),
            Margin = new Padding(0, 0, LogicalToDeviceUnits(2), 0),
            BackColor = BarBack, ForeColor = BarText, UseVisualStyleBackColor = false,
            TabIndex = index
        };
        button.FlatAppearance.CheckedBackColor = BarHover;
        button.FlatAppearance.MouseOverBackColor = BarHover;
        button.FlatAppearance.MouseDownBackColor = BarPressed;
        button.Click += delegate { SwitchDisplay(index); };
        button.Paint += DrawMonitorIcon;
        monitorButtons.Add(button);
        monitors.Controls.Add(button);
    }

    /// <summary>
    /// Draws a 15×10 monitor outline with a stand 8 pixels from the left, and the display number
    /// from 27 pixels, all scaled by DPI / 96.
    /// </summary>
    private static void DrawMonitorIcon(object sender, PaintEventArgs e) {
        var button = (CheckBox)sender;
        float scale = Platform.DeviceDpi(button) / 96F;
        float left = 8 * scale, top = (button.Height - 14 * scale) / 2;
        Color color = !button.Enabled ? BarMuted : button.Checked ? BarAccent : BarText;
        using (var pen = new Pen(color, 1.4F * scale)) {
            e.Graphics.DrawRectangle(pen, left, top, 15 * scale, 10 * scale);
            e.Graphics.DrawLine(pen, left + 7.5F * scale, top + 10 * scale,
                left + 7.5F * scale, top + 14 * scale);
            e.Graphics.DrawLine(pen, left + 4 * scale, top + 14 * scale,
                left + 11 * scale, top + 14 * scale);
        }
        var textBounds = Rectangle.FromLTRB((int)(27 * scale), 0, button.Width - (int)(3 * scale), button.Height);
        using (var font = new Font(button.Font, button.Checked ? FontStyle.Bold : FontStyle.Regular))
            TextRenderer.DrawText(e.Graphics, button.Tag.ToString(), font, textBounds, color,
                TextFormatFlags.NoClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Entering the host-input or secure-desktop state releases held input, and the secure desktop
    /// also clears the image. Leaving the secure desktop shows the latest cursor again.
    /// </summary>
    internal void SetDesktopStatus(byte updated) {
        if ((updated & StatusHostInput) != 0 && (desktopStatus & StatusHostInput) == 0) Release();
        if ((updated & StatusSecureDesktop) != 0 && (desktopStatus & StatusSecureDesktop) == 0) {
            Release();
            surface.Clear();
        }
        // Computed before desktopStatus is overwritten, since it compares the old value with the
        // new one.
        bool restoredInput = (desktopStatus & StatusSecureDesktop) != 0 &&
            (updated & StatusSecureDesktop) == 0;
        desktopStatus = updated;
        if (layout != null) surface.SetRemoteDesktop(layout.Displays[layout.Selected].Bounds.Size,
            (updated & StatusHostInput) != 0);
        if (restoredInput) PresentLatestCursor();
        RefreshDesktopStatus();
    }

    /// <summary>
    /// Notices are chosen in priority order: fatal error, secure desktop, display switch, local
    /// owner input, then UAC. With none of these, the overlay gets empty text.
    /// </summary>
    private void RefreshDesktopStatus() {
        bool temporarilyUnavailable = (desktopStatus & StatusSecureDesktop) != 0;
        qualityAvailable = modern && streamReady && layout != null && !waitingForDisplay;
        foreach (ToolStripMenuItem item in qualityItems) item.Enabled = qualityAvailable;
        foreach (CheckBox button in monitorButtons) button.Enabled = !waitingForDisplay;
        string text = "";
        NoticeTone tone = NoticeTone.Info;
        if (fatalNotice != null) {
            text = fatalNotice;
            tone = NoticeTone.Error;
        } else if (temporarilyUnavailable) {
            text = "Screen temporarily unavailable · Streaming will resume shortly";
            tone = NoticeTone.Warning;
        } else if (waitingForDisplay) {
            text = "Switching displays…";
        } else if ((desktopStatus & StatusHostInput) != 0) {
            text = "The owner is using this PC · Remote control will resume automatically";
            tone = NoticeTone.Warning;
        } else if ((desktopStatus & StatusUacActive) != 0) {
            text = "Windows blocked remote input · Check UAC on the remote PC";
            tone = NoticeTone.Error;
        }
        noticeOverlay.SetNotice(text, tone);
        RefreshSummary();
    }

    /// <summary>
    /// Out-of-range indexes and clicks during a pending switch are ignored, and clicking the
    /// current display only refocuses. Otherwise held input is released, frames wait, and the index
    /// is sent.
    /// </summary>
    private void SwitchDisplay(int selected) {
        if (layout == null || selected >= layout.Displays.Length || waitingForDisplay) return;
        if (selected == layout.Selected) {
            surface.Focus();
            return;
        }
        Release();
        waitingForDisplay = true;
        surface.Clear();
        SendDesktopInput(new byte[] { CommandDisplay, (byte)selected });
        RefreshDesktopStatus();
        surface.Focus();
    }

    /// <summary>
    /// The returned index is the bit position in the buttons mask and the data value of PointerDown
    /// and PointerUp; -1 means the button is not forwarded.
    /// </summary>
    private static int ButtonIndex(MouseButtons button) {
        switch (button) {
            case MouseButtons.Left: return 0;
            case MouseButtons.Right: return 1;
            case MouseButtons.Middle: return 2;
            case MouseButtons.XButton1: return 3;
            case MouseButtons.XButton2: return 4;
            default: return -1;
        }
    }

    /// <summary>
    /// Maps a point to 0–65535 across the image after clamping it to the visible part. With the
    /// image at left 100 and width 1001, x = 600 gives (600 − 100) × 65535 / 1000 = 32767, and the
    /// last pixel gives 65535.
    /// </summary>
    private void SendMouse(byte action, Point point, short data) {
        if (!CanInput) return;
        var image = surface.ImageBounds;
        // A width or height below 2 would make the divisor below zero or negative.
        if (image.Width < 2 || image.Height < 2) return;
        var visible = surface.VisibleImageBounds;
        int x = (Math.Max(visible.Left, Math.Min(visible.Right - 1, point.X)) - image.Left) * 65535 / (image.Width - 1);
        int y = (Math.Max(visible.Top, Math.Min(visible.Bottom - 1, point.Y)) - image.Top) * 65535 / (image.Height - 1);
        SendDesktopInput(new byte[] {
            CommandPointer, action, (byte)x, (byte)(x >> 8),
            (byte)y, (byte)(y >> 8), (byte)data, (byte)(data >> 8)
        });
    }

    /// <summary>
    /// Returning true swallows the message. F11 is handled before the capture check so full screen
    /// works even when input is blocked; Alt+F4 and messages without a scan code go to Windows.
    /// </summary>
    public bool PreFilterMessage(ref Message message) {
        if (Form.ActiveForm != this) return false;   // Never intercept another application's input.
        bool mayCapture = CanInput && surface.Focused;
        if (message.Msg == WmMouseHWheel && mayCapture) {
            // The message holds screen coordinates as signed 16-bit halves, so the short casts
            // keep negative positions. The wheel delta is the high word of WParam.
            long location = message.LParam.ToInt64();
            Point converted = surface.PointToClient(new Point(
                unchecked((short)location), unchecked((short)(location >> 16))));
            if (!surface.VisibleImageBounds.Contains(converted)) return false;
            SendMouse(PointerHorizontalWheel, converted, unchecked((short)(message.WParam.ToInt64() >> 16)));
            return true;
        }
        if (message.Msg != WmKeyDown && message.Msg != WmKeyUp &&
            message.Msg != WmSysKeyDown && message.Msg != WmSysKeyUp) return false;
        var key = (Keys)message.WParam.ToInt32();
        long lparam = Platform.KeyData(message.LParam.ToInt64());
        if (key == Keys.F11 && HandleFullScreenKey((message.Msg & 1) == 0, lparam)) return true;
        if (!mayCapture) return false;
        if (message.Msg == WmSysKeyDown && key == Keys.F4) return false;
        // Key data bits 16–23 hold the scan code.
        byte scan = (byte)(lparam >> 16);
        if (scan == 0) return false;
        // For example, a WM_KEYUP for an extended key has bit 24 set, so (lparam >> 23) & 2 is 2
        // and the flags are 1 | 2 = 3.
        byte flags = (byte)((message.Msg & 1) | ((int)(lparam >> 23) & 2));
        ForwardKey(key, scan, flags, ModifierKeys);
        return true;
    }

    /// <summary>
    /// Turns capture on or off. A Win32Exception is shown in a message box, and the check mark then
    /// keeps its previous state.
    /// </summary>
    private void ToggleShortcutCapture() {
        Release();
        try {
            if (shortcutCapture == null) {
                shortcutCapture = new ShortcutCapture(CaptureKey);
            } else {
                StopShortcutCapture();
            }
            shortcutsItem.Checked = shortcutCapture != null;
        } catch (Win32Exception error) {
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Clears the key tracking so stale entries cannot swallow later key-ups.
    /// </summary>
    private void StopShortcutCapture() {
        if (shortcutCapture == null) return;
        shortcutCapture.Dispose();
        shortcutCapture = null;
        consumedKeys.Clear();
        forwardedKeys.Clear();
    }

    /// <summary>
    /// Returns true to swallow the key. The identity keeps extended keys distinct: scan 29 without
    /// the extended flag gives 29, and with it (2 &lt;&lt; 7 = 256) gives 285.
    /// </summary>
    private bool CaptureKey(Keys key, byte scan, byte flags) {
        int identity = scan | ((flags & KeyExtendedFlag) << 7);
        bool down = (flags & KeyUpFlag) == 0;
        bool forwarding = CanInput && surface.Focused && ShortcutCapture.GetForegroundWindow() == Handle &&
            !session.Stopped.IsCancellationRequested;
        // A key-up is swallowed only if its key-down was; it is sent only if that key-down was
        // forwarded and forwarding is still allowed.
        if (!down) {
            if (!consumedKeys.Remove(identity)) return false;
            if (forwardedKeys.Remove(identity) && forwarding) {
                SendDesktopInput(new byte[] { CommandKey, flags, scan });
            }
            return true;
        }
        // Repeats of a consumed key stay swallowed; they are sent only when the first press was
        // forwarded.
        if (consumedKeys.Contains(identity)) {
            if (forwarding && forwardedKeys.ContainsKey(identity)) {
                ForwardKey(key, scan, flags, CapturedModifiers());
            }
            return true;
        }
        // A new key-down that cannot be forwarded is left to Windows and is not tracked.
        if (!forwarding) return false;

        consumedKeys.Add(identity);
        var modifiers = CapturedModifiers();
        // An unmodified F11, with no Windows key forwarded, toggles full screen later on the UI
        // queue instead of inside the callback. It is consumed but never forwarded, so its key-up
        // is swallowed and not sent.
        if (key == Keys.F11 && modifiers == Keys.None && !forwardedKeys.ContainsValue(Keys.LWin) &&
            !forwardedKeys.ContainsValue(Keys.RWin)) {
            BeginInvoke(new Action(delegate {
                if (!IsDisposed && Form.ActiveForm == this) ToggleFullScreen();
            }));
        } else if (ForwardKey(key, scan, flags, modifiers)) {
            forwardedKeys.Add(identity, key);
        }
        return true;
    }

    /// <summary>
    /// Builds modifiers only from keys already forwarded through capture, not from the local
    /// ModifierKeys state.
    /// </summary>
    private Keys CapturedModifiers() {
        Keys modifiers = Keys.None;
        if (forwardedKeys.ContainsValue(Keys.LControlKey) || forwardedKeys.ContainsValue(Keys.RControlKey))
            modifiers |= Keys.Control;
        if (forwardedKeys.ContainsValue(Keys.LShiftKey) || forwardedKeys.ContainsValue(Keys.RShiftKey))
            modifiers |= Keys.Shift;
        if (forwardedKeys.ContainsValue(Keys.LMenu) || forwardedKeys.ContainsValue(Keys.RMenu))
            modifiers |= Keys.Alt;
        return modifiers;
    }

    /// <summary>
    /// A Ctrl+V or Shift+Insert key-down is dropped while ClipboardCanPaste returns false, and a
    /// notice is posted. Key-ups always go through.
    /// </summary>
    private bool ForwardKey(Keys key, byte scan, byte flags, Keys modifiers) {
        bool pasteShortcut =
            (key == Keys.V && (modifiers & Keys.Control) != 0) ||
            (key == Keys.Insert && (modifiers & Keys.Shift) != 0);
        if ((flags & KeyUpFlag) == 0 && pasteShortcut && !ClipboardCanPaste()) {
            BeginInvoke(new Action(delegate {
                SetClipboardStatus("Paste was blocked while the remote clipboard was busy. Wait until it is ready, then paste again. If the transfer failed, copy again.");
            }));
            return false;
        }
        SendDesktopInput(new byte[] { CommandKey, flags, scan });
        return true;
    }

    /// <summary>
    /// Key-data bit 30 is set on auto-repeat, so only the first press toggles. F11 with any
    /// modifier is left to Windows. After a toggle, the repeats and the key-up are swallowed as
    /// well.
    /// </summary>
    private bool HandleFullScreenKey(bool down, long keyData) {
        if (down && (keyData & 1 << 30) == 0) {
            fullScreenKeyDown = ModifierKeys == Keys.None;
            if (fullScreenKeyDown) ToggleFullScreen();
        }
        if (!fullScreenKeyDown) return false;   // Leave unrelated modified keys to Windows.
        if (!down) fullScreenKeyDown = false;
        return true;
    }

    /// <summary>
    /// Turns [command][rest] into [command][4-byte revision][rest]; a 1-byte release becomes 5
    /// bytes. It needs a non-null layout.
    /// </summary>
    private void SendDesktopInput(byte[] packet) {
        var wrapped = new byte[packet.Length + 4];
        wrapped[0] = packet[0];
        Buffer.BlockCopy(BitConverter.GetBytes(layout.Revision), 0, wrapped, 1, 4);
        Buffer.BlockCopy(packet, 1, wrapped, 5, packet.Length - 1);
        Send(wrapped);
    }

    // Never block painting on either socket. A persistently full queue means the
    // network path is too slow; fail rather than allowing hostile backpressure.
    private void Send(byte[] packet) {
        // After Stop, packets are dropped without failing; a full queue while running fails the
        // session.
        if (!session.Stopped.IsCancellationRequested && !session.Input.TryAdd(packet)) {
            session.Fail("The input queue is full.");
        }
    }

    /// <summary>
    /// Local tracking is cleared first. After this, captured key-ups for keys that were forwarded
    /// are still swallowed but no longer sent, and the host is told to release everything.
    /// </summary>
    private void Release() {
        forwardedKeys.Clear();
        buttons = 0;
        surface.Capture = false;
        // Like every desktop command, the release names the layout it was aimed at; before the
        // first layout nothing can be held.
        if (layout != null) SendDesktopInput(new[] { CommandRelease });
    }

    /// <summary>
    /// Stopping the session first makes QueueFrame and QueueCursor drop later arrivals before the
    /// pending frame is cleared.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        session.Stop();
        statisticsTimer.Dispose();
        ClearPendingFrame();
        Application.RemoveMessageFilter(this);
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Disposes the shortcut capture and the components that are not child controls.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            StopShortcutCapture();
            noticeOverlay.Dispose();
            toolbarTips.Dispose();
            options.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Holds the current bitmap or decoded frame and computes the viewport and scaled image
    /// rectangle for the chosen scale. It paints through GDI+ in OnPaint or through the GPU child
    /// and VideoPresenter, and keeps the cursor view aligned.
    /// </summary>
    private sealed class Surface : Control {
        /// <summary>
        /// This is either a bitmap owned here (GDI+ path) or the Bitmap of videoFrame; ClearFrame
        /// disposes only the owner.
        /// </summary>
        private Bitmap image;
        private DecodedVideoFrame videoFrame;
        private readonly GpuSurface gpu;
        private readonly CursorView cursor;
        private Size nativeDesktop;
        private bool ownerControl;
        /// <summary>
        /// True from a new decoded frame until its first paint is reported. A frame replaced while
        /// this is still true counts as dropped.
        /// </summary>
        private bool pendingPresentation;
        internal Action<double> Presented;
        internal Action Dropped;
        internal Action<Exception> PresentationFailed;
        internal Action GpuVisibilityChanged;
        private readonly VideoPresenter presenter = new VideoPresenter();
        /// <summary>
        /// Turned off for good after a software-frame GPU present throws.
        /// </summary>
        private bool gpuBgraEnabled = VideoNative.Available;

        /// <summary>
        /// The client area minus any visible scrollbars.
        /// </summary>
        private Rectangle viewport;
        private ViewScale scale = ViewScale.Fit;

        /// <summary>
        /// A decoded frame's size takes precedence over the bitmap's size.
        /// </summary>
        private Size FrameSize {
            get { return videoFrame == null ? image == null ? Size.Empty : image.Size : videoFrame.Size; }
        }

        /// <summary>
        /// Hardware frames always use the GPU; software frames with a bitmap use it only while BGRA
        /// presentation is enabled.
        /// </summary>
        private bool UseGpuPresenter(DecodedVideoFrame frame) {
            return frame != null && (frame.Hardware ||
                (gpuBgraEnabled && frame.Bitmap != null));
        }

        internal Rectangle ImageBounds { get; private set; }
        /// <summary>
        /// The part of the image that is on screen; input hit tests and clamping use it.
        /// </summary>
        internal Rectangle VisibleImageBounds {
            get { return Rectangle.Intersect(viewport, ImageBounds); }
        }
        internal event EventHandler ViewChanged;

        private readonly HScrollBar horizontal = new HScrollBar { Visible = false };
        private readonly VScrollBar vertical = new VScrollBar { Visible = false };

        /// <summary>
        /// The GPU child covers the viewport, so its mouse events are routed through the surface's
        /// own handlers. The wheel is marked handled.
        /// </summary>
        internal Surface() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(23, 26, 32);
            Dock = DockStyle.Fill;
            TabStop = true;
            Controls.Add(horizontal);
            Controls.Add(vertical);
            gpu = new GpuSurface { Visible = false, TabStop = false };
            Controls.Add(gpu);
            gpu.Paint += delegate { PaintVideo(); };
            gpu.MouseMove += delegate(object sender, MouseEventArgs args) { OnMouseMove(args); };
            gpu.MouseDown += delegate(object sender, MouseEventArgs args) { OnMouseDown(args); };
            gpu.MouseUp += delegate(object sender, MouseEventArgs args) { OnMouseUp(args); };
            gpu.MouseWheel += delegate(object sender, MouseEventArgs args) {
                OnMouseWheel(args);
                var handled = args as HandledMouseEventArgs;
                if (handled != null) handled.Handled = true;
            };
            cursor = new CursorView(this);
            cursor.SetInputControl(gpu);
            horizontal.ValueChanged += delegate { PositionImage(); };
            vertical.ValueChanged += delegate { PositionImage(); };
        }

        /// <summary>
        /// Copies one update rectangle into a persistent bitmap. A size change needs an update
        /// covering the whole desktop, or it throws. Any decoded frame is cleared first.
        /// </summary>
        internal void Display(DesktopUpdate update, Image frame) {
            if (videoFrame != null) ClearFrame();
            bool resized = image == null || image.Size != update.Desktop;
            if (resized) {
                if (update.Area != new Rectangle(Point.Empty, update.Desktop)) {
                    throw new InvalidDataException("A resized desktop needs a complete image.");
                }
                // The new bitmap is allocated before the old one is disposed.
                var replacement = new Bitmap(update.Desktop.Width, update.Desktop.Height, PixelFormat.Format32bppRgb);
                if (image != null) image.Dispose();
                image = replacement;
            }
            using (var graphics = Graphics.FromImage(image)) {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                // The clip keeps Mono's SourceCopy, which clears outside the drawn image, to the
                // update.
                graphics.SetClip(update.Area);
                graphics.DrawImageUnscaled(frame, update.Area.Location);
            }
            if (resized) {
                UpdateViewport();
                return;
            }
            // Invalidates only the updated area, scaled to screen and padded by 2 pixels. With a
            // 1920-wide image shown 960 wide, an area spanning 101–201 maps to floor(50.5) − 2 =
            // 48 through ceil(100.5) + 2 = 103, plus ImageBounds.Left.
            double scaleX = (double)ImageBounds.Width / image.Width;
            double scaleY = (double)ImageBounds.Height / image.Height;
            var invalidated = Rectangle.FromLTRB(
                ImageBounds.Left + (int)Math.Floor(update.Area.Left * scaleX) - 2,
                ImageBounds.Top + (int)Math.Floor(update.Area.Top * scaleY) - 2,
                ImageBounds.Left + (int)Math.Ceiling(update.Area.Right * scaleX) + 2,
                ImageBounds.Top + (int)Math.Ceiling(update.Area.Bottom * scaleY) + 2);
            // An area that is scrolled out of view invalidates nothing.
            invalidated.Intersect(viewport);
            if (invalidated.Width > 0 && invalidated.Height > 0) Invalidate(invalidated);
        }
        // Called after decode and queue delay have been measured.
        internal void Display(DecodedVideoFrame frame) {
            // Takes ownership of a decoded frame. The previous frame is disposed without hiding
            // the GPU child.
            bool resized = FrameSize != frame.Size;
            if (pendingPresentation && Dropped != null) Dropped();
            ClearFrame(false);
            videoFrame = frame;
            // image mirrors the frame's Bitmap so OnPaint can draw it on the GDI+ path.
            image = frame.Bitmap;
            pendingPresentation = true;
            bool gpuPresent = UseGpuPresenter(frame);
            // Detects the hidden-to-visible change that triggers GpuVisibilityChanged.
            bool showGpu = gpuPresent && !gpu.Visible;
            gpu.Visible = gpuPresent;
            if (showGpu && GpuVisibilityChanged != null) GpuVisibilityChanged();
            if (resized) UpdateViewport();
            if (!gpuPresent) {
                Invalidate();
            } else if (!resized && CanPresentNow()) {
                // Unchanged dimensions can reuse the validated viewport and swap
                // chain, so presenting now avoids adding a Windows timer interval
                // to the measured pipeline. Resize and minimize remain deferred.
                PaintVideo();
            } else {
                gpu.Invalidate();
            }
        }
        /// <summary>
        /// Painting immediately needs a created handle, a visible child with non-zero size, and a
        /// form that is not minimized.
        /// </summary>
        private bool CanPresentNow() {
            Form form = FindForm();
            return gpu.IsHandleCreated && gpu.Visible && gpu.ClientSize.Width > 0 &&
                gpu.ClientSize.Height > 0 &&
                (form == null || form.WindowState != FormWindowState.Minimized);
        }

        internal void SetCursor(RemoteCursor update) {
            cursor.Apply(update);
        }
        /// <summary>
        /// Stored so PositionImage can lay the cursor out again after scrolling or rescaling.
        /// </summary>
        internal void SetRemoteDesktop(Size size, bool owner) {
            nativeDesktop = size;
            ownerControl = owner;
            cursor.Layout(ImageBounds, viewport, nativeDesktop, ownerControl);
        }
        /// <summary>
        /// hide is false when one decoded frame replaces another, so the GPU child stays visible.
        /// </summary>
        private void ClearFrame(bool hide = true) {
            if (videoFrame != null) {
                videoFrame.Dispose();
                videoFrame = null;
            } else if (image != null) {
                image.Dispose();
            }
            image = null;
            if (hide) gpu.Visible = false;
        }

        /// <summary>
        /// If Present returns false, no paint is reported. A failure on a software frame disables
        /// BGRA presentation and repaints through GDI+. A hardware failure goes to
        /// PresentationFailed, or is rethrown when no handler is set.
        /// </summary>
        private void PaintVideo() {
            if (!UseGpuPresenter(videoFrame)) return;
            long paintStarted = Stopwatch.GetTimestamp();
            try {
                if (presenter.Present(videoFrame, gpu.Handle, gpu.ClientSize,
                    ImageBounds, viewport)) {
                    ReportPaint(paintStarted);
                }
            } catch (Exception failure) {
                if (!videoFrame.Hardware) {
                    Trace.TraceWarning("GPU BGRA presentation unavailable; falling back to GDI+: " + failure.Message);
                    gpuBgraEnabled = false;
                    presenter.Dispose();
                    gpu.Visible = false;
                    Invalidate();
                    return;
                }
                Trace.TraceError("Desktop presentation failed: " + failure);
                if (PresentationFailed != null) PresentationFailed(failure);
                else throw;
            }
        }

        /// <summary>
        /// Reports each frame once. For example, 45,000 ticks at 10,000,000 per second is 4.5 ms.
        /// </summary>
        private void ReportPaint(long started) {
            if (!pendingPresentation) return;
            pendingPresentation = false;
            if (Presented != null) {
                Presented((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
            }
        }
        /// <summary>
        /// Drops the frame, its pending report and the cursor, then recomputes the layout for an
        /// empty frame.
        /// </summary>
        internal void Clear() {
            ClearFrame();
            pendingPresentation = false;
            cursor.Clear();
            UpdateViewport();
        }
        internal void SetScale(ViewScale selected) {
            scale = selected;
            UpdateViewport();
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            UpdateViewport();
        }

        /// <summary>
        /// Scrollbars appear only at Original scale. With a 1000×700 client, an 800-high frame and
        /// 17-pixel bars, the width test first fails (1000 is not above 1000), the vertical bar is
        /// needed, and the recheck against 983 then adds the horizontal bar.
        /// </summary>
        private void UpdateViewport() {
            Size client = ClientSize, frame = FrameSize;
            bool actual = scale == ViewScale.Original && !frame.IsEmpty &&
                client.Width > 0 && client.Height > 0;
            // Each scrollbar takes space from the other axis, so the width test is repeated after
            // the vertical decision.
            bool needsHorizontal = actual && frame.Width > client.Width;
            bool needsVertical = actual && frame.Height > client.Height - (needsHorizontal ? horizontal.Height : 0);
            needsHorizontal = actual && frame.Width > client.Width - (needsVertical ? vertical.Width : 0);
            viewport = new Rectangle(0, 0,
                Math.Max(0, client.Width - (needsVertical ? vertical.Width : 0)),
                Math.Max(0, client.Height - (needsHorizontal ? horizontal.Height : 0)));
            horizontal.SetBounds(0, viewport.Bottom, viewport.Width, horizontal.Height);
            vertical.SetBounds(viewport.Right, 0, vertical.Width, viewport.Height);
            if (gpu != null) gpu.Bounds = viewport;
            UpdateScrollBar(horizontal, needsHorizontal, frame.Width, viewport.Width);
            UpdateScrollBar(vertical, needsVertical, frame.Height, viewport.Height);
            PositionImage();
        }

        /// <summary>
        /// The highest reachable scrollbar Value is Maximum − LargeChange + 1. With an image of
        /// 2000 and a viewport of 800, Maximum is 1999 and Value stops at 1200. Hidden bars reset
        /// to 0 so they add no offset.
        /// </summary>
        private static void UpdateScrollBar(ScrollBar bar, bool visible, int imageSize, int viewportSize) {
            bar.Visible = visible;
            if (visible) {
                bar.Maximum = imageSize - 1;
                bar.LargeChange = Math.Max(1, viewportSize);
                bar.SmallChange = Math.Min(32, bar.LargeChange);
                bar.Value = Math.Min(bar.Value, bar.Maximum - bar.LargeChange + 1);
            } else {
                bar.Value = 0;
            }
        }

        /// <summary>
        /// Fit never enlarges, FitAndEnlarge may enlarge, and Original is 1:1. A smaller image is
        /// centered and scroll values shift it. A 1920×1080 frame in a 960×540 viewport gets factor
        /// 0.5. An 800×600 frame in a 1280×720 viewport under Fit is capped at factor 1 and placed
        /// at (240, 60).
        /// </summary>
        private void PositionImage() {
            var previous = ImageBounds;
            Size frame = FrameSize;
            if (frame.IsEmpty || viewport.Width == 0 || viewport.Height == 0) {
                ImageBounds = Rectangle.Empty;
            } else {
                double factor = 1;
                if (scale != ViewScale.Original) {
                    factor = Math.Min((double)viewport.Width / frame.Width,
                        (double)viewport.Height / frame.Height);
                    if (scale == ViewScale.Fit) factor = Math.Min(1, factor);
                }
                int width = Math.Max(1, (int)(frame.Width * factor));
                int height = Math.Max(1, (int)(frame.Height * factor));
                ImageBounds = new Rectangle(
                    Math.Max(0, (viewport.Width - width) / 2) - horizontal.Value,
                    Math.Max(0, (viewport.Height - height) / 2) - vertical.Value,
                    width, height);
            }
            // ViewChanged fires only when the rectangle actually changes.
            if (ImageBounds != previous && ViewChanged != null) {
                ViewChanged(this, EventArgs.Empty);
            }
            if (cursor != null) cursor.Layout(ImageBounds, viewport, nativeDesktop, ownerControl);
            if (gpu != null && gpu.Visible) gpu.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// On the GPU path the child paints. Otherwise a placeholder is drawn when there is no
        /// image, a 1:1 image is blitted, and any other size is scaled bilinearly.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            if (UseGpuPresenter(videoFrame)) return;
            if (image == null || ImageBounds.IsEmpty) {
                TextRenderer.DrawText(e.Graphics, "Waiting for the remote screen…", Font,
                    ClientRectangle, Color.FromArgb(184, 198, 216),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            // Clipping the same image avoids synthesizing a source rectangle.
            e.Graphics.SetClip(viewport, CombineMode.Intersect);
            long measurementStarted = Stopwatch.GetTimestamp();
            if (ImageBounds.Size == image.Size) {
                e.Graphics.DrawImageUnscaled(image, ImageBounds.Location);
            } else {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                e.Graphics.DrawImage(image, ImageBounds);
            }
            ReportPaint(measurementStarted);
        }

        /// <summary>
        /// An opaque child that paints no background, so the presenter's output is not painted
        /// over. It is not selectable, so keyboard focus stays on the surface.
        /// </summary>
        private sealed class GpuSurface : Control {
            internal GpuSurface() {
                SetStyle(ControlStyles.Selectable, false);
                SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                    ControlStyles.AllPaintingInWmPaint, true);
            }
            protected override void OnPaintBackground(PaintEventArgs e) { }
        }

        /// <summary>
        /// Disposes the cursor view, the presenter and whichever frame or bitmap is currently
        /// owned.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                cursor.Dispose();
                presenter.Dispose();
                ClearFrame();
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// The order must match the scaling menu texts, since items are indexed by these values.
    /// </summary>
    private enum ViewScale { Fit, Original, FitAndEnlarge }
}
