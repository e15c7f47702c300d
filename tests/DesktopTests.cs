using System;
using System.Drawing;
using System.IO;
using Xunit;

public class DesktopTests
{
    static Display Screen(int x, bool primary, string device) { return new Display { Bounds = new Rectangle(x, 0, 1920, 1080), Primary = primary, Device = device }; }

    [Fact]
    public void LayoutKeepsTheChosenDisplayAndRaisesTheRevisionOnlyOnChange()
    {
        var desktop = new SharedDesktop();
        desktop.Refresh(new[] { Screen(0, false, "A"), Screen(1920, true, "B") });
        DisplayLayout first = desktop.Layout;
        Assert.Equal(1, first.Selected);
        desktop.Refresh(new[] { Screen(0, false, "A"), Screen(1920, true, "B") });
        Assert.Same(first, desktop.Layout);
        Assert.True(desktop.Select(0));
        Assert.False(desktop.Select(2));
        // The chosen display is followed by its device when the monitors change order.
        desktop.Refresh(new[] { Screen(0, true, "B"), Screen(1920, false, "A") });
        Assert.Equal(1, desktop.Layout.Selected);
        Assert.Equal(first.Revision + 2, desktop.Layout.Revision);
        Assert.False(desktop.Show(first, "Default"));
        Assert.True(desktop.Show(desktop.Layout, "Winlogon"));
        Assert.True(desktop.InputBlocked);
    }

    [Fact]
    public void CachedCursorShapeGoesOutAgainWhenItsFirstPacketWasNotWritten()
    {
        var layout = new DisplayLayout(1, new[] { new Display { Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds, Primary = true, Device = "A" } }, 0);
        using (var cursor = new CursorCapture())
        {
            Assert.Throws<NotSupportedException>(() => cursor.Write(new MemoryStream(new byte[0], false), layout, false, false, true));
            var stream = new MemoryStream();
            cursor.Write(stream, layout, false, false, true);
            stream.Position = 1;
            // The viewer knows no slot yet, so the packet must carry the shape.
            Assert.True(new ReceivedCursorState().Accept(RemoteCursor.Read(stream, true)));
        }
    }

    [Fact]
    public void LayoutReadsBackWhatTheHostWritesAndRefusesWhatCannotBeShown()
    {
        var layout = new DisplayLayout(3, new[] { Screen(0, true, "A"), Screen(1920, false, "B") }, 1);
        var stream = new MemoryStream();
        layout.Write(stream);
        stream.Position = 0;
        Assert.Equal(Transport.Displays, stream.ReadByte());
        DisplayLayout read = DisplayLayout.Read(stream);
        Assert.Equal(3, read.Revision);
        Assert.Equal(1, read.Selected);
        Assert.Equal(layout.Displays[1].Bounds, read.Displays[1].Bounds);
        Assert.True(read.Displays[0].Primary);
        byte[] bytes = stream.ToArray();
        bytes[5] = 2; // selection outside the list
        Assert.Throws<InvalidDataException>(() => DisplayLayout.Read(new MemoryStream(bytes, 1, bytes.Length - 1)));
    }
}
