using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteAccessTool;

// The host side: registered on the relay under this device's code, it takes one viewer at a
// time, checks it, asks for the access password or the local user's approval, then streams this
// desktop and applies the viewer's input until either side leaves, and registers again.
internal sealed class HostSession : IDisposable
{
    readonly Control ui;
    readonly X509Certificate2 identity;
    readonly string code;
    readonly Func<string, Func<bool>, ApprovalChoice> approve;
    readonly Action<string, bool> status;
    readonly PrivilegedDesktop helper;
    readonly PasswordAccess access = new PasswordAccess();
    readonly CancellationTokenSource stopped = new CancellationTokenSource();
    readonly Thread worker;
    Session current;

    // approve asks the local user about the named viewer and may poll the second argument, which
    // turns true once the viewer has left; status tells the window what runs (true while a
    // viewer is connected).
    internal HostSession(Control ui, X509Certificate2 identity, PrivilegedDesktop helper, Func<string, Func<bool>, ApprovalChoice> approve, Action<string, bool> status)
    {
        this.ui = ui; this.identity = identity; this.helper = helper; this.approve = approve; this.status = status;
        code = Transport.DeviceCode(Transport.Fingerprint(identity));
        worker = new Thread(Run) { IsBackground = true, Name = "Host" };
        worker.Start();
    }

    // Ends the running session, if any; the host registers again for the next viewer.
    internal void EndSession()
    {
        Session session = Volatile.Read(ref current);
        if (session != null) session.Stop();
    }

    void Run()
    {
        while (!stopped.IsCancellationRequested)
        {
            try { Serve(); }
            catch (Exception error)
            {
                if (stopped.IsCancellationRequested) return;
                Trace.TraceInformation("Host session ended: " + error.Message);
                status("Not ready: " + error.Message, false);
                // A relay that cannot be reached is tried again a little later.
                if (!(error is EndOfStreamException) && stopped.Token.WaitHandle.WaitOne(5000)) return;
            }
        }
    }

    void Serve()
    {
        using (Session session = new Session())
        using (stopped.Token.Register(session.Stop))
        using (SslStream relay = session.Connect())
        {
            byte[] fingerprint = Transport.Fingerprint(identity);
            Transport.Route(relay, Transport.Host, code, fingerprint);
            if (Transport.ReadByte(relay) != Transport.Ready) throw new IOException("The relay server did not accept this device.");
            status("Ready for connections", false);
            // An invitation waits for a viewer until the relay lets it expire.
            Transport.SetTimeout(session.Socket, 0);
            byte answer = Transport.ReadByte(relay);
            if (answer == Transport.Expired) return;
            if (answer != Transport.Paired) throw new InvalidDataException("Invalid relay pairing.");
            Transport.SetTimeout(session.Socket, Transport.HandshakeTimeout);
            Volatile.Write(ref current, session);
            try
            {
                using (SslStream peer = Transport.OpenServer(relay, identity)) Accept(session, peer);
            }
            finally { Volatile.Write(ref current, null); }
        }
    }

    void Accept(Session session, SslStream peer)
    {
        bool video, statistics, clipboard, localControl, direct;
        ControllerProof.Authenticate(peer, identity, out video, out statistics, out clipboard, out localControl, out direct);
        string name = Transport.ReceiveName(peer);
        // A viewer that streams the newer way appends the streaming suffix to its name.
        bool modern = name.EndsWith(Transport.StreamingNameSuffix, StringComparison.Ordinal);
        if (modern) name = name.Substring(0, name.Length - Transport.StreamingNameSuffix.Length);
        Transport.SendName(peer, Environment.MachineName + Transport.StreamingNameTrailer(code));
        if (!Authorize(session, peer, name)) return;
        status("Session with " + name, true);
        using (DirectConnection link = direct ? session.NegotiateDirect(peer, false, identity) : null)
        {
            Stream stream = link == null ? peer : link.Stream;
            using (ClipboardChannel channel = clipboard ? ClipboardChannel.Open(stream, true, session, code, link) : null)
            using (ClipboardSync sync = channel == null ? null : ClipboardSync.Start(ui, channel, true, session.Stopped.Token,
                text => Trace.TraceInformation(text), session.ClipboardBudget))
            using (new SessionWakeLock())
            using (Stream desktopHelper = helper.Connect())
            {
                if (desktopHelper != null)
                {
                    byte parts = (byte)((video ? PrivilegedDesktop.WithVideo : 0) | (statistics ? PrivilegedDesktop.WithStatistics : 0) |
                        (localControl ? PrivilegedDesktop.WithLocalControl : 0) | (modern ? PrivilegedDesktop.Modern : 0));
                    Forward(session, desktopHelper, stream, link == null ? peer : link.ControlStream, parts);
                }
                else try { Stream(session, link, peer, video, statistics, localControl, modern, false); }
                // A broken direct link hands the stream back to the relay when the viewer asks.
                catch (Exception error) when (session.IsDirectInterruption(error) && session.TryResumeOnRelay(peer))
                {
                    Stream(session, null, peer, video, statistics, localControl, modern, false);
                }
            }
        }
    }

    // The access step: the viewer sends its request (6) and the host answers with the password
    // or approval flow that PasswordAccess chooses.
    bool Authorize(Session session, SslStream peer, string name)
    {
        AccessPassword password;
        try { password = ClientStore.ReadAccessPassword(); }
        catch (InvalidOperationException)
        {
            Transport.ReadByte(peer);
            peer.WriteByte(Transport.PasswordUnavailable);
            status("Review the access password on this PC before receiving support.", false);
            return false;
        }
        AccessMode mode = access.Begin(peer, password);
        if (mode == AccessMode.Password)
        {
            Transport.SetTimeout(session.Socket, Transport.PasswordEntryTimeout);
            bool accepted = access.Check(peer, password);
            peer.WriteByte(accepted ? Transport.Allow : Transport.Deny);
            Transport.SetTimeout(session.Socket, Transport.HandshakeTimeout);
            return accepted;
        }
        if (mode != AccessMode.Approval) return false;
        // The viewer sends nothing while it waits, so a readable socket means it has left.
        Socket socket = session.Socket.Client;
        ApprovalChoice choice = approve(name, () => socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        if (choice != ApprovalChoice.Allowed) access.ApprovalRefused();
        if (choice == ApprovalChoice.Withdrawn) return false;
        peer.WriteByte(choice == ApprovalChoice.Allowed ? Transport.Allow : choice == ApprovalChoice.Expired ? Transport.ApprovalExpired : Transport.Deny);
        return choice == ApprovalChoice.Allowed;
    }

    // With the desktop helper running, it streams and applies the input; the host passes the
    // bytes both ways until either side ends.
    static void Forward(Session session, Stream helper, Stream stream, Stream control, byte parts)
    {
        helper.WriteByte(parts);
        helper.Flush();
        using (session.Stopped.Token.Register(helper.Dispose))
            Task.WaitAny(Task.Run(() => control.CopyTo(helper)), Task.Run(() => helper.CopyTo(stream)));
        session.Stop();
    }

    // The desktop helper's side of a session handed on by the host: the stream follows the input
    // desktop.
    internal static void Share(Stream host, byte parts, bool followInputDesktop)
    {
        using (Session session = new Session())
            Stream(session, null, host, (parts & PrivilegedDesktop.WithVideo) != 0, (parts & PrivilegedDesktop.WithStatistics) != 0,
                (parts & PrivilegedDesktop.WithLocalControl) != 0, (parts & PrivilegedDesktop.Modern) != 0, followInputDesktop);
    }

    static void Stream(Session session, DirectConnection link, Stream peer, bool video, bool statistics, bool localControl, bool modern, bool followInputDesktop)
    {
        Stream stream = link == null ? peer : link.Stream, control = link == null ? peer : link.ControlStream;
        SharedDesktop desktop = new SharedDesktop();
        using (FrameWindow window = new FrameWindow())
        using (DesktopInput input = new DesktopInput(desktop))
        {
            // A modern viewer is offered the newer stream; its StreamUpgrade answer enables it.
            if (modern) control.WriteByte(Transport.StreamUpgrade);
            Exception failure = null;
            bool ended = false;
            Thread reader = new Thread(delegate ()
            {
                try { ReadCommands(control, window, desktop, input); }
                catch (Exception error) { failure = error; }
                Volatile.Write(ref ended, true);
                session.AbortLink();
                if (link == null || !session.IsDirectInterruption(failure)) session.Stop();
            }) { IsBackground = true, Name = "Host input" };
            reader.Start();
            try
            {
                ScreenCapture.StreamFrames(new DesktopTrafficStream(stream, session.ClipboardBudget), window, desktop, true, video,
                    session.Stopped.Token, statistics, followInputDesktop, localControl, modern, session.ClipboardBudget.ReportPressure,
                    control, link == null ? null : link.CursorStream);
            }
            // Once the viewer has left or the session was ended, a failed write only follows from that.
            catch (Exception) when (Volatile.Read(ref ended) || session.Stopped.IsCancellationRequested) { }
            finally
            {
                session.AbortLink();
                reader.Join();
            }
            if (failure != null && !(failure is EndOfStreamException) && !session.Stopped.IsCancellationRequested) throw failure;
        }
    }

    // Everything the viewer sends on the control stream; pointer, key, release, display and
    // quality commands carry the layout revision they were aimed at after the command byte.
    internal static void ReadCommands(Stream control, FrameWindow window, SharedDesktop desktop, DesktopInput input)
    {
        while (true)
        {
            byte command = Transport.ReadByte(control);
            switch (command)
            {
                case Transport.Ack: window.Acknowledge(); break;
                case Transport.KeepAlive: break;
                case Transport.ViewerFeedback: window.Report(ViewerFeedback.Read(control)); break;
                case Transport.DisableVideo: window.DisableVideo(); break;
                case Transport.DisableHevc: window.DisableHevc(); break;
                case Transport.StreamUpgrade: window.EnableModern(); break;
                case Transport.StreamCapabilities: window.SetCapabilities(Transport.ReadByte(control)); break;
                case Transport.Mouse: case Transport.Key: case Transport.Release: case Transport.SelectDisplay: case Transport.StreamOptions:
                    int revision = BitConverter.ToInt32(Transport.Read(control, 4), 0);
                    byte[] data = Transport.Read(control, command == Transport.Mouse ? 7 : command == Transport.Key ? 2 : command == Transport.Release ? 0 : 1);
                    DisplayLayout layout = desktop.Layout;
                    // A command aimed at an older layout is dropped: the viewer has not seen the
                    // new one yet. A release always applies.
                    if (command == Transport.Release) input.Release();
                    else if (layout == null || revision != layout.Revision) break;
                    else if (command == Transport.SelectDisplay)
                    {
                        if (!desktop.Select(data[0])) throw new InvalidDataException("Invalid display selection.");
                    }
                    else if (command == Transport.StreamOptions)
                    {
                        if (data[0] > (byte)StreamProfile.NativeVideo) throw new InvalidDataException("Invalid stream profile.");
                        window.SetProfile((StreamProfile)data[0]);
                        desktop.Renew();
                    }
                    else if (command == Transport.Mouse) input.Pointer(layout, data);
                    else input.Key(data[0], data[1]);
                    break;
                default: throw new InvalidDataException("Unknown viewer command " + command + ".");
            }
        }
    }

    public void Dispose()
    {
        stopped.Cancel();
        EndSession();
        worker.Join(15000);
    }
}

// Applies the viewer's pointer and keys to this desktop through SendInput, and lets go of
// whatever is still held when asked to or when the session ends.
internal sealed class DesktopInput : IDisposable
{
    const int InputMouse = 0, InputKeyboard = 1;
    const uint MouseMove = 0x0001, MouseWheel = 0x0800, MouseHorizontalWheel = 0x1000, VirtualDesk = 0x4000, Absolute = 0x8000;
    const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyScanCode = 0x0008;
    // Down and up flags of the left, right, middle and the two extra buttons, in the viewer's
    // button order.
    static readonly uint[] ButtonDown = { 0x0002, 0x0008, 0x0020, 0x0080, 0x0080 }, ButtonUp = { 0x0004, 0x0010, 0x0040, 0x0100, 0x0100 };
    readonly SharedDesktop desktop;
    readonly HashSet<int> buttons = new HashSet<int>(), keys = new HashSet<int>();

    [StructLayout(LayoutKind.Sequential)]
    struct MouseInput { internal int X, Y; internal uint Data, Flags, Time; internal IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)]
    struct KeyboardInput { internal ushort VirtualKey, Scan; internal uint Flags, Time; internal IntPtr Extra; }
    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] internal MouseInput Mouse; [FieldOffset(0)] internal KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)]
    struct Input { internal int Type; internal InputUnion Data; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint count, Input[] inputs, int size);

    internal DesktopInput(SharedDesktop desktop) { this.desktop = desktop; }

    // Input from the viewer is held back while the local user has control or input is blocked.
    bool Accepting { get { return !desktop.InputBlocked && !desktop.Paused && !desktop.LocalControl; } }

    // data: action, x and y (0 to 65535 across the selected display), then the button index or
    // wheel delta.
    internal void Pointer(DisplayLayout layout, byte[] data)
    {
        if (!Accepting) return;
        System.Drawing.Rectangle bounds = layout.Displays[layout.Selected].Bounds, screen = SystemInformation.VirtualScreen;
        int x = bounds.X + BitConverter.ToUInt16(data, 1) * (bounds.Width - 1) / 65535;
        int y = bounds.Y + BitConverter.ToUInt16(data, 3) * (bounds.Height - 1) / 65535;
        short value = BitConverter.ToInt16(data, 5);
        MouseInput mouse = new MouseInput
        {
            // Rounded to the nearest step, so the pixel survives the way back.
            X = ((x - screen.X) * 65535 + (screen.Width - 1) / 2) / Math.Max(1, screen.Width - 1),
            Y = ((y - screen.Y) * 65535 + (screen.Height - 1) / 2) / Math.Max(1, screen.Height - 1),
            Flags = MouseMove | Absolute | VirtualDesk
        };
        switch (data[0])
        {
            case 0: break;
            case 1: case 2:
                if (value < 0 || value >= ButtonDown.Length) throw new InvalidDataException("Invalid pointer button.");
                // A release of a button that is not held is ignored.
                if (data[0] == 1 ? !buttons.Add(value) : !buttons.Remove(value)) return;
                mouse.Flags |= data[0] == 1 ? ButtonDown[value] : ButtonUp[value];
                if (value >= 3) mouse.Data = (uint)(value - 2);
                break;
            case 3: case 4:
                mouse.Flags |= data[0] == 3 ? MouseWheel : MouseHorizontalWheel;
                mouse.Data = unchecked((uint)value);
                break;
            default: throw new InvalidDataException("Invalid pointer action.");
        }
        Send(new Input { Type = InputMouse, Data = new InputUnion { Mouse = mouse } });
    }

    // flags: 1 key up, 2 extended; scan is the keyboard scan code.
    internal void Key(byte flags, byte scan)
    {
        if (flags > 3 || scan == 0) throw new InvalidDataException("Invalid key command.");
        int identity = scan | (flags & 2) << 7;
        bool up = (flags & 1) != 0;
        if (!Accepting && !up) return;
        // A release of a key that is not held is ignored; a repeated press is sent again.
        if (up) { if (!keys.Remove(identity)) return; }
        else keys.Add(identity);
        SendKey(scan, (flags & 2) != 0, up);
    }

    void SendKey(int scan, bool extended, bool up)
    {
        Send(new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion { Keyboard = new KeyboardInput { Scan = (ushort)scan, Flags = KeyScanCode | (extended ? KeyExtended : 0) | (up ? KeyUp : 0) } }
        });
    }

    internal void Release()
    {
        foreach (int key in keys) SendKey(key & 0xFF, key > 0xFF, true);
        foreach (int button in buttons)
            Send(new Input { Type = InputMouse, Data = new InputUnion { Mouse = new MouseInput { Flags = ButtonUp[button], Data = button >= 3 ? (uint)(button - 2) : 0 } } });
        keys.Clear(); buttons.Clear();
    }

    // Windows refuses input aimed at a more privileged window; that input is lost, the session
    // goes on.
    void Send(Input input)
    {
        if (SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) == 1) desktop.NoteInjectedInput();
        else Trace.TraceInformation("Remote input was refused: " + Marshal.GetLastWin32Error());
    }

    public void Dispose() { Release(); }
}
