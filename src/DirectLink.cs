/*
 * Sets up the data path between a viewer and a host that already share a relay stream. The host
 * can offer a LAN listener by sending its addresses, port, certificate fingerprint and a random
 * secret over the relay; Complete then reads the viewer's verdict byte and either hands back the
 * accepted TLS sockets or reports that WebRTC or the relay should be used. For WebRTC,
 * RtcLink.Negotiate can fetch TURN credentials on the host and share them, then exchanges SDP and
 * verdicts over the relay, either in one round (V1) or as trickled candidates on two tasks. Either
 * path ends in a DirectConnection that owns the sockets or the peer and exposes its streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

static class RtcLink {
	/// <summary>
	/// Milliseconds each: GatherTimeout bounds Describe in the V1 exchange, ConnectTimeout bounds
	/// Connect, the trickle description wait and WaitOpen, and TurnFetchTimeout bounds both the
	/// relay connect wait and the socket timeout while fetching TURN credentials.
	/// </summary>
	const int GatherTimeout = 3500;
	const int ConnectTimeout = 8000;
	const int TurnFetchTimeout = 1500;
	/// <summary>
	/// Kind bytes that open each trickle message on the relay; V1 does not use them and sends bare
	/// length-prefixed descriptions and verdict bytes instead.
	/// </summary>
	const byte SignalSdp = 1, SignalCandidate = 2, SignalDone = 3, SignalVerdict = 4;

	/// <summary>
	/// Both sides must pass the same v2 and shareTurn values, since those choose the message layout
	/// on the relay. A null result means no link was made, so the caller keeps using the relay.
	/// </summary>
	internal static DirectConnection Negotiate(Stream relay, bool viewer, bool v2,
		CancellationToken stopped, X509Certificate2 hostIdentity, bool shareTurn, Action abortRelay) {
		// Only the host contacts the relay service for TURN credentials, and a null result means
		// STUN-only. With shareTurn the host then forwards its grant or the no-grant marker, and
		// the viewer blocks reading it, so both peers use the same credentials.
		var turn = viewer ? null : FetchTurnCredentials(hostIdentity, stopped);
		if (shareTurn) {
			if (viewer) turn = TurnCredential.Read(relay);
			else TurnCredential.Write(relay, turn);
		}
		return v2 ? NegotiateTrickle(relay, viewer, turn, stopped, abortRelay) : NegotiateV1(relay, viewer, turn, stopped);
	}

	/// <summary>
	/// Opens a separate TLS connection to the relay service, routes it with a code derived from the
	/// host certificate's fingerprint, answers the relay's challenge with that certificate and
	/// reads the grant. Network, TLS and crypto failures return null so negotiation continues
	/// without TURN; other exceptions propagate.
	/// </summary>
	static TurnCredential FetchTurnCredentials(X509Certificate2 hostIdentity, CancellationToken stopped) {
		stopped.ThrowIfCancellationRequested();
		var code = Transport.DeviceCode(Transport.Fingerprint(hostIdentity));
		var socket = new TcpClient();
		try {
			// Closing the socket on cancellation unblocks a pending connect or read; the finally
			// closes it again in every case.
			using (stopped.Register(() => { try { socket.Close(); } catch { } })) {
				var connecting = socket.ConnectAsync(RelayConfig.Host, RelayConfig.Port);
				// If the connect does not finish within TurnFetchTimeout, this returns null
				// instead of failing.
				if (Task.WhenAny(connecting, Task.Delay(TurnFetchTimeout, stopped)).GetAwaiter().GetResult() != connecting)
					return null;
				connecting.GetAwaiter().GetResult();
				DirectLink.Tune(socket);
				Transport.SetTimeout(socket, TurnFetchTimeout);
				using (var stream = Transport.OpenClient(socket.GetStream(), RelayConfig.Host,
					Transport.ParseHex(RelayConfig.Pin))) {
					Transport.Route(stream, Transport.HostTurnGrant, code, null);
					stream.Flush();
					// Any byte other than Ready means the relay refused the route, which is
					// treated as no grant.
					if (Transport.ReadByte(stream) != Transport.Ready) return null;
					Transport.AnswerRelayChallenge(stream, hostIdentity, "Almetia TURN host grant v1", Transport.RouteId(code), null);
					return TurnCredential.Read(stream);
				}
			}
		} catch (Exception e) {
			// Checked first so cancellation surfaces as OperationCanceledException rather than as
			// a silent null caused by the registration closing the socket.
			stopped.ThrowIfCancellationRequested();
			if (!(e is IOException || e is AuthenticationException || e is CryptographicException
				|| e is SocketException || e is ObjectDisposedException)) throw;
			Trace.TraceInformation("TURN credentials unavailable (continuing STUN-only): " + e.Message);
			return null;
		} finally { try { socket.Close(); } catch { } }
	}

	/// <summary>
	/// One-round exchange: the viewer creates an offer and sends it, the host reads it and replies
	/// with its answer, then both connect. An empty description signals failure, so a side whose
	/// peer could not be created still writes one, and the other side returns null instead of
	/// waiting.
	/// </summary>
	static DirectConnection NegotiateV1(Stream relay, bool viewer, TurnCredential turn, CancellationToken stopped) {
		stopped.ThrowIfCancellationRequested();
		var peer = RtcPeer.TryCreate(viewer, false, turn);
		try {
			string offerSdp = viewer ? null : ReadDescription(relay);
			if (!viewer && offerSdp == null) return null;
			stopped.ThrowIfCancellationRequested();
			// Aborting the peer on cancellation ends a blocked Describe or Connect.
			using (stopped.Register(() => { if (peer != null) peer.Abort(); })) {
				var answerSdp = peer == null ? null : peer.Describe(offerSdp, GatherTimeout);
				WriteDescription(relay, answerSdp);
				if (answerSdp == null) return null;
				var remoteSdp = viewer ? ReadDescription(relay) : null;
				if (viewer && remoteSdp == null) return null;
				var localReady = peer.Connect(remoteSdp, ConnectTimeout);
				// Verdict order: the viewer sends its own result; the host reads it, ANDs it with
				// its own and sends the combined value back; the viewer ANDs that with its own.
				// Example: viewer true and host false give a host verdict of false, which is
				// written back, so both sides return null.
				if (viewer) WriteVerdict(relay, localReady);
				bool verdict = ReadVerdict(relay) && localReady;
				if (!viewer) WriteVerdict(relay, verdict);
				if (!verdict) return null;
			}
			stopped.ThrowIfCancellationRequested();
			// Ownership moves to the connection; clearing peer keeps the finally from disposing
			// it.
			var connection = new DirectConnection(peer);
			peer = null;
			return connection;
		} finally { if (peer != null) peer.Dispose(); }
	}

	/// <summary>
	/// Runs a reader task and a sender task on the relay while this thread waits for the channel to
	/// open. The viewer starts gathering at once and sends its offer; the host starts when that
	/// offer arrives in ReadTrickle and only then begins sending. Each side ends by writing exactly
	/// one verdict and reading the other's.
	/// </summary>
	static DirectConnection NegotiateTrickle(Stream relay, bool viewer, TurnCredential turn, CancellationToken stopped,
		Action abortRelay) {
		stopped.ThrowIfCancellationRequested();
		var peer = RtcPeer.TryCreate(viewer, true, turn);
		// Without a peer this side still takes part: it sends a false verdict and reads past the
		// other side's messages up to its verdict, so the relay stream stays aligned.
		if (peer == null) {
			WriteTrickleVerdict(relay, false);
			DrainUntilVerdict(relay);
			return null;
		}
		try {
			using (var trickleStop = CancellationTokenSource.CreateLinkedTokenSource(stopped))
			using (stopped.Register(peer.Abort)) {
				var description = new TaskCompletionSource<bool>();
				// The host reports started as true here because its StartTrickle happens later,
				// with the received offer.
				var started = !viewer || peer.StartTrickle(null);
				var receive = Task.Run(() => ReadTrickle(relay, peer, viewer, description));
				// The host must not send before its remote description is set, so it waits for the
				// description result, and a false result skips sending. A send failure aborts the
				// relay so that the reader blocked on it also ends.
				var send = Task.Run(() => {
					try {
						if (started && (viewer || description.Task.GetAwaiter().GetResult()))
							SendTrickle(relay, peer, trickleStop.Token);
					} catch {
						abortRelay();
						throw;
					}
				});
				bool ready;
				try {
					// The host also waits for the viewer's verdict before deciding; the viewer
					// decides on its own state, writes its verdict, then combines it with the
					// host's verdict. A host that decides early still reads up to the viewer's
					// verdict below, so no reader is left on the relay or the peer.
					ready = started && description.Task.Wait(ConnectTimeout, stopped)
						&& description.Task.Result && peer.WaitOpen(ConnectTimeout)
						&& (viewer || receive.GetAwaiter().GetResult());
					// Sending is stopped and awaited before the verdict is written, so the verdict
					// never lands in the middle of a candidate message on the relay.
					trickleStop.Cancel();
					send.GetAwaiter().GetResult();
					stopped.ThrowIfCancellationRequested();
					WriteTrickleVerdict(relay, ready);
					// For the host this is the viewer's verdict, already read; for the viewer it
					// blocks until the host's verdict arrives. Either side's false gives null.
					ready = receive.GetAwaiter().GetResult() && ready;
				} catch {
					// On any failure, abort the peer and the relay to unblock both tasks, wait for
					// them so neither outlives this call, log their errors and rethrow the
					// original exception.
					trickleStop.Cancel();
					peer.Abort();
					abortRelay();
					try { Task.WaitAll(receive, send); }
					catch (AggregateException e) { Trace.TraceInformation("Trickle ICE stopped: " + e.Flatten().Message); }
					throw;
				}
				if (!ready) return null;
			}
			stopped.ThrowIfCancellationRequested();
			var connection = new DirectConnection(peer);
			peer = null;
			return connection;
		} finally { if (peer != null) peer.Dispose(); }
	}

	/// <summary>
	/// Reads signal messages until the other side's verdict arrives. An SDP completes the
	/// description task with the result of applying it: the viewer treats it as the host's answer,
	/// and the host as the viewer's offer that starts its trickle. Done markers are skipped, any
	/// unknown kind is an error, and the return value is the remote verdict.
	/// </summary>
	static bool ReadTrickle(Stream relay, RtcPeer peer, bool viewer, TaskCompletionSource<bool> description) {
		try {
			while (true) {
				var kind = Transport.ReadByte(relay);
				if (kind == SignalSdp) {
					// A second SDP is rejected because the description task can only be completed
					// once.
					if (description.Task.IsCompleted) throw new InvalidDataException("Duplicate WebRTC description.");
					var sdp = ReadAsciiField(relay, 65535);
					description.SetResult(viewer ? peer.SetRemoteAnswer(sdp) : peer.StartTrickle(sdp));
				} else if (kind == SignalCandidate) {
					var mid = ReadAsciiField(relay, 256);
					peer.AddRemoteCandidate(mid, ReadAsciiField(relay, 2048));
				} else if (kind == SignalVerdict) {
					var ready = ReadTrickleVerdict(relay);
					// A failed remote verdict aborts the local peer, since both sides then return
					// null.
					if (!ready) peer.Abort();
					return ready;
				} else if (kind != SignalDone) break;
			}
			throw new InvalidDataException("Invalid Trickle ICE message.");
		} catch {
			peer.Abort();
			throw;
		} finally { description.TrySetResult(false); }
	}

	/// <summary>
	/// Polls the peer in 50 ms steps and forwards each local signal: kind 1 is the local SDP,
	/// carried in the candidate argument; kind 2 is a candidate with its media id; kind 3 is the
	/// end marker, after which sending stops. A result of -2 loops so that cancellation is checked
	/// again, and other negative results or kind 0 end the loop without a marker.
	/// </summary>
	static void SendTrickle(Stream relay, RtcPeer peer, CancellationToken stopped) {
		while (!stopped.IsCancellationRequested) {
			string mid, candidate;
			int kind;
			var produced = peer.NextSignal(out kind, out mid, out candidate, 50);
			if (produced == -2)
				continue;
			if (produced < 0 || kind == 0)
				return;
			if (kind == 1) WriteTrickleSdp(relay, candidate);
			else if (kind == 2) WriteTrickleCandidate(relay, mid, candidate);
			else if (kind == 3) { relay.WriteByte(SignalDone); relay.Flush(); return; }
		}
	}

	/// <summary>
	/// Skips SDP, candidate and done messages without applying them, then requires a verdict. Its
	/// value is ignored because this side has already failed.
	/// </summary>
	static void DrainUntilVerdict(Stream relay) {
		byte kind;
		while (true) {
			kind = Transport.ReadByte(relay);
			if (kind == SignalSdp) ReadAsciiField(relay, 65535);
			else if (kind == SignalCandidate) { ReadAsciiField(relay, 256); ReadAsciiField(relay, 2048); }
			else if (kind != SignalDone) break;
		}
		if (kind != SignalVerdict) throw new InvalidDataException("Invalid Trickle ICE message.");
		ReadTrickleVerdict(relay);
	}

	/// <summary>
	/// Layout: kind byte, 2-byte length in BitConverter order, then ASCII text; a 300-byte SDP
	/// gives a 303-byte message. The checked cast throws OverflowException for text over 65535
	/// bytes, which matches the reader's 2-byte length.
	/// </summary>
	static void WriteTrickleSdp(Stream relay, string sdp) {
		var bytes = System.Text.Encoding.ASCII.GetBytes(sdp);
		var message = new byte[3 + bytes.Length];
		message[0] = SignalSdp;
		Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)bytes.Length)), 0, message, 1, 2);
		Buffer.BlockCopy(bytes, 0, message, 3, bytes.Length);
		relay.Write(message, 0, message.Length);
		relay.Flush();
	}

	/// <summary>
	/// Layout: kind, mid length, mid, candidate length, candidate. For mid "0" and a 60-byte
	/// candidate the message is 66 bytes, the candidate length sits at offsets 4 and 5, and its
	/// text starts at offset 6. A null value is sent as an empty field.
	/// </summary>
	static void WriteTrickleCandidate(Stream relay, string mid, string candidate) {
		var midBytes = System.Text.Encoding.ASCII.GetBytes(mid ?? "");
		var candidateBytes = System.Text.Encoding.ASCII.GetBytes(candidate ?? "");
		var message = new byte[5 + midBytes.Length + candidateBytes.Length];
		message[0] = SignalCandidate;
		Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)midBytes.Length)), 0, message, 1, 2);
		Buffer.BlockCopy(midBytes, 0, message, 3, midBytes.Length);
		Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)candidateBytes.Length)), 0, message, 3 + midBytes.Length, 2);
		Buffer.BlockCopy(candidateBytes, 0, message, 5 + midBytes.Length, candidateBytes.Length);
		relay.Write(message, 0, message.Length);
		relay.Flush();
	}

	/// <summary>
	/// Only 0 and 1 are accepted; any other byte is a protocol error.
	/// </summary>
	static bool ReadTrickleVerdict(Stream relay) {
		var verdict = Transport.ReadByte(relay);
		if (verdict > 1) throw new InvalidDataException("Invalid Trickle ICE verdict.");
		return verdict == 1;
	}

	static void WriteTrickleVerdict(Stream relay, bool ready) {
		var message = new[] { SignalVerdict, ready ? (byte)1 : (byte)0 };
		relay.Write(message, 0, message.Length);
		relay.Flush();
	}

	/// <summary>
	/// Reads a 2-byte length, then that many bytes. A length over maxLength or any NUL byte is
	/// rejected, and a zero length returns an empty string without further reads. ASCII decoding
	/// turns bytes above 127 into '?'.
	/// </summary>
	static string ReadAsciiField(Stream relay, int maxLength) {
		int length = BitConverter.ToUInt16(Transport.Read(relay, 2), 0);
		if (length > maxLength) throw new InvalidDataException("WebRTC signaling field too large.");
		if (length == 0) return "";
		var bytes = Transport.Read(relay, length);
		if (Array.IndexOf(bytes, (byte)0) >= 0) throw new InvalidDataException("Invalid WebRTC signaling field.");
		return System.Text.Encoding.ASCII.GetString(bytes);
	}

	/// <summary>
	/// V1 verdicts are a bare byte, without the SignalVerdict kind that trickle uses.
	/// </summary>
	static void WriteVerdict(Stream relay, bool ready) {
		relay.WriteByte(ready ? (byte)1 : (byte)0);
		relay.Flush();
	}

	static bool ReadVerdict(Stream relay) {
		var verdict = Transport.ReadByte(relay);
		if (verdict != 1 && verdict != 0)
			throw new InvalidDataException("Invalid WebRTC verdict.");
		return verdict == 1;
	}

	/// <summary>
	/// A null description is sent as length 0, which ReadDescription returns as null and the other
	/// side treats as failure.
	/// </summary>
	static void WriteDescription(Stream relay, string sdp) {
		var bytes = sdp == null ? new byte[0] : System.Text.Encoding.ASCII.GetBytes(sdp);
		var length = BitConverter.GetBytes(checked((ushort)bytes.Length));
		relay.Write(length, 0, length.Length);
		if (bytes.Length > 0) relay.Write(bytes, 0, bytes.Length);
		relay.Flush();
	}

	static string ReadDescription(Stream relay) {
		int length = BitConverter.ToUInt16(Transport.Read(relay, 2), 0);
		if (length == 0) return null;
		var bytes = Transport.Read(relay, length);
		if (Array.IndexOf(bytes, (byte)0) >= 0) throw new InvalidDataException("Invalid WebRTC description.");
		return System.Text.Encoding.ASCII.GetString(bytes);
	}
}

/// <summary>
/// Holds either a LAN TLS connection (a desktop socket plus an optional clipboard socket) or a
/// WebRTC peer, and disposes them. Stream always carries the desktop; the other streams are
/// separate channels only on the WebRTC path.
/// </summary>
sealed class DirectConnection : IDisposable {
	readonly TcpClient socket, clipboardSocket;
	readonly RtcPeer rtcPeer;
	internal readonly Stream Stream;
	internal readonly Stream ControlStream;
	internal readonly Stream CursorStream;
	internal readonly Stream ClipboardStream;
	/// <summary>
	/// LAN form: control shares the desktop stream and there is no cursor channel, so
	/// IsMultiChannel is false.
	/// </summary>
	internal DirectConnection(TcpClient socket, SslStream stream, TcpClient clipboardSocket = null, SslStream clipboardStream = null) {
		this.socket = socket;
		this.clipboardSocket = clipboardSocket;
		Stream = stream;
		ControlStream = stream;
		CursorStream = null;
		ClipboardStream = clipboardStream;
	}
	/// <summary>
	/// WebRTC form: control falls back to the desktop channel when the peer has none. Clipboard and
	/// cursor reads get timeout -1, so they block without timing out.
	/// </summary>
	internal DirectConnection(RtcPeer peer) {
		rtcPeer = peer;
		Stream = peer.Desktop;
		ControlStream = peer.Control ?? peer.Desktop;
		CursorStream = peer.Cursor;
		ClipboardStream = peer.Clipboard;
		if (peer.Clipboard != null) peer.Clipboard.ReadTimeout = -1;
		if (peer.Cursor != null) peer.Cursor.ReadTimeout = -1;
	}
	internal bool IsWebRtc { get { return rtcPeer != null; } }
	internal bool IsRelayed { get { return rtcPeer != null && rtcPeer.IsRelayed; } }
	internal bool IsDirectLan { get { return rtcPeer == null; } }
	/// <summary>
	/// True only when control has its own channel, which requires the WebRTC path with a peer
	/// Control stream.
	/// </summary>
	internal bool IsMultiChannel { get { return !ReferenceEquals(ControlStream, Stream); } }
	internal int Available { get { return rtcPeer == null ? socket.Available : rtcPeer.Desktop.Available; } }
	/// <summary>
	/// For WebRTC, 0 becomes -1, the stream convention for no timeout, and clipboard and cursor
	/// keep the -1 set in the constructor. The LAN path passes the value to Transport.SetTimeout
	/// for the desktop socket only.
	/// </summary>
	internal void SetReadTimeout(int milliseconds) {
		if (rtcPeer == null) { Transport.SetTimeout(socket, milliseconds); return; }
		var value = milliseconds == 0 ? -1 : milliseconds;
		rtcPeer.Desktop.ReadTimeout = value;
		if (rtcPeer.Control != null) rtcPeer.Control.ReadTimeout = value;
	}
	internal void CloseClipboard() {
		if (rtcPeer != null) { if (rtcPeer.Clipboard != null) rtcPeer.Clipboard.CloseChannel(); }
		else if (clipboardSocket != null) clipboardSocket.Close();
	}
	/// <summary>
	/// Closes the sockets or aborts the peer to break blocked reads and writes on other threads,
	/// leaving stream disposal to Dispose.
	/// </summary>
	internal void Abort() {
		if (rtcPeer == null) { socket.Close(); if (clipboardSocket != null) clipboardSocket.Close(); }
		else rtcPeer.Abort();
	}
	/// <summary>
	/// Closes the clipboard before the desktop, and disposes each stream before closing its socket
	/// even if that disposal throws. All exceptions are swallowed, so disposal cannot fail.
	/// </summary>
	public void Dispose() {
		try {
			if (rtcPeer != null) rtcPeer.Dispose();
			else {
				try {
					if (ClipboardStream != null) ClipboardStream.Dispose();
				} finally { if (clipboardSocket != null) clipboardSocket.Close(); }
				try { Stream.Dispose(); } finally { if (socket != null) socket.Close(); }
			}
		} catch { }
	}
}

/// <summary>
/// Host side of the LAN path. One listener on an ephemeral port accepts at most one desktop and one
/// clipboard TLS connection, each proven by a secret the host sent over the relay. Offer opens the
/// listener and writes the invitation, a background loop accepts, Complete collects the channels
/// once the viewer's verdict arrives, and Dispose stops everything and closes any accepted pair
/// that was not handed out.
/// </summary>
sealed class DirectListener : IDisposable {
	/// <summary>
	/// 32 random bytes that the viewer must send back on the desktop channel; the clipboard channel
	/// sends a value derived from them instead.
	/// </summary>
	readonly byte[] secret = new byte[32];
	/// <summary>
	/// RunContinuationsAsynchronously keeps waiters' continuations off the accept loop's thread.
	/// </summary>
	readonly TaskCompletionSource<Tuple<TcpClient, SslStream>> desktopAccepted =
		new TaskCompletionSource<Tuple<TcpClient, SslStream>>(TaskCreationOptions.RunContinuationsAsynchronously);
	readonly TaskCompletionSource<Tuple<TcpClient, SslStream>> clipboardAccepted =
		new TaskCompletionSource<Tuple<TcpClient, SslStream>>(TaskCreationOptions.RunContinuationsAsynchronously);
	TcpListener listener;
	X509Certificate2 identity;
	byte[] clipboardSecret;
	Task acceptLoop;
	/// <summary>
	/// Pairs handed to a DirectConnection; Dispose compares against these so it never closes
	/// sockets that the connection owns.
	/// </summary>
	Tuple<TcpClient, SslStream> takenDesktop, takenClipboard;
	int disposed;
	DirectListener() {}

	/// <summary>
	/// Binds all interfaces on a system-chosen port with a backlog of 4. If binding fails, the
	/// listener stays null and no identity or secret is made. The certificate is created per offer
	/// and is valid for one hour.
	/// </summary>
	void OpenListener() {
		var tcpListener = new TcpListener(IPAddress.Any, 0);
		try { tcpListener.Start(4); }
		catch (SocketException e) { tcpListener.Stop(); Trace.TraceInformation("Direct link listener unavailable: " + e.Message); return; }
		listener = tcpListener;
		identity = Transport.CreateIdentity("AnyDesko Direct", TimeSpan.FromHours(1));
		using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
		clipboardSecret = DirectLink.DeriveClipboardSecret(secret);
	}

	/// <summary>
	/// Starts accepting before writing the invitation, so the listener is ready once the viewer
	/// reads it. With no usable network or no listener, a single loopback entry and port 0 keep the
	/// layout, and Complete later refuses a Direct verdict because no accept loop exists.
	/// </summary>
	internal static DirectListener Offer(Stream desktop) {
		var addresses = DirectLink.Networks();
		var offer = new DirectListener();
		try {
			if (addresses.Count > 0) offer.OpenListener();
			if (offer.listener == null) addresses = new System.Collections.Generic.List<Tuple<IPAddress, int>> {
				Tuple.Create(IPAddress.Loopback, 0)
			};
			using (var payload = new MemoryStream()) {
				// Payload: address count, then per address 4 IPv4 bytes and a byte whose low bits
				// hold the prefix value and whose top bits carry the offer flags on the first entry;
				// then port, certificate fingerprint and secret.
				payload.WriteByte((byte)addresses.Count);
				for (int i = 0; i < addresses.Count; i++) {
					var address = addresses[i];
					payload.Write(address.Item1.GetAddressBytes(), 0, 4);
					// Flags are ORed into the prefix byte of the first entry only, so prefix
					// values must leave those bits clear.
					byte offerFlags = i == 0 ? (byte)(DirectLink.RtcFlag | DirectLink.DirectV2Flag | DirectLink.TurnGrantFlag) : (byte)0;
					payload.WriteByte((byte)(address.Item2 | offerFlags));
				}
				var port = offer.listener == null ? (ushort)0 : (ushort)((IPEndPoint)offer.listener.LocalEndpoint).Port;
				payload.Write(BitConverter.GetBytes(port), 0, 2);
				var fingerprint = offer.listener == null ? new byte[32] : Transport.Fingerprint(offer.identity);
				payload.Write(fingerprint, 0, fingerprint.Length);
				payload.Write(offer.secret, 0, offer.secret.Length);
				if (offer.listener != null) offer.acceptLoop = Task.Run(() => offer.Accept());
				desktop.Write(payload.GetBuffer(), 0, (int)payload.Length);
				desktop.Flush();
			}
			return offer;
		} catch {
			offer.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Runs until both channels are accepted or the listener is disposed. Each connection gets the
	/// handshake timeout and a TLS server handshake with the offer's certificate, and must send
	/// either the desktop secret or the clipboard secret for a slot that is still open; success is
	/// acknowledged with byte 1. Failed attempts are closed and logged, and the loop keeps
	/// listening.
	/// </summary>
	void Accept() {
		while (Volatile.Read(ref disposed) == 0 && (!desktopAccepted.Task.IsCompleted || !clipboardAccepted.Task.IsCompleted)) {
			TcpClient candidate;
			// A SocketException ends the loop only after disposal; otherwise accepting continues.
			try { candidate = listener.AcceptTcpClient(); }
			catch (SocketException) { if (Volatile.Read(ref disposed) != 0) break; continue; }
			catch (ObjectDisposedException) { break; }
			SslStream channel = null;
			try {
				DirectLink.Tune(candidate);
				Transport.SetTimeout(candidate, DirectLink.LinkHandshakeTimeout);
				channel = Transport.OpenServer(candidate.GetStream(), identity);
				var reply = Transport.Read(channel, secret.Length);
				// Once a slot is filled, a repeat of its secret is rejected, so at most one
				// desktop and one clipboard connection are accepted.
				bool desktopSecret = Transport.Matches(secret, reply) && !desktopAccepted.Task.IsCompleted;
				bool clipboardSecret = !desktopSecret && this.clipboardSecret != null
					&& Transport.Matches(this.clipboardSecret, reply) && !clipboardAccepted.Task.IsCompleted;
				if (!desktopSecret && !clipboardSecret)
					throw new AuthenticationException("Direct link is not bound to this session.");
				channel.WriteByte(1);
				channel.Flush();
				var accepted = Tuple.Create(candidate, channel);
				if (desktopSecret) desktopAccepted.TrySetResult(accepted);
				else {
					// Only the clipboard channel has its handshake timeout reset here; the desktop
					// channel keeps it until the caller uses SetReadTimeout.
					Transport.SetTimeout(candidate, 0);
					clipboardAccepted.TrySetResult(accepted);
				}
			} catch (Exception e) {
				if (channel != null) channel.Dispose();
				candidate.Close();
				if (Volatile.Read(ref disposed) != 0) break;
				Trace.TraceInformation("Rejected direct link attempt: " + e.Message);
			}
		}
	}

	/// <summary>
	/// Reads the viewer's verdict byte. TryRtc and Relay variants return null with the out flags
	/// set; Direct waits up to 5 s for the desktop channel, and DirectV2 also waits for the
	/// clipboard channel. A Direct verdict without a running accept loop, or any other byte, is an
	/// error.
	/// </summary>
	internal DirectConnection Complete(Stream desktop, out bool tryRtc, out bool v2, out bool shareTurn) {
		var verdict = Transport.ReadByte(desktop);
		shareTurn = verdict == DirectLink.TryRtcWithTurnGrant;
		// The TryRtc verdicts ask for WebRTC instead; the Relay ones decline the direct path;
		// Direct accepts the desktop only and DirectV2 desktop plus clipboard.
		tryRtc = shareTurn || verdict == DirectLink.TryRtc || verdict == DirectLink.TryRtcV2;
		v2 = DirectLink.IsV2Verdict(verdict);
		if (tryRtc || verdict == DirectLink.Relay || verdict == DirectLink.RelayV2) return null;
		if ((verdict != DirectLink.Direct && verdict != DirectLink.DirectV2) || acceptLoop == null)
			throw new InvalidDataException("Invalid direct link reply.");
		if (!desktopAccepted.Task.Wait(5000)) throw new IOException("Direct link was not established.");
		// Recording the taken pair before the connection is built keeps Dispose from closing it.
		takenDesktop = desktopAccepted.Task.Result;
		if (verdict == DirectLink.DirectV2) {
			if (!clipboardAccepted.Task.Wait(5000)) throw new IOException("Direct clipboard link was not established.");
			takenClipboard = clipboardAccepted.Task.Result;
			return new DirectConnection(takenDesktop.Item1, takenDesktop.Item2, takenClipboard.Item1, takenClipboard.Item2);
		}
		return new DirectConnection(takenDesktop.Item1, takenDesktop.Item2);
	}

	static void DisposePair(Tuple<TcpClient, SslStream> pair) {
		if (pair == null) return;
		try { pair.Item2.Dispose(); } finally { pair.Item1.Close(); }
	}

	/// <summary>
	/// Runs only once. Stopping the listener breaks AcceptTcpClient so the loop can end, and the
	/// loop gets up to 2 s. Pairs that were accepted but never taken by Complete are closed, then
	/// both secrets are zeroed and the certificate is disposed.
	/// </summary>
	public void Dispose() {
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		if (listener != null) listener.Stop();
		if (acceptLoop != null) { try { acceptLoop.Wait(2000); } catch (AggregateException) { } }
		if (desktopAccepted.Task.IsCompleted && desktopAccepted.Task.Status == TaskStatus.RanToCompletion && !ReferenceEquals(desktopAccepted.Task.Result, takenDesktop))
			DisposePair(desktopAccepted.Task.Result);
		if (clipboardAccepted.Task.IsCompleted && clipboardAccepted.Task.Status == TaskStatus.RanToCompletion && !ReferenceEquals(clipboardAccepted.Task.Result, takenClipboard))
			DisposePair(clipboardAccepted.Task.Result);
		Array.Clear(secret, 0, secret.Length);
		if (clipboardSecret != null) Array.Clear(clipboardSecret, 0, clipboardSecret.Length);
		if (identity != null) identity.Dispose();
	}
}

/// <summary>
/// TURN grant as exchanged on the wire; the host name is not sent and comes from RelayConfig.
/// </summary>
sealed class TurnCredential {
	internal string Host { get { return RelayConfig.Host; } }
	internal int Port;
	internal string Username, Password;
	/// <summary>
	/// Status byte 3 means no grant and 1 means a grant, followed by a 2-byte port, a username
	/// length byte, a password length byte, then both ASCII strings. A zero port or an empty
	/// username or password is rejected.
	/// </summary>
	internal static TurnCredential Read(Stream stream) {
		var mode = Transport.ReadByte(stream);
		if (mode == 3) return null;
		if (mode != 1) throw new InvalidDataException("Invalid TURN grant status.");
		var parameters = Transport.Read(stream, 4);
		int port = BitConverter.ToUInt16(parameters, 0);
		if (port == 0 || parameters[2] == 0 || parameters[3] == 0) throw new InvalidDataException("Invalid TURN grant.");
		return new TurnCredential {
			Port = port,
			Username = System.Text.Encoding.ASCII.GetString(Transport.Read(stream, parameters[2])),
			Password = System.Text.Encoding.ASCII.GetString(Transport.Read(stream, parameters[3]))
		};
	}
	/// <summary>
	/// Mirror of Read, so a viewer reading a forwarded grant sees the same layout the relay service
	/// sends. The checked casts throw OverflowException for a port above 65535 or a username or
	/// password longer than 255 bytes.
	/// </summary>
	internal static void Write(Stream stream, TurnCredential grant) {
		stream.WriteByte(grant == null ? (byte)3 : (byte)1);
		if (grant != null) {
			var port = BitConverter.GetBytes(checked((ushort)grant.Port));
			var username = System.Text.Encoding.ASCII.GetBytes(grant.Username);
			var password = System.Text.Encoding.ASCII.GetBytes(grant.Password);
			stream.Write(port, 0, port.Length);
			stream.WriteByte(checked((byte)username.Length));
			stream.WriteByte(checked((byte)password.Length));
			stream.Write(username, 0, username.Length);
			stream.Write(password, 0, password.Length);
		}
		stream.Flush();
	}
}
