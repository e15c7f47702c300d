using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The program's one window per user: this device's code, from which the other parts start.
internal sealed class MainWindow : Form
{
    private readonly X509Certificate2 identity;
    private readonly string code;
    private readonly RegisteredWaitHandle openRequests;
    private readonly TableLayoutPanel root = new TableLayoutPanel
    {
        Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0, Padding = new Padding(24)
    };
    private readonly Label codeLabel = new Label
    {
        AutoSize = true, Font = new Font("Segoe UI Semibold", 22F), ForeColor = AppTheme.Ink, UseMnemonic = false
    };
    private readonly Label hostStatus = AppTheme.Caption("Connecting to the server…");
    private readonly Button endSession = new Button { Text = "End session", Visible = false };
    private readonly TextBox partner = new TextBox();
    private readonly Button connect = new Button { Text = "Connect" };
    private readonly Label partnerError = ErrorLine();
    private readonly HostSession host;
    private readonly RecentConnectionList recent = new RecentConnectionList();
    private readonly Label recentError = ErrorLine();
    private readonly System.Windows.Forms.Timer presence = new System.Windows.Forms.Timer { Interval = 15000 };
    private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
    private readonly Label passwordStatus = AppTheme.Caption("");
    private readonly Label licenseSummary = AppTheme.Caption("Checking license…");
    private readonly CheckBox signInStart = new CheckBox { AutoSize = true, Text = "Start at sign-in" };
    private bool restoringSignIn;
    private readonly Label signInError = ErrorLine();

    internal MainWindow(PrivilegedDesktop desktop, bool signIn, EventWaitHandle open)
    {
        identity = ClientStore.OpenIdentity();
        code = Transport.DeviceCode(Transport.Fingerprint(identity));
        Text = "Almetia";
        Icon = AppTheme.Icon;
        Font = AppTheme.Body;
        BackColor = AppTheme.Background;
        ForeColor = AppTheme.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 680);
        AutoScroll = true;
        MinimumSize = new Size(380, 360);
        // A start at sign-in stays out of the way until the user opens it.
        if (signIn) WindowState = FormWindowState.Minimized;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        codeLabel.Text = Transport.DisplayCode(code);
        AddRow(Heading("This device"), 4);
        AddRow(AppTheme.Caption("Give this code to the person who will connect to this PC."), 10);
        AddRow(codeLabel, 2);
        AddRow(Link("Copy code", delegate { Clipboard.SetText(Transport.DisplayCode(code)); }), 6);
        AppTheme.StyleButton(endSession, false, true);
        endSession.Click += delegate { host.EndSession(); };
        AddRow(hostStatus, 4);
        AddRow(endSession, 18);
        AddRow(Heading("Control a partner"), 4);
        AppTheme.SetPlaceholder(partner, "Partner's code");
        AppTheme.StyleButton(connect, true, false);
        connect.Click += delegate { ConnectTo(partner.Text); };
        AcceptButton = connect;
        AddRow(partner, 6);
        AddRow(connect, 4);
        AddRow(partnerError, 18);
        AddRow(Heading("Recent connections"), 4);
        AddRow(recent, 4);
        AddRow(recentError, 18);
        recent.ConnectRequested += entry => ConnectTo(entry.Code);
        recent.RemoveRequested += entry => ShowHistory(() => ClientStore.Forget(entry.Code));
        ShowHistory(ClientStore.ReadHistory);
        presence.Tick += delegate { RefreshPresence(); };
        presence.Start();
        RefreshPresence();
        AddRow(Heading("Access password"), 4);
        AddRow(AppTheme.Caption("With a password, a viewer that gives it connects without asking you."), 6);
        AppTheme.SetPlaceholder(password, "New access password");
        Button savePassword = new Button { Text = "Set password" }, clearPassword = new Button { Text = "Clear password" };
        AppTheme.StyleButton(savePassword, false, true);
        AppTheme.StyleButton(clearPassword, false, true);
        savePassword.Click += delegate { SavePassword(password.Text); };
        clearPassword.Click += delegate { SavePassword(null); };
        FlowLayoutPanel passwordActions = new FlowLayoutPanel { AutoSize = true };
        passwordActions.Controls.Add(savePassword);
        passwordActions.Controls.Add(clearPassword);
        AddRow(password, 6);
        AddRow(passwordActions, 4);
        AddRow(passwordStatus, 18);
        ShowPasswordState();
        AddRow(Heading("License"), 4);
        AddRow(licenseSummary, 4);
        AddRow(Link("Open License", OpenLicense), 18);
        AddRow(signInStart, 2);
        AddRow(signInError, 18);
        try { signInStart.Checked = WindowsStartup.IsEnabled(); }
        catch (Exception error) { signInError.Text = "Start at sign-in is unavailable: " + error.Message; }
        signInStart.CheckedChanged += delegate { SetSignInStart(signInStart.Checked); };
        Task.Run(delegate
        {
            OperatorLicense status = null;
            bool loaded = false;
            try { status = LoadLicense(null, false); loaded = true; }
            catch (Exception error) { Trace.TraceInformation("License status unavailable: " + error.Message); }
            Post(delegate { ShowLicense(loaded, status); });
        });
        Controls.Add(root);
        host = new HostSession(this, identity, desktop, Approve, (text, running) => Post(delegate
        {
            hostStatus.Text = text;
            endSession.Visible = running;
        }));
        // A second start signals the event; the wait runs on the thread pool and hands over to
        // the UI thread.
        openRequests = ThreadPool.RegisterWaitForSingleObject(open, delegate
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowFromSignal));
        }, null, Timeout.Infinite, false);
    }

    internal string Code { get { return code; } }

    private void AddRow(Control control, int spacing)
    {
        control.Margin = new Padding(0, 0, 0, spacing);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(control, 0, root.RowCount++);
    }

    // A section's title, a line for its errors, and a link, as the window's sections have them.
    private static Label Heading(string text) { return new Label { AutoSize = true, Text = text, Font = AppTheme.Title }; }

    private static Label ErrorLine() { return new Label { AutoSize = true, ForeColor = AppTheme.Error, UseMnemonic = false }; }

    private static LinkLabel Link(string text, Action clicked)
    {
        LinkLabel link = new LinkLabel { AutoSize = true, Text = text, LinkColor = AppTheme.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
        link.LinkClicked += delegate { clicked(); };
        return link;
    }

    private void Post(Action action)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
    }

    // Starts a viewer session for a code as the user typed it; the session runs on its own
    // thread and reports its failure here.
    internal void ConnectTo(string text)
    {
        string target;
        try { target = Transport.ParseCode(text); }
        catch (FormatException)
        {
            partnerError.Text = "Enter the partner's 9-digit code.";
            return;
        }
        partnerError.Text = "";
        ViewerSession viewer = new ViewerSession(this, identity, target, AskPassword, ShowWaiting, Remember);
        new Thread(delegate ()
        {
            string failure = viewer.Run();
            if (failure != null) Post(delegate { MessageBox.Show(this, failure, "Almetia | Connection ended", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
        }) { IsBackground = true, Name = "Viewer" }.Start();
    }

    // A partner that has changed its identity is refused by Remember, which ends that session.
    private void Remember(RecentConnection entry)
    {
        List<RecentConnection> history = ClientStore.Remember(entry);
        Post(delegate { recent.SetEntries(history); RefreshPresence(); });
    }

    private void ShowHistory(Func<List<RecentConnection>> read)
    {
        try { recent.SetEntries(read()); recentError.Text = ""; }
        catch (Exception error) when (error is IOException || error is InvalidDataException || error is SerializationException || error is FormatException)
        {
            recentError.Text = "Recent connections are unavailable: " + error.Message;
        }
    }

    // Presence of the listed partners, asked of the relay off the UI thread.
    private void RefreshPresence()
    {
        List<RecentConnection> entries = recent.Entries;
        if (entries.Count == 0) return;
        Task.Run(delegate
        {
            try
            {
                Dictionary<string, PeerPresence> states = PresenceProbe.Query(entries, CancellationToken.None);
                Post(delegate { recent.SetPresence(states); });
            }
            catch (Exception error) { Trace.TraceInformation("Presence unavailable: " + error.Message); }
        });
    }

    // Sets the access password from the entry, or clears it with null.
    private void SavePassword(string text)
    {
        AccessPassword value = null;
        if (text != null)
        {
            try { value = AccessPassword.Create(AccessPassword.Encode(text)); }
            catch (FormatException)
            {
                passwordStatus.ForeColor = AppTheme.Error;
                passwordStatus.Text = string.Format("Use {0} to {1} characters.", AccessPassword.MinCharacters, AccessPassword.MaxCharacters);
                return;
            }
        }
        try { ClientStore.SaveAccessPassword(value); password.Text = ""; ShowPasswordState(); }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException)
        {
            passwordStatus.ForeColor = AppTheme.Error;
            passwordStatus.Text = "The access password could not be saved: " + error.Message;
        }
    }

    private void ShowPasswordState()
    {
        passwordStatus.ForeColor = AppTheme.Muted;
        try { passwordStatus.Text = ClientStore.ReadAccessPassword() == null ? "No access password: you allow or deny each connection." : "An access password is set."; }
        catch (Exception error) when (error is InvalidOperationException || error is InvalidDataException || error is System.Security.Cryptography.CryptographicException)
        {
            passwordStatus.ForeColor = AppTheme.Error;
            passwordStatus.Text = error.Message;
        }
    }

    // A small dialog with a message and buttons; the buttons' DialogResult closes it.
    private static Form Prompt(string title, Control body, params Button[] buttons)
    {
        Form dialog = new Form
        {
            Text = title, Icon = AppTheme.Icon, Font = AppTheme.Body, BackColor = AppTheme.Background, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, TopMost = true
        };
        FlowLayoutPanel content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(18) };
        FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        foreach (Button button in buttons) { AppTheme.StyleButton(button, button == buttons[0], false); actions.Controls.Add(button); }
        content.Controls.Add(body);
        content.Controls.Add(actions);
        dialog.Controls.Add(content);
        dialog.AcceptButton = buttons[0];
        return dialog;
    }

    // Runs on the host thread: asks the local user whether the named viewer may connect, until
    // the approval times out or the viewer leaves.
    private ApprovalChoice Approve(string name, Func<bool> withdrawn)
    {
        int answer = -1;
        Form dialog = null;
        Invoke(new Action(delegate
        {
            Button allow = new Button { Text = "Allow" }, deny = new Button { Text = "Deny" };
            dialog = Prompt("Almetia | Connection request", new Label { AutoSize = true, MaximumSize = new Size(360, 0), UseMnemonic = false,
                Text = name + " wants to see and control this PC." }, allow, deny);
            allow.Click += delegate { answer = (int)ApprovalChoice.Allowed; dialog.Close(); };
            deny.Click += delegate { answer = (int)ApprovalChoice.Denied; dialog.Close(); };
            dialog.FormClosed += delegate { if (answer < 0) answer = (int)ApprovalChoice.Denied; };
            dialog.Show(this);
        }));
        Stopwatch waited = Stopwatch.StartNew();
        ApprovalChoice choice = ApprovalChoice.Expired;
        while (waited.Elapsed < Transport.ApprovalTimeout)
        {
            if (Volatile.Read(ref answer) >= 0) { choice = (ApprovalChoice)answer; break; }
            if (withdrawn()) { choice = ApprovalChoice.Withdrawn; break; }
            Thread.Sleep(200);
        }
        Post(delegate { if (!dialog.IsDisposed) dialog.Close(); });
        return choice;
    }

    private string AskPassword(string name)
    {
        TextBox entry = new TextBox { UseSystemPasswordChar = true, Width = 280 };
        Label text = new Label { AutoSize = true, UseMnemonic = false, Text = name + " asks for its access password." };
        FlowLayoutPanel body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
        body.Controls.Add(text);
        body.Controls.Add(entry);
        using (Form dialog = Prompt("Almetia | Access password", body,
            new Button { Text = "Connect", DialogResult = DialogResult.OK }, new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }))
        {
            while (dialog.ShowDialog(this) == DialogResult.OK)
            {
                try { AccessPassword.Encode(entry.Text); return entry.Text; }
                catch (FormatException) { text.Text = string.Format("Enter {0} to {1} characters.", AccessPassword.MinCharacters, AccessPassword.MaxCharacters); }
            }
            return null;
        }
    }

    // The wait for the partner's approval; Cancel or closing it ends the session, the returned
    // action closes it once the partner answered.
    private Action ShowWaiting(Session session)
    {
        bool answered = false;
        Button cancel = new Button { Text = "Cancel" };
        Form dialog = Prompt("Almetia | Waiting", new Label { AutoSize = true, Text = "Waiting for the partner to accept the connection…" }, cancel);
        cancel.Click += delegate { dialog.Close(); };
        dialog.FormClosed += delegate { if (!answered) session.Stop(); };
        dialog.Show(this);
        return delegate { answered = true; if (!dialog.IsDisposed) dialog.Close(); };
    }

    // The scheduled task starts the installed copy of this executable at sign-in; a failure puts
    // the box back and says why.
    private void SetSignInStart(bool enabled)
    {
        if (restoringSignIn) return;
        try
        {
            WindowsStartup.SetEnabled(enabled, Application.ExecutablePath);
            signInError.Text = "";
        }
        catch (Exception error)
        {
            signInError.Text = (enabled ? "Could not turn on start at sign-in: " : "Could not turn off start at sign-in: ") + error.Message;
            restoringSignIn = true;
            signInStart.Checked = !enabled;
            restoringSignIn = false;
        }
    }

    private void OpenLicense()
    {
        using (LicenseDialog dialog = new LicenseDialog(LoadLicense, VerifyFreeEmail))
        {
            dialog.ShowDialog(this);
            ShowLicense(dialog.Loaded, dialog.License);
        }
    }

    private void ShowLicense(bool loaded, OperatorLicense license)
    {
        licenseSummary.Text = LicenseDialog.Summarize(loaded, license);
        licenseSummary.ForeColor = LicenseDialog.NeedsAttention(loaded, license) ? AppTheme.Error : AppTheme.Muted;
    }

    // The License dialog's status: a new activation code is checked with the relay and kept when
    // recognised; otherwise the saved code's status, or this profile's Free status without one.
    internal OperatorLicense LoadLicense(string code, bool deactivate)
    {
        if (deactivate) ClientStore.RemoveLicenseToken();
        byte[] token = code != null ? Transport.ParseHex(code) : ClientStore.ReadLicenseToken();
        using (Session session = new Session())
        using (SslStream relay = session.Connect())
        {
            if (token == null) return Transport.ReadFreeLicense(relay, identity);
            OperatorLicense license = Transport.ReadOperatorLicense(relay, token);
            if (code != null && license != null) ClientStore.SaveLicenseToken(token);
            return license;
        }
    }

    internal void VerifyFreeEmail(string address, string code)
    {
        using (Session session = new Session())
        using (SslStream relay = session.Connect())
        {
            if (code == null) Transport.RequestFreeEmail(relay, identity, address);
            else Transport.ConfirmFreeEmail(relay, identity, address, code);
        }
    }

    private void ShowFromSignal()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    // A closed window is disposed as well, so the host and the signal wait end here either way.
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            openRequests.Unregister(null);
            presence.Dispose();
            host.Dispose();
            identity.Dispose();
        }
        base.Dispose(disposing);
    }
}
