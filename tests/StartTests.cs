using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("relay")]
public class StartTests
{
    /// <summary>
    /// Depth first; the first match wins.
    /// </summary>
    static Control Find(Control parent, Func<Control, bool> match)
    {
        foreach (Control child in parent.Controls)
        {
            if (match(child)) return child;
            Control found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void MainWindowShowsTheCodeOfThisDevicesIdentity()
    {
        string expected;
        using (var identity = ClientStore.OpenIdentity()) expected = Transport.DeviceCode(Transport.Fingerprint(identity));
        using (var open = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var desktop = PrivilegedDesktop.Start())
        using (var window = new MainWindow(desktop, false, open))
        {
            Assert.Equal(expected, window.Code);
            // The code is shown as nine digits in three groups.
            Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", Transport.DisplayCode(expected));
            Assert.NotNull(Find(window, control => control is Label && control.Text == Transport.DisplayCode(expected)));
        }
    }

    [Fact]
    public void SecondStartSignalsTheRunningInstance()
    {
        // A fresh name per run keeps a real running instance, or another test, from answering.
        string name = "Local\\Almetia.Test." + Guid.NewGuid().ToString("N");
        bool first;
        using (EventWaitHandle running = Platform.CreateEvent(name, out first))
        {
            Assert.True(first);
            EventWaitHandle existing;
            Assert.True(Platform.TryOpenEvent(name, out existing));
            // Setting the opened event wakes whoever created it.
            using (existing) existing.Set();
            Assert.True(running.WaitOne(5000));
        }
        EventWaitHandle none;
        // An event nobody created cannot be opened.
        Assert.False(Platform.TryOpenEvent("Local\\Almetia.Test." + Guid.NewGuid().ToString("N"), out none));
    }

    static MainWindow Open()
    {
        var window = new MainWindow(PrivilegedDesktop.Start(), false, new EventWaitHandle(false, EventResetMode.AutoReset));
        // Mono clicks only the buttons of a shown window.
        window.Show();
        return window;
    }

    [Fact]
    public void MainWindowListsRememberedPartnersAndSetsAndClearsTheAccessPassword()
    {
        // Sixty-four hex digits, a fingerprint unused by the other tests.
        string fingerprint = new string('3', 64), code = Transport.DeviceCode(Transport.ParseHex(fingerprint));
        ClientStore.Remember(new RecentConnection { Code = code, Name = "Partner", Fingerprint = fingerprint });
        try
        {
            using (MainWindow window = Open())
            {
                Assert.NotNull(Find(window, control => control is RelayControl.RecentConnectionRow && ((RelayControl.RecentConnectionRow)control).Code == code));
                var entry = (TextBox)Find(window, control => control is TextBox && ((TextBox)control).UseSystemPasswordChar);
                var status = Find(window, control => control is Label && control.Text.StartsWith("No access password"));
                entry.Text = "short";
                ((Button)Find(window, control => control.Text == "Set password")).PerformClick();
                // The status shows the 6 to 128 rule, and nothing is stored.
                Assert.Equal("Use 6 to 128 characters.", status.Text);
                entry.Text = "correct horse";
                ((Button)Find(window, control => control.Text == "Set password")).PerformClick();
                Assert.Equal("An access password is set.", status.Text);
                Assert.True(ClientStore.ReadAccessPassword().Verify(AccessPassword.Encode("correct horse")));
                ((Button)Find(window, control => control.Text == "Clear password")).PerformClick();
                Assert.Null(ClientStore.ReadAccessPassword());
            }
        }
        finally { ClientStore.Forget(code); ClientStore.SaveAccessPassword(null); }
    }

    [Fact]
    public void SignInStartReachesTheSchedulerAndShowsItsAnswer()
    {
        using (MainWindow window = Open())
        {
            var box = (CheckBox)Find(window, control => control.Text == "Start at sign-in");
            // Setting Checked runs the handler at once, so the outcome is visible on the next
            // line.
            box.Checked = true;
            // Mono cannot activate the Task Scheduler; its refusal is shown and the box restored.
            Assert.False(box.Checked);
            Assert.NotNull(Find(window, control => control is Label && control.Text.StartsWith("Could not turn on start at sign-in: ")));
        }
    }
}
