using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// One monitor of the host as the stream sees it; Device is the GDI name that capture opens.
internal sealed class Display
{
    internal Rectangle Bounds;
    internal string Device;
    internal bool Primary;

    internal static Display[] Enumerate()
    {
        return Array.ConvertAll(Screen.AllScreens, screen => new Display { Bounds = screen.Bounds, Device = screen.DeviceName, Primary = screen.Primary });
    }
}

// The monitors shared with the viewer and the one it watches. A new layout takes the next
// revision, and every pointer or key command names the revision it was aimed at.
internal sealed class DisplayLayout
{
    internal const int MaxDisplays = 16;
    internal readonly int Revision;
    internal readonly Display[] Displays;
    internal readonly int Selected;

    internal DisplayLayout(int revision, Display[] displays, int selected)
    {
        Revision = revision; Displays = displays; Selected = selected;
    }

    /// <summary>
    /// Layout: 7, the revision (4 bytes), the selected index, the count, then per display its
    /// left, top, width and height (4 bytes each) and a primary flag: 3 + 4 + 17 per display.
    /// </summary>
    internal void Write(Stream stream)
    {
        byte[] bytes = new byte[7 + Displays.Length * 17];
        bytes[0] = Transport.Displays;
        Buffer.BlockCopy(BitConverter.GetBytes(Revision), 0, bytes, 1, 4);
        bytes[5] = (byte)Selected; bytes[6] = (byte)Displays.Length;
        for (int i = 0; i < Displays.Length; i++)
        {
            Rectangle bounds = Displays[i].Bounds; int offset = 7 + i * 17;
            Buffer.BlockCopy(BitConverter.GetBytes(bounds.X), 0, bytes, offset, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bounds.Y), 0, bytes, offset + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bounds.Width), 0, bytes, offset + 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bounds.Height), 0, bytes, offset + 12, 4);
            bytes[offset + 16] = (byte)(Displays[i].Primary ? 1 : 0);
        }
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Reads what follows the type byte 7. A layout the viewer could not show, with no display, a
    /// selection outside the list or an empty or oversized monitor, is refused.
    /// </summary>
    internal static DisplayLayout Read(Stream stream)
    {
        byte[] head = Transport.Read(stream, 6);
        int revision = BitConverter.ToInt32(head, 0), selected = head[4], count = head[5];
        if (revision < 1 || count < 1 || count > MaxDisplays || selected >= count) throw new InvalidDataException("Invalid display layout.");
        byte[] entries = Transport.Read(stream, count * 17);
        Display[] displays = new Display[count];
        for (int i = 0; i < count; i++)
        {
            int offset = i * 17;
            Rectangle bounds = new Rectangle(BitConverter.ToInt32(entries, offset), BitConverter.ToInt32(entries, offset + 4),
                BitConverter.ToInt32(entries, offset + 8), BitConverter.ToInt32(entries, offset + 12));
            if (bounds.Width < 1 || bounds.Height < 1 || bounds.Width > Transport.NativeWidth || bounds.Height > Transport.NativeHeight || entries[offset + 16] > 1)
                throw new InvalidDataException("Invalid display layout.");
            displays[i] = new Display { Bounds = bounds, Primary = entries[offset + 16] == 1 };
        }
        return new DisplayLayout(revision, displays, selected);
    }
}

// The host's desktop as shared with one viewer: the current layout, the display the viewer chose,
// and whether Windows or the local user holds input right now.
internal sealed class SharedDesktop
{
    // The local user counts as in control for two seconds after input that the viewer did not send.
    const int LocalControlMilliseconds = 2000;
    readonly object gate = new object();
    DisplayLayout layout;
    string selectedDevice;
    int lastInjected;
    bool paused;

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo { internal int Size; internal int Time; }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    internal DisplayLayout Layout { get { lock (gate) return layout; } }
    internal bool Paused { get { lock (gate) return paused; } }
    internal bool InputBlocked { get; private set; }

    internal bool LocalControl
    {
        get
        {
            LastInputInfo info = new LastInputInfo { Size = Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info)) return false;
            int now = Environment.TickCount;
            return unchecked(info.Time - Volatile.Read(ref lastInjected)) > 250 && unchecked(now - info.Time) < LocalControlMilliseconds;
        }
    }

    /// <summary>
    /// A changed set of monitors makes a new layout; the chosen display is kept by its device
    /// name, and the primary one is shown when it is gone.
    /// </summary>
    internal void Refresh(Display[] displays)
    {
        lock (gate)
        {
            if (displays.Length == 0) return;
            if (displays.Length > DisplayLayout.MaxDisplays) Array.Resize(ref displays, DisplayLayout.MaxDisplays);
            if (layout != null && Same(layout.Displays, displays)) return;
            int selected = Array.FindIndex(displays, display => display.Device == selectedDevice);
            if (selected < 0) selected = Math.Max(0, Array.FindIndex(displays, display => display.Primary));
            selectedDevice = displays[selected].Device;
            layout = new DisplayLayout(layout == null ? 1 : layout.Revision + 1, displays, selected);
        }
    }

    /// <summary>
    /// Returns false for an index outside the current layout, which the viewer cannot have sent
    /// in good faith.
    /// </summary>
    internal bool Select(int index)
    {
        lock (gate)
        {
            if (layout == null || index < 0 || index >= layout.Displays.Length) return false;
            if (index == layout.Selected) return true;
            selectedDevice = layout.Displays[index].Device;
            layout = new DisplayLayout(layout.Revision + 1, layout.Displays, index);
            return true;
        }
    }

    // The same displays under a new revision, so the stream restarts with a whole frame, as the
    // viewer expects after a quality change.
    internal void Renew()
    {
        lock (gate) if (layout != null) layout = new DisplayLayout(layout.Revision + 1, layout.Displays, layout.Selected);
    }

    internal void NoteInjectedInput() { Volatile.Write(ref lastInjected, Environment.TickCount); }

    internal void Pause() { lock (gate) paused = true; }

    /// <summary>
    /// False when the layout changed while the frame was captured, so the caller captures again.
    /// </summary>
    internal bool Show(DisplayLayout shown, string desktopName)
    {
        lock (gate)
        {
            if (!ReferenceEquals(shown, layout)) return false;
            paused = false;
            InputBlocked = !string.Equals(desktopName, "Default", StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }

    static bool Same(Display[] a, Display[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].Bounds != b[i].Bounds || a[i].Device != b[i].Device || a[i].Primary != b[i].Primary) return false;
        return true;
    }
}

// The desktop that receives input: Default, or Winlogon while the sign-in screen or a UAC prompt
// shows. A SYSTEM helper switches its capture thread to it; a user process can only tell
// whether it can reach it.
internal sealed class InputDesktop : IDisposable
{
    const uint ReadObjects = 0x0001, SwitchDesktop = 0x0100, GenericAll = 0x10000000;
    IntPtr current;
    string name = "Default";

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", SetLastError = true)]
    static extern bool GetUserObjectInformation(IntPtr item, int index, StringBuilder value, int length, out int needed);

    internal string Name { get { return name; } }

    /// <summary>
    /// Moves this thread to the input desktop when it changed, after the caller released what
    /// belongs to the old one; false when the input desktop cannot be opened or entered.
    /// </summary>
    internal bool Activate(Action leaving, out bool changed)
    {
        changed = false;
        IntPtr desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == IntPtr.Zero) return false;
        string next = DesktopName(desktop);
        if (current != IntPtr.Zero && next == name) { CloseDesktop(desktop); return true; }
        leaving();
        if (!SetThreadDesktop(desktop)) { CloseDesktop(desktop); return false; }
        if (current != IntPtr.Zero) CloseDesktop(current);
        current = desktop; name = next; changed = true;
        return true;
    }

    internal bool IsAvailable()
    {
        IntPtr desktop = OpenInputDesktop(0, false, ReadObjects | SwitchDesktop);
        if (desktop == IntPtr.Zero) return false;
        CloseDesktop(desktop);
        return true;
    }

    static string DesktopName(IntPtr desktop)
    {
        // UOI_NAME is index 2.
        StringBuilder value = new StringBuilder(256); int needed;
        return GetUserObjectInformation(desktop, 2, value, value.Capacity * 2, out needed) ? value.ToString() : "";
    }

    public void Dispose()
    {
        if (current != IntPtr.Zero) CloseDesktop(current);
        current = IntPtr.Zero;
    }
}
