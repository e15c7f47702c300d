using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteAccessTool;
using Xunit;

// A Windows Forms thread with a message loop, which the sessions hand their windows to; it runs
// until the tests end.
sealed class UiThread
{
    internal readonly Form Form;
    readonly Thread thread;

    /// <summary>
    /// The constructor returns only after the thread has made the form, so Form is never read
    /// unset.
    /// </summary>
    internal UiThread()
    {
        Form form = null;
        using (var ready = new ManualResetEventSlim())
        {
            // Reading Handle creates the window; without a handle, Form.Invoke throws.
            // Application.Run keeps the loop alive with no form shown.
            thread = new Thread(delegate () { form = new Form(); IntPtr handle = form.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            // The clipboard and OLE calls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
        Form = form;
    }

    /// <summary>
    /// This blocks until the delegate has run on the UI thread, and its exceptions are rethrown
    /// here.
    /// </summary>
    internal T Run<T>(Func<T> action) { return (T)Form.Invoke(action); }
}

/// <summary>
/// Tests in one collection run one at a time, since they share the relay, the host identity and the
/// stored settings.
/// </summary>
[Collection("relay")]
public class SessionTests
{
    static readonly UiThread Ui = new UiThread();
    static readonly X509Certificate2 HostIdentity = Transport.CreateIdentity("Host", TimeSpan.FromDays(1));
    static readonly string HostCode = Transport.DeviceCode(Transport.Fingerprint(HostIdentity));
    /// <summary>
    /// Approval callbacks run off the test thread, hence Interlocked.
    /// </summary>
    static int approvals;

    // A host on the relay stand-in that answers every approval request with the given choice.
    static HostSession StartHost(UiThread ui, ApprovalChoice choice, AutoResetEvent ready = null)
    {
        ready = ready ?? new AutoResetEvent(false);
        var host = new HostSession(Ui.Form, HostIdentity, PrivilegedDesktop.Start(), (name, withdrawn) => { Interlocked.Increment(ref approvals); return choice; }, (text, running) => { if (text == "Ready for connections") ready.Set(); });
        // A host that does not register within 20 seconds fails the test.
        Assert.True(ready.WaitOne(20000));
        return host;
    }

    // The stand-in grants no licence: a viewer's session is entered at the step that follows a
    // grant, through the relay's plain route, which pairs without one.
    static Func<Stream, byte> PlainRoute(string code)
    {
        return relay => { Transport.Route(relay, Transport.Viewer, code); return Transport.ReadByte(relay); };
    }

    // A viewer that has no password to give and asks nothing of the user.
    static ViewerSession Viewer(X509Certificate2 identity, string code)
    {
        return new ViewerSession(Ui.Form, identity, code, name => null, session => delegate { }, entry => { });
    }

    static void WaitFor(Func<bool> condition)
    {
        // This polls every 50 ms for up to about 30 seconds, then asserts once more.
        for (int i = 0; i < 600 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    // The pointer packet the viewer sends: command, layout revision, action, x and y across the
    // display, data.
    static byte[] PointerMove(int revision, ushort x, ushort y)
    {
        // Twelve bytes: [0] command, [1..4] revision, [5] action, [6..7] x, [8..9] y, [10..11]
        // data.
        var packet = new byte[12];
        packet[0] = Transport.Mouse;
        Buffer.BlockCopy(BitConverter.GetBytes(revision), 0, packet, 1, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(x), 0, packet, 6, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(y), 0, packet, 8, 2);
        return packet;
    }

    static Point Expected(ushort x, ushort y)
    {
        Rectangle bounds = Screen.PrimaryScreen.Bounds;
        // 0..65535 spans the display from its first to its last pixel. With a width of 1920, x =
        // 20000 gives 20000 * 1919 / 65535 = 585.
        return new Point(bounds.X + x * (bounds.Width - 1) / 65535, bounds.Y + y * (bounds.Height - 1) / 65535);
    }

    // A viewer scripted with the program's own protocol calls, up to the host's access answer.
    static byte Request(Session session, X509Certificate2 viewer, string password, out SslStream peer)
    {
        SslStream relay = session.Connect();
        Transport.Route(relay, Transport.Viewer, HostCode);
        // Pairing is followed by the host's 32-byte fingerprint, which the TLS client then pins.
        Assert.Equal(Transport.Paired, Transport.ReadByte(relay));
        byte[] fingerprint = Transport.Read(relay, 32);
        peer = Transport.OpenClient(relay, HostCode, fingerprint);
        // The viewer proves its own identity before any names are exchanged.
        ControllerProof.Prove(peer, fingerprint, viewer, false);
        Transport.SendName(peer, "Scripted viewer");
        Transport.ReceiveName(peer);
        peer.WriteByte(Transport.RequestWithPassword);
        Assert.Equal(Transport.PasswordRequired, Transport.ReadByte(peer));
        // As the viewer does: the host's check of the password may take its time.
        Transport.SetTimeout(session.Socket, Transport.PasswordEntryTimeout);
        PasswordAccess.Send(peer, AccessPassword.Encode(password));
        return Transport.ReadByte(peer);
    }

    [Fact]
    public void HostWantsItsPasswordThenStreamsTheScreenAndAppliesPointerInput()
    {
        var networks = DirectLink.Networks;
        // With no networks offered, no direct link is found (NegotiateDirect returns null), and
        // traffic stays on the relay.
        DirectLink.Networks = () => new List<Tuple<IPAddress, int>>();
        // The password sits in the shared store and is cleared in finally.
        ClientStore.SaveAccessPassword(AccessPassword.Create(AccessPassword.Encode("correct horse")));
        try
        {
            var ready = new AutoResetEvent(false);
            // The host denies every approval, so only the password grants access.
            using (StartHost(Ui, ApprovalChoice.Denied, ready))
            using (X509Certificate2 viewer = Transport.CreateIdentity("Viewer", TimeSpan.FromDays(1)))
            {
                SslStream peer;
                using (var session = new Session())
                    Assert.Equal(Transport.Deny, Request(session, viewer, "wrong horse", out peer));
                // A failed attempt paces the next one by two seconds; the host registers again.
                Thread.Sleep(2500);
                // Without this wait, the second request could reach the relay before the host has
                // registered again.
                Assert.True(ready.WaitOne(20000));
                using (var session = new Session())
                {
                    Assert.Equal(Transport.Allow, Request(session, viewer, "correct horse", out peer));
                    Assert.Null(session.NegotiateDirect(peer, true));
                    using (ClipboardChannel.Open(peer, false, session, HostCode, null))
                    {
                        DisplayLayout layout = null;
                        DesktopUpdate frame = null;
                        // Other messages may come first; they are consumed until both a layout and
                        // a frame have arrived.
                        while (layout == null || frame == null)
                        {
                            byte kind = Transport.ReadByte(peer);
                            if (kind == Transport.Displays) layout = DisplayLayout.Read(peer);
                            else if (kind == Transport.DesktopStatus) Transport.ReadByte(peer);
                            else if (kind == Transport.StreamStatistics) StreamStatistics.Read(peer);
                            else if (kind == Transport.Frame) { frame = DesktopUpdate.Read(peer); peer.WriteByte(Transport.Ack); }
                            else Assert.Equal(Transport.KeepAlive, kind);
                        }
                        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, frame.Desktop);
                        using (Image image = Image.FromStream(new MemoryStream(frame.Image))) Assert.Equal(frame.Area.Size, image.Size);
                        // The revision comes from the received layout; a command aimed at an older
                        // layout is dropped.
                        byte[] move = PointerMove(layout.Revision, 20000, 30000);
                        peer.Write(move, 0, move.Length);
                        peer.Flush();
                        WaitFor(() => Cursor.Position == Expected(20000, 30000));
                    }
                }
            }
        }
        finally
        {
            ClientStore.SaveAccessPassword(null);
            DirectLink.Networks = networks;
        }
    }

    [Fact]
    public void ViewerConnectsToAnApprovingHostShowsItAndSendsInput()
    {
        using (StartHost(Ui, ApprovalChoice.Allowed))
        using (X509Certificate2 identity = Transport.CreateIdentity("Viewer", TimeSpan.FromDays(1)))
        {
            RecentConnection partner = null;
            var viewer = new ViewerSession(Ui.Form, identity, HostCode, name => null, session => delegate { }, entry => partner = entry);
            // Run blocks until the window closes, so it runs on a task; it returns null when the
            // session ends normally.
            Task<string> run = Task.Run(() => viewer.Run(PlainRoute(HostCode)));
            // OpenForms is read on the UI thread that owns the windows.
            WaitFor(() => Ui.Run(() => Application.OpenForms.OfType<ViewerWindow>().Any()));
            Assert.Equal(HostCode, partner.Code);
            Assert.Equal(Transport.Hex(Transport.Fingerprint(HostIdentity)), partner.Fingerprint);
            // Host and viewer share one display here: the viewer window is hidden so that the
            // pointer's moves over it send no moves of its own.
            Ui.Run(() => { Application.OpenForms.OfType<ViewerWindow>().Single().Hide(); return true; });
            // The first layout of a host has revision 1.
            WaitFor(() => viewer.Session.Input.TryAdd(PointerMove(1, 45000, 10000)) && Cursor.Position == Expected(45000, 10000));
            Ui.Run(() => { Application.OpenForms.OfType<ViewerWindow>().Single().Close(); return true; });
            Assert.Null(run.Result);
        }
    }

    [Fact]
    public void ViewerTellsAnUnknownCodeAndARefusalApart()
    {
        using (X509Certificate2 identity = Transport.CreateIdentity("Viewer", TimeSpan.FromDays(1)))
        {
            // No host is registered under this code.
            Assert.StartsWith("The partner is not available.", Viewer(identity, "000000000").Run(PlainRoute("000000000")));
            using (StartHost(Ui, ApprovalChoice.Denied))
                Assert.Equal(ViewerSession.Refusal(Transport.Deny, false),
                    Viewer(identity, HostCode).Run(PlainRoute(HostCode)));
        }
    }

    [Fact]
    public void ViewerReachesThePartnerOnlyUnderThisProfilesLicence()
    {
        using (StartHost(Ui, ApprovalChoice.Denied))
        using (X509Certificate2 identity = Transport.CreateIdentity("Viewer", TimeSpan.FromDays(1)))
        {
            // No approval request may reach the host while the licence is refused.
            int asked = approvals;
            // Without a route, Run goes through the licensed route; with no token saved, enrolment
            // is required.
            Assert.Equal(ViewerSession.LicenseRefusal(Transport.FreeEnrollmentRequired, true),
                Viewer(identity, HostCode).Run());
            // The relay does not know this token. It is removed in finally, so other tests do not
            // inherit it.
            ClientStore.SaveLicenseToken(new byte[Transport.LicenseTokenBytes]);
            try
            {
                Assert.Equal(ViewerSession.LicenseRefusal(Transport.LicenseUnknown, false),
                    Viewer(identity, HostCode).Run());
            }
            finally { ClientStore.RemoveLicenseToken(); }
            Assert.Equal(asked, approvals);
        }
    }

    // The host's reading of viewer commands, from the bytes a viewer sends.
    static Exception Feed(SharedDesktop desktop, FrameWindow window, params byte[][] packets)
    {
        // ReadCommands reads until the stream ends, so a run of valid commands ends in
        // EndOfStreamException.
        using (var input = new DesktopInput(desktop))
            return Record.Exception(() => HostSession.ReadCommands(new MemoryStream(packets.SelectMany(p => p).ToArray()), window, desktop, input));
    }

    static byte[] Command(byte command, int revision, byte value)
    {
        // Six bytes: command, Int32 revision, one value byte.
        var packet = new byte[6];
        packet[0] = command;
        Buffer.BlockCopy(BitConverter.GetBytes(revision), 0, packet, 1, 4);
        packet[5] = value;
        return packet;
    }

    [Fact]
    public void HostDropsCommandsForAnOlderLayoutAndRefusesInvalidOnes()
    {
        var desktop = new SharedDesktop();
        desktop.Refresh(new[] {
            new Display { Bounds = new Rectangle(0, 0, 800, 600), Device = "one", Primary = true },
            new Display { Bounds = new Rectangle(800, 0, 800, 600), Device = "two" } });
        using (var window = new FrameWindow())
        {
            // Display 2 is chosen under revision 1; a second choice aimed at revision 1 is late.
            Assert.IsType<EndOfStreamException>(Feed(desktop, window, Command(Transport.SelectDisplay, 1, 1), Command(Transport.SelectDisplay, 1, 0)));
            Assert.Equal(2, desktop.Layout.Revision);
            Assert.Equal(1, desktop.Layout.Selected);
            // A quality profile renews the layout, so the viewer gets a whole frame of it.
            Assert.IsType<EndOfStreamException>(Feed(desktop, window, Command(Transport.StreamOptions, 2, (byte)StreamProfile.Text),
                new[] { Transport.StreamUpgrade, Transport.StreamCapabilities, Transport.CapCursorCache }));
            Assert.Equal(StreamProfile.Text, window.Profile);
            Assert.Equal(3, desktop.Layout.Revision);
            Assert.True(window.Modern && window.CursorCacheAllowed && !window.HevcAllowed);
            // Only indexes 0 and 1 exist for two displays.
            Assert.IsType<InvalidDataException>(Feed(desktop, window, Command(Transport.SelectDisplay, 3, 2)));
            // A profile byte of 4 is refused.
            Assert.IsType<InvalidDataException>(Feed(desktop, window, Command(Transport.StreamOptions, 3, 4)));
            // A lone Ack from the viewer is refused.
            Assert.IsType<InvalidDataException>(Feed(desktop, window, new[] { Transport.Ack }));
            Assert.IsType<InvalidDataException>(Feed(desktop, window, new byte[] { 99 }));
        }
    }

    [Fact]
    public void LicenseDialogCallbacksAskTheRelayWhichRefuses()
    {
        using (MainWindow window = new MainWindow(PrivilegedDesktop.Start(), false, new EventWaitHandle(false, EventResetMode.AutoReset)))
        {
            // The relay refuses this token, so nothing is loaded and nothing stored.
            Assert.Null(window.LoadLicense(new string('a', 64), false));
            Assert.Null(ClientStore.ReadLicenseToken());
            Assert.Same(OperatorLicense.UnverifiedFree, window.LoadLicense(null, true));
            // A malformed address fails before the relay is asked; a well-formed one is refused by
            // the relay.
            Assert.Throws<FormatException>(() => window.VerifyFreeEmail("bad address", null));
            Assert.Throws<AuthenticationException>(() => window.VerifyFreeEmail("user@example.org", null));
        }
    }

    [Fact]
    public void ClipboardTextFromTheHostLandsOnTheViewersClipboardAndIsConfirmed()
    {
        // Port 0 lets the system pick a free port; the listener stops once the one connection is
        // accepted.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (var hostSide = new Session())
        using (var viewerSide = new Session())
        using (var viewerDesktop = new System.Net.Sockets.TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
        using (var hostDesktop = listener.AcceptTcpClient())
        {
            listener.Stop();
            // Both ends are opened at the same time, the host end on a task.
            Task<ClipboardChannel> opening = Task.Run(() => ClipboardChannel.Open(hostDesktop.GetStream(), true, hostSide, HostCode, null));
            using (ClipboardChannel viewer = ClipboardChannel.Open(viewerDesktop.GetStream(), false, viewerSide, HostCode, null))
            using (ClipboardChannel host = opening.Result)
            using (ClipboardSync sync = ClipboardSync.Start(Ui.Form, viewer, false, viewerSide.Stopped.Token, text => { }, viewerSide.ClipboardBudget))
            {
                // The host's side as ClipboardSync frames a copy: kind 1, version, then the payload.
                byte[] text = Encoding.UTF8.GetBytes("copied on the host");
                var writer = new BinaryWriter(host.Peer);
                writer.Write((byte)1); writer.Write(1L); writer.Write((byte)1); writer.Write((long)text.Length); writer.Write(text);
                var reader = new BinaryReader(host.Peer);
                // The viewer confirms with kind 2, the same version, then a byte 1.
                Assert.Equal(2, reader.ReadByte());
                Assert.Equal(1L, reader.ReadInt64());
                Assert.Equal(1, reader.ReadByte());
                // The clipboard is read on the STA thread.
                Assert.Equal("copied on the host", Ui.Run(() => Clipboard.GetText()));
                Assert.True(sync.CanPasteRemotely);
                // The UI thread waits for the sync to end, as the main window waits for its host,
                // while the receiver waits for that thread to show the next transfer.
                bool ended = false;
                // The second copy arrives while the UI thread is busy. Dispose must still finish
                // within 10 seconds, though the UI thread blocks on it.
                IAsyncResult closed = Ui.Form.BeginInvoke(new Action(delegate
                {
                    writer.Write((byte)1); writer.Write(2L); writer.Write((byte)1); writer.Write((long)text.Length); writer.Write(text);
                    Thread.Sleep(1000);
                    ended = Task.Run(() => sync.Dispose()).Wait(10000);
                }));
                Assert.True(closed.AsyncWaitHandle.WaitOne(20000) && ended);
            }
        }
    }
}
