/*
 * Holds one relay connection for a session and can promote it to a direct link. Connect opens a
 * TLS stream to the relay, and NegotiateDirect then has the viewer offer a listener while the host
 * connects, optionally switching to an RTC link. For V2 peers the relay stays as a standby that is
 * watched for a failover byte, and TryResumeOnRelay drops back to it. Stop and Fail cancel
 * Stopped, close the socket and abort whatever direct link has been published.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

sealed class Session : IDisposable {
    internal readonly TcpClient Socket =
        new TcpClient();
    internal readonly CancellationTokenSource Stopped =
        new CancellationTokenSource();
    internal readonly OutboundInput Input = new OutboundInput();
    internal readonly ClipboardBudget ClipboardBudget = new ClipboardBudget();
    const int RouteNegotiationTimeout = 25000;
    int stopRequested;
    string failureReason;
    DirectConnection direct;
    Task<bool> relayFailover;
    internal bool SupportsV2 { get; private set; }
    internal byte[] LicenseTicket { get; set; }
    internal string FreeOperatorFingerprint { get; set; }
    /// <summary>
    /// Without a host code, the license ticket goes straight to the desktop stream and any status
    /// other than 1 is acknowledged with byte 1. With a host code, 32 credential bytes from the
    /// desktop are forwarded over a second relay session opened with route 9, the host's status is
    /// relayed back, and the desktop must acknowledge a non-1 status.
    /// </summary>
    internal byte StartLicensedDesktop(Stream desktop, string hostCode = null) {
        Stopped.Token.ThrowIfCancellationRequested();
        if (hostCode == null) {
            desktop.Write(LicenseTicket, 0, LicenseTicket.Length);
            byte hostStatus = Transport.ReadLicenseStart(desktop);
            if (hostStatus != 1) desktop.WriteByte(1);
            return hostStatus;
        }
        byte[] credentials = Transport.Read(desktop, 32);
        // The inner host session is stopped whenever this session stops.
        using (Session host = new Session())
        using (CancellationTokenRegistration ignored = Stopped.Token.Register(host.Stop))
        using (SslStream relay = host.Connect()) {
            Transport.Route(relay, 9, hostCode, LicenseTicket);
            relay.Write(credentials, 0, credentials.Length);
            byte hostStatus = Transport.ReadLicenseStart(relay);
            desktop.WriteByte(hostStatus);
            if (hostStatus != 1 && Transport.ReadByte(desktop) != 1)
                throw new InvalidDataException("Invalid license denial acknowledgement.");
            return hostStatus;
        }
    }
    internal DirectConnection NegotiateDirect(Stream peer, bool viewer,
            X509Certificate2 hostIdentity = null) {
        // Negotiation runs under a 25000 ms socket timeout, which is relaxed later for the V2
        // watcher.
        Transport.SetTimeout(Socket, RouteNegotiationTimeout);
        bool route, supportsV2, sawOpportunity;
        DirectConnection result;
        if (viewer) {
            using (var listener = DirectListener.Offer(peer))
                result = listener.Complete(peer, out route, out supportsV2, out sawOpportunity);
        } else result = DirectLink.Connect(peer, Stopped.Token,
            out route, out supportsV2, out sawOpportunity);
        SupportsV2 = supportsV2;
        // When the handshake asks for routing, the RTC negotiation result replaces any direct
        // result, and a null result leaves the session on the relay.
        if (route) {
            result = RtcLink.Negotiate(peer, viewer, supportsV2, Stopped.Token,
                hostIdentity, sawOpportunity, Socket.Close);
        }
        ClipboardBudget.ConfigureRoute(result);
        if (result != null) try {
            // V2 viewers wait longest for consent. Do not restore the shorter relay
            // timeout until the host's direct keepalive starts covering that wait.
            if (supportsV2 && !viewer) result.SetReadTimeout(0);
            // Publishing the link before checking stopRequested means a Stop that ran earlier
            // still gets the link aborted here.
            Volatile.Write(ref direct, result);
            if (Volatile.Read(ref stopRequested) != 0) result.Abort();
            if (supportsV2 && !Stopped.IsCancellationRequested) {
                Transport.SetTimeout(Socket, 0); // long-lived watcher must stay idle-safe
                relayFailover = WatchRelayAsync(peer, result);
            }
        } catch {
            result.Dispose();
            throw;
        }
        return result;
    }

    /// <summary>
    /// Resolves true after the failover marker arrives and the direct link is aborted, and false
    /// when the relay closes or fails with an expected transport or format error. Other exceptions
    /// stay in the task and surface in Dispose or TryResumeOnRelay.
    /// </summary>
    static async Task<bool> WatchRelayAsync(Stream relay, DirectConnection link) {
        byte[] command = new byte[1];
        try {
            // No timeout: an idle relay session can wait for hours before failover.
            int read = await relay.ReadAsync(command, 0, 1).ConfigureAwait(false);
            if (read == 0) return false;
            // Only the Failover byte is the marker, the same byte TryResumeOnRelay sends.
            if (command[0] != Transport.Failover)
                throw new InvalidDataException("Invalid relay failover marker.");
            // Stop DTLS first, but do not synchronously join the detached worker here.
            link.Abort();
            return true;
        } catch (Exception error) {
            if (!(error is IOException) && !(error is SocketException) &&
                    !(error is ObjectDisposedException) &&
                    !(error is InvalidDataException) &&
                    !(error is AuthenticationException)) throw;
            System.Diagnostics.Trace.TraceInformation("Standby relay unavailable: " + error.Message);
            return false;
        }
    }
    internal bool TryResumeOnRelay(Stream relay) {
        if (relayFailover == null || Stopped.IsCancellationRequested) return false;
        try {
            relay.WriteByte(Transport.Failover);
            relay.Flush();
            // Waits up to 25000 ms, and a stop cancels the delay, which then wins the race and
            // makes the result false.
            bool ready = Task.WhenAny(relayFailover,
                Task.Delay(RouteNegotiationTimeout, Stopped.Token)).GetAwaiter().GetResult() ==
                relayFailover && relayFailover.GetAwaiter().GetResult();
            if (!ready) return false;
            Transport.SetTimeout(Socket, Transport.HandshakeTimeout);
            // Clearing direct sends Available, SetReadTimeout and AbortLink back to the relay
            // socket.
            Volatile.Write(ref direct, null);
            ClipboardBudget.ConfigureRoute(null);
            return true;
        } catch (Exception error) {
            if (!(error is IOException) && !(error is SocketException) &&
                    !(error is ObjectDisposedException) &&
                    !(error is AuthenticationException)) throw;
            System.Diagnostics.Trace.TraceInformation("Relay failover unavailable: " + error.Message);
            return false;
        }
    }
    internal int Available { get { return direct != null ? direct.Available : Socket.Available; } }
    // A promoted direct session loses the relay if either path breaks. The viewer then
    // signs in again through relay, and the host's continuation channel takes it back.
    internal bool IsDirectInterruption(Exception error) {
        // Only V2 sessions with a published direct link count, and a requested stop or any other
        // exception type is not an interruption.
        return relayFailover != null && Volatile.Read(ref direct) != null &&
            !Stopped.IsCancellationRequested &&
            (error is IOException || error is SocketException ||
            error is TimeoutException || error is ObjectDisposedException);
    }
    internal void SetReadTimeout(int milliseconds) {
        if (direct != null) direct.SetReadTimeout(milliseconds);
        else Transport.SetTimeout(Socket, milliseconds);
    }
    internal void AbortLink() {
        DirectConnection current = Volatile.Read(ref direct);
        if (current != null) current.Abort(); else Socket.Close();
    }
    internal string FailureReason { get { return Volatile.Read(ref failureReason); } }
    /// <summary>
    /// The first reason is kept, and later calls only stop again.
    /// </summary>
    internal void Fail(string reason) {
        Interlocked.CompareExchange(ref failureReason, reason, null);
        Stop();
    }
    internal SslStream Connect() {
        Task resolved = Socket.ConnectAsync(RelayConfig.Host, RelayConfig.Port);
        // A stop during connect also ends the wait early and is reported as this timeout.
        if (Task.WhenAny(resolved, Task.Delay(10000, Stopped.Token))
                .GetAwaiter().GetResult() != resolved) {
            Socket.Close();
            throw new TimeoutException("The server did not respond.");
        }
        resolved.GetAwaiter().GetResult();
        Socket.NoDelay = true;
        byte[] keepAlive = new byte[12];
        // Detect dead pairs without breaking a live session whose peer is waiting.
        Buffer.BlockCopy(new uint[]{1, 20000, 10000}, 0, keepAlive, 0, keepAlive.Length);
        Socket.Client.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);
        Transport.SetTimeout(Socket, Transport.HandshakeTimeout);
        return Transport.OpenClient(Socket.GetStream(), RelayConfig.Host,
            Transport.ParseHex(RelayConfig.Pin));
    }
    internal void Stop() {
        // Only the first call acts, and Fail, Dispose and token callbacks may all reach here.
        if (Interlocked.Exchange(ref stopRequested, 1) != 0) return;
        Stopped.Cancel();
        Socket.Close();
        DirectConnection current = Volatile.Read(ref direct);
        if (current != null) current.Abort();
    }
    public void Dispose() {
        Stop();
        // Waits for the watcher after Stop has closed the socket, and any exception the watcher
        // did not catch is rethrown here.
        if (relayFailover != null) relayFailover.GetAwaiter().GetResult();
        Stopped.Dispose();
        Input.Dispose();
    }
}
