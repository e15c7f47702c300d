using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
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
            Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", Transport.DisplayCode(expected));
            Assert.NotNull(Find(window, control => control is Label && control.Text == Transport.DisplayCode(expected)));
        }
    }

    [Fact]
    public void SecondStartSignalsTheRunningInstance()
    {
        string name = "Local\\Almetia.Test." + Guid.NewGuid().ToString("N");
        bool first;
        using (EventWaitHandle running = Platform.CreateEvent(name, out first))
        {
            Assert.True(first);
            EventWaitHandle existing;
            Assert.True(Platform.TryOpenEvent(name, out existing));
            using (existing) existing.Set();
            Assert.True(running.WaitOne(5000));
        }
        EventWaitHandle none;
        Assert.False(Platform.TryOpenEvent("Local\\Almetia.Test." + Guid.NewGuid().ToString("N"), out none));
    }
}
