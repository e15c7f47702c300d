using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

// The program's one window per user: this device's code, from which the other parts start.
internal sealed class MainWindow : Form
{
    private readonly PrivilegedDesktop desktop;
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

    internal MainWindow(PrivilegedDesktop desktop, bool signIn, EventWaitHandle open)
    {
        this.desktop = desktop;
        identity = ClientStore.OpenIdentity();
        code = Transport.DeviceCode(Transport.Fingerprint(identity));
        Text = "Almetia";
        Icon = AppTheme.Icon;
        Font = AppTheme.Body;
        BackColor = AppTheme.Background;
        ForeColor = AppTheme.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 560);
        MinimumSize = new Size(380, 360);
        // A start at sign-in stays out of the way until the user opens it.
        if (signIn) WindowState = FormWindowState.Minimized;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        codeLabel.Text = Transport.DisplayCode(code);
        LinkLabel copy = new LinkLabel { AutoSize = true, Text = "Copy code", LinkColor = AppTheme.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
        copy.LinkClicked += delegate { Clipboard.SetText(Transport.DisplayCode(code)); };
        AddRow(new Label { AutoSize = true, Text = "This device", Font = AppTheme.Title }, 4);
        AddRow(AppTheme.Caption("Give this code to the person who will connect to this PC."), 10);
        AddRow(codeLabel, 2);
        AddRow(copy, 18);
        Controls.Add(root);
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

    private void ShowFromSignal()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        openRequests.Unregister(null);
        identity.Dispose();
        base.OnFormClosed(e);
    }
}
