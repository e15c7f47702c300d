/*
 * Shows the operator license for the current Windows profile and lets the user activate a
 * 64-hex-digit code, verify an email for the free tier, or remove an activation. Server work goes
 * through two injected delegates, `load(code, deactivate)` and `verifyFreeEmail(address, code)`,
 * each run on a thread-pool task while `SetBusy` locks the inputs. Results go to `ShowLicense`,
 * which picks a status layout through `ShowStatus` and decides whether the email panel, retry link
 * and free-switch link are visible. The first load starts when the window is shown. The static
 * `Summarize` and `NeedsAttention` helpers derive a one-line summary and an attention flag from
 * the same license fields without needing a dialog instance.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LicenseDialog : Form {
    /// <summary>
    /// Background fill of the rounded status card for error states, used in place of
    /// `AppTheme.Tint`.
    /// </summary>
    private static readonly Color ErrorTint = Color.FromArgb(252, 238, 238);
    /// <summary>
    /// Headline colour for the two warning states: email verification pending, and a Pack with
    /// three or fewer sessions left.
    /// </summary>
    private static readonly Color WarningInk = Color.FromArgb(138, 82, 0);
    /// <summary>
    /// Fixed width of the single root column; the `feedback` label and the explanatory text wrap at
    /// this width.
    /// </summary>
    private const int ContentWidth = 400;
    /// <summary>
    /// The quoted 'at' is literal text. Dates are formatted with the invariant culture, so month
    /// abbreviations stay English whatever the user's locale.
    /// </summary>
    private const string DateFormat = "d MMM yyyy 'at' HH:mm";
    /// <summary>
    /// Takes an activation code, or null to reload the saved one, plus a flag that removes the
    /// activation. A null return means the code or saved license was not recognized. It is only
    /// invoked from `Task.Run`, never on the UI thread.
    /// </summary>
    private readonly Func<string, bool, OperatorLicense> load;
    /// <summary>
    /// Called with a null code to request an email code, or with the typed code to confirm it.
    /// Failure is signalled by throwing, and the exception message is shown to the user as is.
    /// </summary>
    private readonly Action<string, string> verifyFreeEmail;
    /// <summary>
    /// `RowCount` starts at 0 because `AddRow` increments it for every row it appends.
    /// </summary>
    private readonly TableLayoutPanel statusPanel = new TableLayoutPanel {
        AutoSize = true, ColumnCount = 1, RowCount = 0, Padding = new Padding(16, 13, 16, 14)
    };
    private readonly Label plan = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 14) };
    /// <summary>
    /// 368 is `ContentWidth` 400 minus the card's 16 + 16 horizontal padding, so text wraps inside
    /// the rounded card.
    /// </summary>
    private readonly Label detail = new Label {
        AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5F), MaximumSize = new Size(368, 0)
    };
    private readonly Label note = new Label { AutoSize = true, ForeColor = AppTheme.Muted, MaximumSize = new Size(368, 0) };
    private readonly LinkLabel retry = new LinkLabel { AutoSize = true, Text = "Retry", Visible = false };
    private readonly TableLayoutPanel emailPanel = new TableLayoutPanel {
        AutoSize = true, ColumnCount = 2, RowCount = 3, Visible = false
    };
    private readonly TextBox email = new TextBox { MaxLength = 254, AccessibleName = "Email address" };
    /// <summary>
    /// `MaxLength` 8 is also the exact length `UpdateControls` requires before Verify is enabled.
    /// </summary>
    private readonly TextBox emailCode = new TextBox { MaxLength = 8, AccessibleName = "8-digit email code" };
    private readonly Button sendEmailCode = MakeButton("Send code");
    private readonly Button confirmEmail = MakeButton("Verify");
    private readonly Label emailFeedback = new Label {
        AutoSize = true, MaximumSize = new Size(368, 0), Visible = false
    };
    private readonly TextBox input = new TextBox {
        UseSystemPasswordChar = true,
        BackColor = Color.White,
        ForeColor = AppTheme.Ink,
        MaxLength = 256,
        AccessibleName = "Activation code"
    };
    private readonly Button activate = MakeButton("Activate");
    private readonly Label feedback = new Label {
        AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Visible = false
    };
    private readonly LinkLabel useFree = new LinkLabel {
        AutoSize = true, Text = "Switch this profile to Remoto Free", Visible = false
    };
    private readonly Button close = MakeButton("Close");
    /// <summary>
    /// Read by the status panel's `Paint` handler. `ShowStatus` sets it and then invalidates the
    /// panel so the new colour is drawn.
    /// </summary>
    private Color statusFill = AppTheme.Tint;
    /// <summary>
    /// True while a server call is in flight; `UpdateControls` disables the inputs from it.
    /// </summary>
    private bool busy;

    /// <summary>
    /// True after any completed load, even one that returned no license, and reset to false when a
    /// load throws. `LoadStatus` also reads it to decide whether to show the "Checking"
    /// placeholder.
    /// </summary>
    internal bool Loaded { get; private set; }
    /// <summary>
    /// Null both before the first load and when the saved license was not recognized; `Loaded`
    /// tells the two apart. A failed reload leaves the previous value in place.
    /// </summary>
    internal OperatorLicense License { get; private set; }

    internal LicenseDialog(
            Func<string, bool, OperatorLicense> load,
            Action<string, string> verifyFreeEmail) {
        this.load = load;
        this.verifyFreeEmail = verifyFreeEmail;
        Text = "License";
        Icon = AppTheme.Icon;
        Font = AppTheme.Body;
        BackColor = Color.White;
        ForeColor = AppTheme.Ink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = MinimizeBox = MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Dpi;

        TableLayoutPanel root = new TableLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 0, Padding = new Padding(22, 18, 22, 18)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ContentWidth));

        statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The panel background is transparent, so only the rounded path painted below shows the
        // fill colour.
        statusPanel.BackColor = Color.Transparent;
        statusPanel.Paint += delegate(object sender, PaintEventArgs args) {
            // One pixel is subtracted so the path's right and bottom edges land inside the client
            // area. A collapsed panel skips painting.
            int width = statusPanel.ClientSize.Width - 1;
            int height = statusPanel.ClientSize.Height - 1;
            if (width <= 0 || height <= 0) return;
            using (GraphicsPath path = AppTheme.RoundedRectangle(
                    new Rectangle(0, 0, width, height),
                    Platform.DeviceUnits(statusPanel, 16)))
            using (SolidBrush brush = new SolidBrush(statusFill)) {
                args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                args.Graphics.FillPath(brush, path);
            }
        };
        // The rounded shape depends on the panel size, so a resize must repaint; otherwise corners
        // from the old size would remain.
        statusPanel.SizeChanged += delegate {
            statusPanel.Invalidate();
        };
        // The last `AddRow` argument is the bottom margin in pixels below that row.
        AddRow(statusPanel, new Label {
            AutoSize = true, Text = "Active plan for this Windows profile",
            ForeColor = AppTheme.Muted, Font = new Font("Segoe UI", 9)
        }, 4);
        AddRow(statusPanel, plan, 2);
        AddRow(statusPanel, detail, 6);
        AddRow(statusPanel, note, 0);
        emailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        emailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        emailPanel.BackColor = Color.Transparent;
        AppTheme.SetPlaceholder(email, "Email address");
        AppTheme.SetPlaceholder(emailCode, "8-digit email code");
        email.Anchor = emailCode.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        sendEmailCode.Anchor = confirmEmail.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        AppTheme.StyleButton(sendEmailCode, false, false);
        AppTheme.StyleButton(confirmEmail, true, false);
        emailPanel.Controls.Add(email, 0, 0);
        emailPanel.Controls.Add(sendEmailCode, 1, 0);
        emailPanel.Controls.Add(emailCode, 0, 1);
        emailPanel.Controls.Add(confirmEmail, 1, 1);
        emailPanel.Controls.Add(emailFeedback, 0, 2);
        emailPanel.SetColumnSpan(emailFeedback, 2);
        // The email form sits inside the status card and stays hidden until `ShowLicense` sees
        // `NeedsEmailVerification`.
        AddRow(statusPanel, emailPanel, 0);
        AddRow(statusPanel, retry, 0);
        // This is set after `AddRow`, because `AddRow` overwrites `Margin`.
        retry.Margin = new Padding(0, 6, 0, 0);
        AddRow(root, statusPanel, 22);

        AddRow(root, new Label {
            AutoSize = true, Text = "Activate a code", Font = new Font("Segoe UI Semibold", 10.5F)
        }, 2);
        AddRow(root, new Label {
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            ForeColor = AppTheme.Muted,
            Text = "Paste the 64-character code you received with Remoto Pack or Remoto Pro."
        }, 8);
        AppTheme.SetPlaceholder(input, "Activation code");
        TableLayoutPanel field = new TableLayoutPanel {
            AutoSize = true, ColumnCount = 1, RowCount = 0, Padding = new Padding(10, 10, 10, 9)
        };
        field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AppTheme.StyleSurface(field, Color.White, AppTheme.Border);
        input.BorderStyle = BorderStyle.None;
        field.Click += delegate { input.Focus(); };
        AddRow(field, input, 0);
        AppTheme.StyleButton(activate, true, false);
        TableLayoutPanel entry = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 1 };
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        field.Margin = new Padding(0, 0, 10, 0);
        field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        activate.Margin = Padding.Empty;
        activate.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
        entry.Controls.Add(field, 0, 0);
        entry.Controls.Add(activate, 1, 0);
        AddRow(root, entry, 8);
        AddRow(root, feedback, 0);

        // The separator's margin is also assigned after `AddRow` so the 18-pixel top gap is not
        // overwritten.
        Panel separator = new Panel { Height = 1, BackColor = AppTheme.Border };
        AddRow(root, separator, 16);
        separator.Margin = new Padding(0, 18, 0, 16);
        foreach (LinkLabel link in new[] { retry, useFree }) {
            link.LinkColor = AppTheme.Accent;
            link.ActiveLinkColor = Color.FromArgb(0, 82, 76);
            link.DisabledLinkColor = AppTheme.Muted;
            link.LinkBehavior = LinkBehavior.HoverUnderline;
        }
        AppTheme.StyleButton(close, false, false);
        TableLayoutPanel footer = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 1 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        useFree.Anchor = AnchorStyles.Left;
        useFree.Margin = new Padding(0, 0, 12, 0);
        close.Margin = Padding.Empty;
        footer.Controls.Add(useFree, 0, 0);
        footer.Controls.Add(close, 1, 0);
        AddRow(root, footer, 0);

        Controls.Add(root);
        // Activate is only the initial default button. The `Enter` handlers below swap
        // `AcceptButton` so that pressing Enter submits whichever field has focus.
        AcceptButton = activate;
        CancelButton = close;
        ActiveControl = input;
        close.DialogResult = DialogResult.Cancel;

        input.TextChanged += delegate { UpdateControls(); };
        // A code belongs to the address it was sent to, so editing the address discards any typed
        // code and any earlier email message.
        email.TextChanged += delegate {
            emailCode.Clear();
            emailFeedback.Visible = false;
            UpdateControls();
        };
        emailCode.TextChanged += delegate { UpdateControls(); };
        email.Enter += delegate { AcceptButton = sendEmailCode; };
        emailCode.Enter += delegate { AcceptButton = confirmEmail; };
        input.Enter += delegate { AcceptButton = activate; };
        // These async handlers return void. Every awaited method catches its own failures, except
        // the `LoadStatus` call made inside `VerifyEmail`, which also catches internally.
        sendEmailCode.Click += async delegate { await VerifyEmail(false); };
        confirmEmail.Click += async delegate { await VerifyEmail(true); };
        activate.Click += async delegate { await ActivateCode(); };
        retry.LinkClicked += async delegate { await LoadStatus(false); };
        // The confirmation defaults to No (`Button2`). Yes reloads with `deactivate` set, which
        // `load` receives as its second argument.
        useFree.LinkClicked += async delegate {
            if (MessageBox.Show(this,
                    "Remove the activation from this Windows profile?\n\n" +
                    "You'll switch to the Remoto Free monthly session allowance. " +
                    "You can reactivate your plan anytime with the same code.",
                    "Switch to Remoto Free", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) {
                await LoadStatus(true);
            }
        };
        // The first server check waits for `Shown`, so the window appears with the "Checking
        // license…" placeholder set below.
        Shown += async delegate { await LoadStatus(false); };
        ShowStatus(AppTheme.Tint, "Checking license…", null, AppTheme.Ink, null);
        plan.ForeColor = AppTheme.Muted;
        UpdateControls();
    }

    /// <summary>
    /// The order of checks decides the plan: not loaded, unrecognized, email pending, Free
    /// (`FreeResetsAt` set), Pack (session count set), Lifetime (no `PaidUntil`), expired, then
    /// active Pro. Free is tested before Pack because both carry a session count. For example,
    /// `RemainingSessions` 0 with `FreeResetsAt` set gives "Remoto Free · monthly allowance used
    /// up"; the same count without `FreeResetsAt` gives "Remoto Pack · no sessions left".
    /// </summary>
    internal static string Summarize(bool loaded, OperatorLicense license) {
        if (!loaded) return "License status unavailable";
        if (license == null) return "Saved license not recognized";
        if (license.NeedsEmailVerification) return "Remoto Free · Verify your email in License";
        long remaining = license.RemainingSessions ?? 0;
        if (license.FreeResetsAt != null)
            return "Remoto Free · " + (remaining > 0 ? SessionsLeft(remaining) : "monthly allowance used up");
        if (license.RemainingSessions != null)
            return "Remoto Pack · " + (remaining > 0 ? SessionsLeft(remaining) : "no sessions left");
        if (license.PaidUntil == null) return "Remoto Pro Lifetime";
        if (!license.IsProActive) return "Remoto Pro expired";
        return "Remoto Pro · Until " + license.PaidUntil.Value
            .ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An unavailable status is not flagged. Without a session count, only an expired Pro needs
    /// attention, and Lifetime never does. With a count, Free and Pack both need attention once it
    /// is 0 or below.
    /// </summary>
    internal static bool NeedsAttention(bool loaded, OperatorLicense license) {
        if (!loaded) return false;
        if (license == null || license.NeedsEmailVerification) return true;
        return license.RemainingSessions == null
            ? license.PaidUntil != null && !license.IsProActive
            : license.RemainingSessions.Value <= 0;
    }

    /// <summary>
    /// The placeholder is shown only when nothing has loaded yet, so a retry or deactivation keeps
    /// the current status on screen. Each `IsDisposed` check covers the dialog closing while the
    /// task runs, since the continuation would otherwise update disposed controls.
    /// </summary>
    private async Task LoadStatus(bool deactivate) {
        SetBusy(true);
        HideFeedback();
        if (!Loaded)
            ShowStatus(AppTheme.Tint, "Checking license…", null, AppTheme.Ink, null);
        try {
            OperatorLicense result = await Task.Run(
                () => load(null, deactivate));
            if (IsDisposed) return;
            ShowLicense(result);
            if (deactivate) ShowFeedback("Activation removed. You're now using Remoto Free.", AppTheme.Accent);
        } catch (Exception ex) {
            Trace.TraceWarning("License check failed: " + ex.Message);
            if (IsDisposed) return;
            // On failure the email panel is hidden and Retry is shown. `Loaded` goes back to
            // false, so the next attempt shows the "Checking" placeholder again.
            Loaded = false;
            emailPanel.Visible = false;
            ShowStatus(ErrorTint, "Status unavailable", "Could not reach the license server.",
                AppTheme.Error, "Check your internet connection and try again.");
            plan.ForeColor = AppTheme.Ink;
            retry.Visible = true;
        } finally {
            if (!IsDisposed) SetBusy(false);
        }
    }

    /// <summary>
    /// The address and code are read on the UI thread before `Task.Run`, because the worker must
    /// not touch the text boxes. A send passes a null code, while a confirm passes the typed one.
    /// </summary>
    private async Task VerifyEmail(bool confirm) {
        var address = email.Text.Trim();
        var code = confirm ? emailCode.Text : null;
        Action task = delegate { verifyFreeEmail(address, code); };
        SetBusy(true);
        emailFeedback.Visible = false;
        try {
            await Task.Run(task);
        } catch (Exception ex) {
            if (!IsDisposed) ShowEmailFeedback(ex.Message, AppTheme.Error);
            // Returning from `catch` still runs `finally`, so the inputs are re-enabled while the
            // success steps below are skipped.
            return;
        } finally {
            if (!IsDisposed) {
                SetBusy(false);
                // `SetBusy` has just focused the email box; after a confirm attempt, focus moves
                // back to the code box instead.
                if (confirm && emailPanel.Visible) emailCode.Focus();
            }
        }
        if (IsDisposed) return;
        emailCode.Clear();
        if (confirm) {
            // The status is reloaded first and the message shown afterwards, because `LoadStatus`
            // hides feedback when it starts.
            await LoadStatus(false);
            if (!IsDisposed) ShowFeedback("Email verified for this Windows profile.", AppTheme.Accent);
        } else {
            ShowEmailFeedback("Check your inbox for the 8-digit code.", AppTheme.Accent);
            emailCode.Focus();
        }
    }

    private void ShowEmailFeedback(string message, Color color) {
        emailFeedback.Text = message;
        emailFeedback.ForeColor = color;
        emailFeedback.Visible = true;
    }

    /// <summary>
    /// `Normalize` removes whitespace and hyphens, so a code pasted in grouped form still passes.
    /// Empty input returns silently, which matters when Enter reaches this through `AcceptButton`.
    /// `Uri.IsHexDigit` accepts both upper- and lower-case A–F.
    /// </summary>
    private async Task ActivateCode() {
        var code = Normalize(input.Text);
        if (code.Length == 0) return;
        if (code.Length != 64 || !IsHex(code)) {
            ShowFeedback("The code must contain 64 characters using digits and letters A through F. " +
                "Copy the full code and try again.",
                AppTheme.Error);
            input.SelectAll();
            input.Focus();
            return;
        }
        // The box is cleared before the call, so the code is gone from the field whatever the
        // outcome.
        input.Clear();
        SetBusy(true);
        HideFeedback();
        try {
            OperatorLicense result = await Task.Run(() => load(code, false));
            if (IsDisposed) return;
            // A null result leaves `Loaded`, `License` and the status card untouched, matching the
            // "plan is unchanged" message.
            if (result == null) {
                ShowFeedback("Code not recognized. Check that you copied the correct code. " +
                    "Your current plan is unchanged.", AppTheme.Error);
            } else {
                ShowLicense(result);
                ShowFeedback("Code activated for this Windows profile.", AppTheme.Accent);
            }
        } catch (FormatException) {
            if (!IsDisposed)
                ShowFeedback("The code is invalid. Copy the full code and try again.", AppTheme.Error);
        } catch (Exception ex) {
            Trace.TraceWarning("License activation failed: " + ex.Message);
            if (!IsDisposed)
                ShowFeedback("Could not activate the code. Check your connection and try again.",
                    AppTheme.Error);
        } finally {
            if (!IsDisposed) SetBusy(false);
        }
    }

    /// <summary>
    /// `Loaded` is set even for a null license. The Free link is offered when the license is
    /// unrecognized or is neither Free nor pending email verification. The branches follow the same
    /// order as `Summarize`.
    /// </summary>
    private void ShowLicense(OperatorLicense license) {
        Loaded = true;
        License = license;
        retry.Visible = false;
        bool verify = license != null && license.NeedsEmailVerification;
        emailPanel.Visible = verify;
        useFree.Visible = license == null ||
            (!verify && license.FreeResetsAt == null);
        plan.ForeColor = AppTheme.Ink;
        if (license == null) {
            ShowStatus(ErrorTint, "License not recognized",
                "The code saved for this profile is no longer valid.", AppTheme.Error,
                "Activate a new code or switch to Remoto Free to connect.");
            return;
        }
        if (verify) {
            ShowStatus(AppTheme.Tint, "Remoto Free", "Verify your email to start sessions",
                WarningInk, "Enter your email address to receive a one-time code.");
            return;
        }
        if (license.FreeResetsAt != null) {
            // This branch expects `RemainingSessions` to be set whenever `FreeResetsAt` is.
            long remaining = license.RemainingSessions.Value;
            string reset = "Your allowance resets on " + license.FreeResetsAt.Value
                .ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture) + ".";
            if (remaining > 0) {
                ShowStatus(AppTheme.Tint, "Remoto Free", SessionsLeft(remaining) + " this month",
                    AppTheme.Accent, reset + " Someone at the remote PC must approve each connection.");
            } else {
                ShowStatus(ErrorTint, "Remoto Free", "Monthly session allowance used up",
                    AppTheme.Error, reset + " Activate Remoto Pack or Remoto Pro to connect now.");
            }
            return;
        }
        if (license.RemainingSessions != null) {
            long remaining = license.RemainingSessions.Value;
            if (remaining > 0) {
                ShowStatus(AppTheme.Tint, "Remoto Pack", SessionsLeft(remaining),
                    remaining <= 3 ? WarningInk : AppTheme.Accent,
                    "All PCs activated with this code share the same balance.");
            } else {
                ShowStatus(ErrorTint, "Remoto Pack", "No sessions available", AppTheme.Error,
                    "Top up your pack or switch to Remoto Free to connect.");
            }
            return;
        }
        if (license.PaidUntil == null) {
            ShowStatus(AppTheme.Tint, "Remoto Pro Lifetime", "Unlimited sessions",
                AppTheme.Accent, "No expiration date.");
            return;
        }
        var until = license.PaidUntil.Value.ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
        if (license.IsProActive) {
            ShowStatus(AppTheme.Tint, "Remoto Pro", "Unlimited sessions", AppTheme.Accent,
                "Valid until " + until + ". A session already in progress continues after expiration.");
        } else {
            ShowStatus(ErrorTint, "Remoto Pro", "Subscription expired on " + until, AppTheme.Error,
                "Renew your subscription and reopen this window, or switch to Remoto Free to connect.");
        }
    }

    /// <summary>
    /// A null headline or explanation empties and hides its label so the auto-sized card shrinks.
    /// `Invalidate` repaints the card with the new fill.
    /// </summary>
    private void ShowStatus(Color fill, string title, string headline, Color headlineColor, string explanation) {
        statusFill = fill;
        plan.Text = title;
        detail.Text = headline ?? "";
        detail.Visible = headline != null;
        detail.ForeColor = headlineColor;
        note.Text = explanation ?? "";
        note.Visible = explanation != null;
        statusPanel.Invalidate();
    }

    private void ShowFeedback(string text, Color color) {
        feedback.Text = text;
        feedback.ForeColor = color;
        feedback.Visible = true;
    }

    private void HideFeedback() {
        feedback.Visible = false;
    }

    /// <summary>
    /// When busy ends, focus goes to the email box if the verification form is showing, otherwise
    /// to the code box if it can take focus.
    /// </summary>
    private void SetBusy(bool value) {
        busy = value;
        UseWaitCursor = value;
        UpdateControls();
        if (!value && emailPanel.Visible) email.Focus();
        else if (!value && input.CanFocus) input.Focus();
    }

    /// <summary>
    /// Verify needs everything Send needs (not busy, a non-blank address) plus exactly 8 typed
    /// characters. Activate uses `Normalize`, so input made only of spaces or hyphens keeps it
    /// disabled.
    /// </summary>
    private void UpdateControls() {
        input.Enabled = useFree.Enabled = retry.Enabled = !busy;
        email.Enabled = emailCode.Enabled = !busy;
        sendEmailCode.Enabled = !busy && email.Text.Trim().Length > 0;
        confirmEmail.Enabled = sendEmailCode.Enabled && emailCode.Text.Length == emailCode.MaxLength;
        activate.Enabled = !busy && Normalize(input.Text).Length > 0;
    }

    /// <summary>
    /// Drops whitespace and '-' and keeps every other character, for example "ab 12-cd" becomes
    /// "ab12cd".
    /// </summary>
    private static string Normalize(string text) {
        StringBuilder result = new StringBuilder(text.Length);
        foreach (char ch in text) if (!Char.IsWhiteSpace(ch) && ch != '-') result.Append(ch);
        return result.ToString();
    }

    private static bool IsHex(string text) {
        foreach (char ch in text) if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular form; 0 would read "0 sessions left".
    /// </summary>
    private static string SessionsLeft(long count) {
        return count == 1 ? "1 session left" : count + " sessions left";
    }

    private static Button MakeButton(string caption) {
        return new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Text = caption };
    }

    /// <summary>
    /// Appends an auto-sized row at the next index, since the post-increment yields the current
    /// `RowCount` and then grows it. Because it overwrites `Margin` and `Anchor`, callers that need
    /// other values set them afterwards.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, Control control, int bottom) {
        control.Margin = new Padding(0, 0, 0, bottom);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, layout.RowCount++);
    }
}
