using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using RemoteAccessTool;

// The viewer side: reaches a partner's code through the relay, proves this device, passes the
// access step, then shows the partner's desktop in a ViewerWindow, acknowledges each frame and
// sends input back until either side leaves.
internal sealed class ViewerSession
{
    // What the host answers to an access request, as the viewer tells the user.
    internal static string Refusal(byte answer, bool password)
    {
        switch (answer)
        {
            case Transport.Deny: return password ? "The access password is not correct." : "The partner denied the connection.";
            case Transport.PasswordThrottled: return "Too many attempts. Wait a few seconds, then try again.";
            case Transport.ApprovalExpired: return "The partner did not answer the request in time.";
            case Transport.PasswordUnavailable: return "The partner must review the access password on that PC before receiving support.";
            default: return "The partner refused the connection.";
        }
    }

    // What the relay answers to a licence that does not let this profile connect, in the words of
    // the License dialog; null for an answer that is not about the licence.
    internal static string LicenseRefusal(byte answer, bool free)
    {
        switch (answer)
        {
            case Transport.FreeEnrollmentRequired: return "Verify your email in License to start sessions.";
            case Transport.LicenseUnknown: return free ? "The relay could not verify this Windows profile." : "The code saved for this profile is no longer valid. Activate a new code or switch to Remoto Free to connect.";
            case Transport.LicenseEmpty: return free ? "Monthly session allowance used up. Activate Remoto Pack or Remoto Pro to connect now." : "No sessions available. Top up your pack or switch to Remoto Free to connect.";
            case Transport.LicenseProExpired: return "Remoto Pro subscription expired. Renew your subscription, or switch to Remoto Free to connect.";
            case Transport.LicenseRequired: return "A license is required. Activate Remoto Pack or Remoto Pro to connect now.";
            default: return null;
        }
    }

    readonly Form owner;
    readonly X509Certificate2 identity;
    readonly string code;
    readonly Func<string, string> askPassword;
    readonly Func<Session, Action> showWaiting;
    readonly Action<RecentConnection> connected;
    readonly Session session = new Session();
    readonly DesktopImages images = new DesktopImages();
    readonly VideoReceiver video = new VideoReceiver();
    ViewerWindow window;
    Stream target;
    bool modern, streaming;

    // askPassword returns the entered password or null when cancelled; showWaiting shows the wait
    // for the partner's approval and returns what closes it; connected receives the partner once
    // access was granted.
    internal ViewerSession(Form owner, X509Certificate2 identity, string code, Func<string, string> askPassword,
        Func<Session, Action> showWaiting, Action<RecentConnection> connected)
    {
        this.owner = owner; this.identity = identity; this.code = code;
        this.askPassword = askPassword; this.showWaiting = showWaiting; this.connected = connected;
    }

    internal Session Session { get { return session; } }

    // Runs the whole session on the calling (worker) thread and returns the reason it failed, or
    // null when it ended normally.
    internal string Run() { return Run(RequestPartner); }

    // request asks the relay for the partner and returns its answer; the session goes on when it
    // is Paired, with the host's fingerprint next.
    internal string Run(Func<Stream, byte> request)
    {
        try
        {
            using (SslStream relay = session.Connect())
            {
                if (request(relay) != Transport.Paired) throw new InvalidOperationException("The partner is not available. Check the code and that the app runs on that PC.");
                byte[] fingerprint = Transport.Read(relay, 32);
                using (SslStream peer = Transport.OpenClient(relay, code, fingerprint)) Connect(peer, fingerprint);
            }
        }
        catch (Exception error)
        {
            if (!session.Stopped.IsCancellationRequested || session.FailureReason != null)
            {
                Trace.TraceInformation("Viewer session ended: " + error);
                session.Fail(error is IOException || error is System.Net.Sockets.SocketException || error is TimeoutException
                    ? "The connection was lost: " + error.GetBaseException().Message : error.Message);
            }
        }
        finally
        {
            session.Stop();
            // Without the main window the program is closing, and the viewer window with it.
            try { if (window != null) owner.BeginInvoke(new Action(delegate { if (!window.IsDisposed) window.Close(); })); }
            catch (InvalidOperationException) { }
            session.Dispose();
            images.Dispose();
            video.Dispose();
        }
        return session.FailureReason;
    }

    // The relay reaches the partner only under this profile's licence: the saved activation code,
    // or else the Free plan of this identity. A refusal ends here, before the partner hears of it.
    byte RequestPartner(Stream relay)
    {
        byte[] token = ClientStore.ReadLicenseToken();
        byte answer;
        if (token == null) answer = Transport.RequestFreeAccess(relay, identity, code);
        else { Transport.Route(relay, Transport.SessionViewer, code, token); answer = Transport.ReadByte(relay); }
        string refusal = LicenseRefusal(answer, token == null);
        if (refusal != null) throw new InvalidOperationException(refusal);
        // A Free grant goes on as a paid one does.
        return token == null && answer == Transport.FreePaired ? Transport.Paired : answer;
    }

    void Connect(SslStream peer, byte[] fingerprint)
    {
        bool statistics, clipboard, localControl, direct;
        ControllerProof.Prove(peer, fingerprint, identity, true, out statistics, out clipboard, out localControl, out direct);
        Transport.SendName(peer, Environment.MachineName + Transport.StreamingNameTrailer(Transport.DeviceCode(Transport.Fingerprint(identity))));
        // A host that streams the newer way appends its code and the streaming suffix to its
        // name; the name alone is what the user sees.
        string name = Transport.ReceiveName(peer), trailer = Transport.StreamingNameTrailer(code);
        modern = name.EndsWith(trailer, StringComparison.Ordinal);
        if (modern) name = name.Substring(0, name.Length - trailer.Length);
        peer.WriteByte(Transport.RequestWithPassword);
        byte answer = Transport.ReadByte(peer);
        bool password = answer == Transport.PasswordRequired;
        if (password)
        {
            Transport.SetTimeout(session.Socket, Transport.PasswordEntryTimeout);
            string entered = (string)owner.Invoke(askPassword, name);
            if (entered == null) { session.Stop(); return; }
            PasswordAccess.Send(peer, AccessPassword.Encode(entered));
            answer = Transport.ReadByte(peer);
        }
        else if (answer == Transport.ApprovalRequired)
        {
            // The partner has a minute to answer; the wait ends early when the user cancels.
            Transport.SetTimeout(session.Socket, (int)Transport.ApprovalTimeout.TotalMilliseconds + Transport.HandshakeTimeout);
            Action close = (Action)owner.Invoke(showWaiting, session);
            try { answer = Transport.ReadByte(peer); }
            finally { owner.BeginInvoke(close); }
        }
        if (answer != Transport.Allow) throw new AuthenticationException(Refusal(answer, password));
        Transport.SetTimeout(session.Socket, Transport.HandshakeTimeout);
        connected(new RecentConnection { Code = code, Name = name, Fingerprint = Transport.Hex(fingerprint), LastConnected = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        using (DirectConnection link = direct ? session.NegotiateDirect(peer, true) : null)
        {
            Stream stream = link == null ? peer : link.Stream;
            using (ClipboardChannel channel = clipboard ? ClipboardChannel.Open(stream, false, session, code, link) : null)
            {
                owner.Invoke(new Action(delegate
                {
                    window = new ViewerWindow(session, name, modern, link == null ? "Server" : link.IsDirectLan ? "Direct" : "WebRTC");
                    window.Show();
                }));
                ClipboardSync sync = null;
                try
                {
                    if (channel != null)
                    {
                        sync = ClipboardSync.Start(window, channel, false, session.Stopped.Token, window.SetClipboardStatus, session.ClipboardBudget);
                        window.ClipboardCanPaste = () => sync.CanPasteRemotely;
                    }
                    Volatile.Write(ref target, link == null ? peer : link.ControlStream);
                    new Thread(Pump) { IsBackground = true, Name = "Viewer input" }.Start();
                    try { Read(link, peer); }
                    catch (Exception error) when (session.IsDirectInterruption(error) && session.TryResumeOnRelay(peer))
                    {
                        // The partner continues on the relay with a fresh layout.
                        Volatile.Write(ref target, peer);
                        streaming = false;
                        owner.Invoke(new Action(delegate { window.ResetForFailover("Server", "Direct link lost · Continuing through the server"); }));
                        Read(null, peer);
                    }
                }
                finally { if (sync != null) sync.Dispose(); }
            }
        }
    }

    // A separate control or cursor channel of a WebRTC link is read on its own thread.
    void Read(DirectConnection link, Stream peer)
    {
        Stream stream = link == null ? peer : link.Stream;
        if (link != null && link.IsMultiChannel) Listen(link.ControlStream);
        if (link != null && link.CursorStream != null) Listen(link.CursorStream);
        while (true) Handle(Transport.ReadByte(stream), stream);
    }

    void Listen(Stream stream)
    {
        new Thread(delegate ()
        {
            try { while (true) Handle(Transport.ReadByte(stream), stream); }
            catch (Exception error) { if (!session.Stopped.IsCancellationRequested && !session.IsDirectInterruption(error)) session.Fail(error.Message); }
        }) { IsBackground = true }.Start();
    }

    void Pump()
    {
        byte[] batch = new byte[8192];
        long lastMovement = 0;
        try
        {
            while (true)
            {
                int count = session.Input.DrainBatch(batch, ref lastMovement, session.Stopped.Token);
                if (count == 0) return;
                Stream stream = Volatile.Read(ref target);
                try { stream.Write(batch, 0, count); stream.Flush(); }
                // Input sent while a broken direct link is handed back to the relay is lost.
                catch (Exception error) when (session.IsDirectInterruption(error)) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        // After a stop, a write fails only because the stop closed the stream.
        catch (Exception error) { if (!session.Stopped.IsCancellationRequested) session.Fail("The connection was lost: " + error.GetBaseException().Message); }
    }

    void Send(params byte[] packet)
    {
        if (!session.Input.TryAdd(packet)) session.Fail("The input queue is full.");
    }

    // One message from the host; every desktop update is acknowledged once it has been handled.
    void Handle(byte kind, Stream stream)
    {
        switch (kind)
        {
            case Transport.Frame: case Transport.VideoRefinement:
                DesktopUpdate update = DesktopUpdate.Read(stream, modern);
                if (images.InTransaction) DesktopImages.ValidateTile(update);
                Stopwatch decode = Stopwatch.StartNew();
                using (Image image = Image.FromStream(new MemoryStream(update.Image)))
                {
                    // The older stream draws each update on the window's own image; the newer one
                    // keeps the desktop in DesktopImages so lossless tiles and patches share it.
                    if (!streaming) owner.Invoke(new Action(delegate { window.Display(update, image); }));
                    else
                    {
                        images.Add(update, image);
                        window.ReceivedBytes(update.Image.Length + DesktopUpdate.HeaderSize);
                        if (!images.InTransaction) window.QueueFrame(images.Snapshot(), "JPEG/PNG", decode.Elapsed.TotalMilliseconds);
                    }
                }
                Send(Transport.Ack);
                break;
            case Transport.VideoFrame: case Transport.HevcFrame:
                DesktopUpdate frame = DesktopUpdate.Read(stream, modern);
                VideoCodec codec = kind == Transport.HevcFrame ? VideoCodec.Hevc : VideoCodec.H264;
                Stopwatch decoding = Stopwatch.StartNew();
                try
                {
                    DecodedVideoFrame decoded = video.ReadFrame(frame, codec);
                    window.ReceivedBytes(frame.Image.Length + DesktopUpdate.HeaderSize);
                    window.QueueFrame(decoded, codec == VideoCodec.Hevc ? "HEVC" : "H.264", decoding.Elapsed.TotalMilliseconds);
                }
                catch (VideoException error)
                {
                    // Without a decoder for the codec the host is asked to send what this side
                    // can show.
                    Trace.TraceInformation("Video decoding unavailable: " + error.Message);
                    Send(codec == VideoCodec.Hevc ? Transport.DisableHevc : Transport.DisableVideo);
                }
                Send(Transport.Ack);
                break;
            case Transport.ImageBegin: images.Begin(stream); break;
            case Transport.ImageCommit: window.QueueFrame(images.Commit(), "PNG", 0); break;
            case Transport.Displays:
                DisplayLayout layout = DisplayLayout.Read(stream);
                owner.Invoke(new Action(delegate { window.SetDisplays(layout); }));
                break;
            case Transport.DesktopStatus:
                byte status = Transport.ReadByte(stream);
                owner.Invoke(new Action(delegate { window.SetDesktopStatus(status); }));
                break;
            case Transport.StreamStatistics: window.QueueStatistics(StreamStatistics.Read(stream)); break;
            case Transport.StreamTimings:
                byte[] timings = Transport.Read(stream, 4);
                window.SetHostTimings(BitConverter.ToUInt16(timings, 0) / 10.0, BitConverter.ToUInt16(timings, 2) / 10.0);
                break;
            case Transport.Cursor: case Transport.CursorCached: window.QueueCursor(RemoteCursor.Read(stream, kind == Transport.CursorCached)); break;
            case Transport.StreamUpgrade:
                // The host offers the newer stream; this side accepts it with what it can show.
                if (!modern) throw new InvalidDataException("Unexpected stream upgrade.");
                Send(Transport.StreamUpgrade);
                Send(Transport.StreamCapabilities, Transport.CapHevc | Transport.CapCursorCache | Transport.CapVideoRefinement);
                break;
            case Transport.StreamReady:
                streaming = true;
                owner.Invoke(new Action(window.EnableStreaming));
                break;
            case Transport.KeepAlive: Send(Transport.KeepAlive); break;
            default: throw new InvalidDataException("Unknown host message " + kind + ".");
        }
    }
}
