/*
 * Runs the handshake steps of a remote-control session once its streams are up. A controller
 * proves its certificate identity to the host by signing a random challenge. The host then gates
 * access with a salted password verifier or local approval, and the two ends set up a clipboard
 * side channel and an optional same-subnet direct TCP link. Feature support travels inside the
 * signed exchange, so the capability byte is covered by the controller's signature. PasswordAccess
 * holds the pacing state between calls, and the clipboard channel either reuses a direct-link
 * stream or pairs a new relay session bound to the authorized one by a nonce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Both ends of the controller proof run on the same stream. The host calls Authenticate and the
/// controller calls Prove, and their steps must mirror each other: a 32-byte challenge from the
/// host, then the certificate, the flagged signature length, the signature and an optional
/// capability byte from the controller.
/// </summary>
static class ControllerProof {
  const int ChallengeSize = 32;
  const int MaxCertificateSize = 4096;
  const int MaxSignatureSize = 512;
  /// <summary>
  /// The two 8-byte markers fill challenge offsets 0 to 15, so the direct marker takes bytes 16 to
  /// 19 and bytes 20 to 31 stay random.
  /// </summary>
  const int DirectMarkerOffset = 16;
  /// <summary>
  /// Prefixes every signed transcript, so a signature made here covers this purpose label and not
  /// just the trailing fields.
  /// </summary>
  static readonly byte[] Purpose = Encoding.ASCII.GetBytes("AnyDesko controller authentication v1");
  static readonly byte[] VideoMarker = Encoding.ASCII.GetBytes("ADVIDEO1");
  static readonly byte[] StatisticsMarker = Encoding.ASCII.GetBytes("ADSTAT01");
  static readonly byte[] ClipboardMarker = Encoding.ASCII.GetBytes("ADCLIP01");
  static readonly byte[] LocalControlMarker = Encoding.ASCII.GetBytes("ADLOCAL1");
  static readonly byte[] DirectMarker = Encoding.ASCII.GetBytes("DIR1");

  /// <summary>
  /// Shorter overloads forward to the longest one and drop the flags their caller does not ask for.
  /// </summary>
  internal static string Authenticate(Stream peer, X509Certificate2 host, out bool videoSupported) {
    bool supported;
    return Authenticate(peer, host, out videoSupported, out supported);
  }
  internal static string Authenticate(Stream peer, X509Certificate2 host, out bool videoSupported, out bool statisticsSupported) {
    bool supported;
    return Authenticate(peer, host, out videoSupported, out statisticsSupported, out supported);
  }
  internal static string Authenticate(Stream peer, X509Certificate2 host, out bool videoSupported, out bool statisticsSupported, out bool clipboardSupported) {
    bool supported;
    return Authenticate(peer, host, out videoSupported, out statisticsSupported, out clipboardSupported, out supported);
  }
  internal static string Authenticate(Stream peer, X509Certificate2 host, out bool videoSupported, out bool statisticsSupported, out bool clipboardSupported, out bool localControlSupported) {
    bool supported;
    return Authenticate(peer, host, out videoSupported, out statisticsSupported, out clipboardSupported, out localControlSupported, out supported);
  }
  /// <summary>
  /// Host side: writes the challenge, reads the controller's certificate and signature, and
  /// verifies the signature over the transcript. It returns the hex fingerprint of the controller
  /// certificate as its identity. Every flag starts false, so a controller that sends no capability
  /// byte ends with all of them off.
  /// </summary>
  internal static string Authenticate(Stream peer, X509Certificate2 host, out bool videoSupported, out bool statisticsSupported, out bool clipboardSupported, out bool localControlSupported, out bool directSupported) {
    directSupported = false;
    videoSupported = false;
    statisticsSupported = false;
    clipboardSupported = false;
    localControlSupported = false;
    byte[] challenge = new byte[ChallengeSize];
    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(challenge);
    // Parts of the random challenge are overwritten with markers: video at offset 0, local control
    // at 8 and direct at 16. Prove reads these markers to learn what this host supports.
    Buffer.BlockCopy(VideoMarker, 0, challenge, 0, VideoMarker.Length);
    Buffer.BlockCopy(LocalControlMarker, 0, challenge, VideoMarker.Length, LocalControlMarker.Length);
    Buffer.BlockCopy(DirectMarker, 0, challenge, DirectMarkerOffset, DirectMarker.Length);
    peer.Write(challenge, 0, challenge.Length);
    byte[] certificateData = ReadField(peer, MaxCertificateSize);
    // The high bit of this 16-bit field says a capability byte follows the signature, and the low
    // 15 bits are the length. A 2048-bit key gives a 256-byte signature, so a newer controller
    // sends 256 | 32768 = 33024, and 33024 & 32767 gives 256 back.
    ushort signatureField = BitConverter.ToUInt16(Transport.Read(peer, 2), 0);
    int signatureLength = signatureField & 32767;
    // The length is checked before reading, so a peer cannot make the host allocate more than 512
    // bytes here.
    if (signatureLength == 0 || signatureLength > MaxSignatureSize) throw new AuthenticationException("Invalid controller signature length.");
    byte[] signature = Transport.Read(peer, signatureLength);
    byte? capabilities = (signatureField & 32768) == 0 ? (byte?)null : Transport.ReadByte(peer);
    // Five flag bits are defined, so 31 is the largest valid value.
    if (capabilities.HasValue && capabilities.Value > 31) throw new AuthenticationException("Invalid controller capabilities.");
    try {
      // Anything GetCertContentType does not classify as a bare certificate, such as a PKCS#12
      // bundle, is refused before it is loaded.
      if (X509Certificate2.GetCertContentType(certificateData) != X509ContentType.Cert) throw new AuthenticationException("Expected a public controller certificate.");
      using (X509Certificate2 controller = new X509Certificate2(certificateData))
      using (RSA publicKey = controller.GetRSAPublicKey()) {
        // Refused cases: a certificate carrying a private key, a non-RSA key (GetRSAPublicKey
        // gives null), an RSA key under 2048 bits, or a failed Transport.IsCurrent check.
        if (controller.HasPrivateKey || publicKey == null || publicKey.KeySize < 2048 || !Transport.IsCurrent(controller)) throw new AuthenticationException("Invalid controller certificate.");
        byte[] controllerDigest = Transport.Fingerprint(controller);
        // The transcript binds the challenge, both fingerprints and the capability byte. A changed
        // capability byte, or a signature made for another host or challenge, therefore fails
        // verification.
        if (!publicKey.VerifyData(Transcript(challenge, Transport.Fingerprint(host), controllerDigest, capabilities), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new AuthenticationException("Invalid controller proof.");
        // Bit values: 1 video, 2 statistics, 4 clipboard, 8 local control, 16 direct.
        videoSupported = capabilities.HasValue && (capabilities.Value & 1) != 0;
        statisticsSupported = capabilities.HasValue && (capabilities.Value & 2) != 0;
        clipboardSupported = capabilities.HasValue && (capabilities.Value & 4) != 0;
        localControlSupported = capabilities.HasValue && (capabilities.Value & 8) != 0;
        directSupported = capabilities.HasValue && (capabilities.Value & 16) != 0;
        return Transport.Hex(controllerDigest);
      }
    }
    catch (CryptographicException error) {
      // Parsing and key errors surface as AuthenticationException, so callers handle one failure
      // type.
      throw new AuthenticationException("Invalid controller identity.", error);
    }
  }

  internal static bool Prove(Stream peer, byte[] hostFingerprint, X509Certificate2 controller, bool videoSupported) {
    bool supported;
    return Prove(peer, hostFingerprint, controller, videoSupported, out supported);
  }
  internal static bool Prove(Stream peer, byte[] hostFingerprint, X509Certificate2 controller, bool videoSupported, out bool statisticsSupported) {
    bool supported;
    return Prove(peer, hostFingerprint, controller, videoSupported, out statisticsSupported, out supported);
  }
  internal static bool Prove(Stream peer, byte[] hostFingerprint, X509Certificate2 controller, bool videoSupported, out bool statisticsSupported, out bool clipboardSupported) {
    bool supported;
    return Prove(peer, hostFingerprint, controller, videoSupported, out statisticsSupported, out clipboardSupported, out supported);
  }
  internal static bool Prove(Stream peer, byte[] hostFingerprint, X509Certificate2 controller, bool videoSupported, out bool statisticsSupported, out bool clipboardSupported, out bool localControlSupported) {
    bool supported;
    return Prove(peer, hostFingerprint, controller, videoSupported, out statisticsSupported, out clipboardSupported, out localControlSupported, out supported);
  }
  /// <summary>
  /// Controller side: reads the host's challenge, infers host support from its markers and signs
  /// the transcript with the controller's private key. It then sends the certificate, the signature
  /// and, when the host showed the video marker, the capability byte. It returns true only if the
  /// host showed video support and the caller set videoSupported.
  /// </summary>
  internal static bool Prove(Stream peer, byte[] hostFingerprint, X509Certificate2 controller, bool videoSupported, out bool statisticsSupported, out bool clipboardSupported, out bool localControlSupported, out bool directSupported) {
    byte[] challenge = Transport.Read(peer, ChallengeSize);
    bool hostSupportsVideo = true;
    for (int i = 0; i < VideoMarker.Length; i++) hostSupportsVideo &= challenge[i] == VideoMarker[i];
    statisticsSupported = hostSupportsVideo;
    // Offset 8 can hold only one of the statistics, clipboard or local-control markers. Each check
    // also requires the video marker at offset 0.
    for (int i = 0; i < StatisticsMarker.Length; i++) statisticsSupported &= challenge[VideoMarker.Length + i] == StatisticsMarker[i];
    clipboardSupported = hostSupportsVideo;
    for (int i = 0; i < ClipboardMarker.Length; i++) clipboardSupported &= challenge[VideoMarker.Length + i] == ClipboardMarker[i];
    localControlSupported = hostSupportsVideo;
    for (int i = 0; i < LocalControlMarker.Length; i++) localControlSupported &= challenge[VideoMarker.Length + i] == LocalControlMarker[i];
    // Each later feature implies the earlier ones. A challenge from Authenticate carries the
    // local-control marker at 8, so local control is true and this sets clipboard and then
    // statistics true; direct then follows from the marker at 16.
    clipboardSupported |= localControlSupported;
    statisticsSupported |= clipboardSupported;
    directSupported = localControlSupported;
    for (int i = 0; i < DirectMarker.Length; i++) directSupported &= challenge[DirectMarkerOffset + i] == DirectMarker[i];
    // Without the video marker no capability byte is sent, and the unflagged signature field is
    // used, which Authenticate accepts when the high bit is clear. Example: with video requested
    // and every host feature present the byte is 1|2|4|8|16 = 31.
    byte? capabilities = hostSupportsVideo ? (byte?)((videoSupported ? 1 : 0) | (statisticsSupported ? 2 : 0) | (clipboardSupported ? 4 : 0) | (localControlSupported ? 8 : 0) | (directSupported ? 16 : 0)) : null;
    using (RSA privateKey = controller.GetRSAPrivateKey()) {
      byte[] signature = privateKey.SignData(Transcript(challenge, hostFingerprint, Transport.Fingerprint(controller), capabilities), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      // The fields go out in the order Authenticate reads them: certificate, signature field, then
      // capability byte.
      WriteField(peer, controller.RawData, MaxCertificateSize);
      if (capabilities.HasValue) {
        // The 512-byte limit also keeps the length below the 32768 flag bit.
        if (signature.Length > MaxSignatureSize) throw new AuthenticationException("Invalid controller signature length.");
        byte[] field = BitConverter.GetBytes((ushort)(signature.Length | 32768));
        peer.Write(field, 0, field.Length);
        peer.Write(signature, 0, signature.Length);
        peer.WriteByte(capabilities.Value);
      } else {
        WriteField(peer, signature, MaxSignatureSize);
      }
    }
    return capabilities.HasValue && (capabilities.Value & 1) != 0;
  }

  /// <summary>
  /// Writes the purpose, challenge, host fingerprint, controller fingerprint and optional
  /// capability byte in that order. Both sides must build identical bytes or verification fails.
  /// </summary>
  static byte[] Transcript(byte[] challenge, byte[] host, byte[] controller, byte? capabilities) {
    using (MemoryStream message = new MemoryStream()) {
      message.Write(Purpose, 0, Purpose.Length);
      message.Write(challenge, 0, challenge.Length);
      message.Write(host, 0, host.Length);
      message.Write(controller, 0, controller.Length);
      if (capabilities.HasValue) message.WriteByte(capabilities.Value);
      return message.ToArray();
    }
  }

  /// <summary>
  /// Reads a 2-byte length in BitConverter's machine byte order. Zero or anything over limit is
  /// rejected before any allocation, and then exactly that many bytes are read.
  /// </summary>
  static byte[] ReadField(Stream stream, int limit) {
    int length = BitConverter.ToUInt16(Transport.Read(stream, 2), 0);
    if (length == 0 || length > limit) throw new AuthenticationException("Invalid controller proof length.");
    return Transport.Read(stream, length);
  }

  /// <summary>
  /// Sending counterpart of ReadField with the same bounds, so the receiver never gets a length it
  /// would reject.
  /// </summary>
  static void WriteField(Stream stream, byte[] value, int limit) {
    if (value.Length == 0 || value.Length > limit) throw new AuthenticationException("Invalid controller proof length.");
    byte[] length = BitConverter.GetBytes((ushort)value.Length);
    stream.Write(length, 0, length.Length);
    stream.Write(value, 0, value.Length);
  }
}

/// <summary>
/// Holds a PBKDF2 verifier of an access password, never the password itself: a random 16-byte salt
/// and a 32-byte derived hash. Create makes one, Verify tests a candidate, and Serialize and
/// Deserialize store it as 49 bytes.
/// </summary>
sealed class AccessPassword {
  /// <summary>
  /// Omits a byte order mark and throws on invalid sequences.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
  const byte StorageVersion = 1;
  const int SaltSize = 16;
  const int HashSize = 32;
  const int Iterations = 600000;
  internal const int MinCharacters = 6;
  internal const int MaxCharacters = 128;
  /// <summary>
  /// 128 code points of at most 4 UTF-8 bytes each make 512 bytes, so any password Encode accepts
  /// fits this limit.
  /// </summary>
  internal const int MaxBytes = 512;
  readonly byte[] salt;
  readonly byte[] hash;

  AccessPassword(byte[] salt, byte[] hash) {
    this.salt = salt;
    this.hash = hash;
  }

  /// <summary>
  /// Counts code points, with a surrogate pair counting once. Null, blank, unpaired surrogates and
  /// counts outside 6 to 128 are rejected. Example: six emoji outside the basic plane are 12 UTF-16
  /// chars but count as 6, and they encode to 24 bytes.
  /// </summary>
  internal static byte[] Encode(string text) {
    if (String.IsNullOrWhiteSpace(text)) throw new FormatException();
    int characters = 0;
    for (int index = 0; index < text.Length; index++) {
      if (Char.IsSurrogate(text[index])) {
        if (!Char.IsSurrogatePair(text, index)) throw new FormatException();
        // Steps past the low half of the pair so it is not counted again.
        index++;
      }
      characters++;
    }
    if (characters < MinCharacters || characters > MaxCharacters) throw new FormatException();
    return Utf8.GetBytes(text);
  }

  /// <summary>
  /// A fresh salt per call means two verifiers of the same password differ.
  /// </summary>
  internal static AccessPassword Create(byte[] password) {
    byte[] salt = new byte[SaltSize];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(salt);
    return new AccessPassword(salt, Derive(password, salt));
  }

  internal bool Verify(byte[] password) {
    byte[] attempted = Derive(password, salt);
    // The derived attempt is zeroed after the comparison, even if it throws.
    try { return Transport.Matches(hash, attempted); }
    finally { Array.Clear(attempted, 0, attempted.Length); }
  }

  /// <summary>
  /// True only when both salt and hash match. Creating the same password twice gives different
  /// random salts, so the two are not the same credential.
  /// </summary>
  internal bool IsSameCredential(AccessPassword other) {
    return other != null && Transport.Matches(salt, other.salt) && Transport.Matches(hash, other.hash);
  }

  static byte[] Derive(byte[] password, byte[] salt) {
    // PBKDF2 with SHA-256 and 600000 iterations; every Create and Verify pays this cost.
    using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) return rfc.GetBytes(HashSize);
  }

  internal byte[] Serialize() {
    // Layout: version byte, then 16 salt bytes at offset 1, then 32 hash bytes at offset 17, 49
    // bytes in all.
    byte[] value = new byte[1 + SaltSize + HashSize];
    value[0] = StorageVersion;
    Buffer.BlockCopy(salt, 0, value, 1, SaltSize);
    Buffer.BlockCopy(hash, 0, value, 1 + SaltSize, HashSize);
    return value;
  }

  internal static AccessPassword Deserialize(byte[] data) {
    // Anything but exactly 49 bytes starting with version 1 is refused. Salt and hash are copied
    // out, so the caller's array is not kept.
    if (data.Length != 1 + SaltSize + HashSize || data[0] != StorageVersion) throw new InvalidDataException("Invalid access password verifier.");
    byte[] salt = new byte[SaltSize], hash = new byte[HashSize];
    Buffer.BlockCopy(data, 1, salt, 0, SaltSize);
    Buffer.BlockCopy(data, 1 + SaltSize, hash, 0, HashSize);
    return new AccessPassword(salt, hash);
  }
}

/// <summary>
/// Host-side gate that answers an access request and paces attempts. nextAttempt is a Stopwatch
/// timestamp before which new requests are turned away; 0 means no wait.
/// </summary>
sealed class PasswordAccess {
  long nextAttempt;

  internal AccessMode Begin(Stream peer, AccessPassword password) {
    // RequestWithPassword opens a password request, and any other value is answered with Deny.
    // PasswordThrottled means the peer is still inside the pacing window.
    if (Transport.ReadByte(peer) != Transport.RequestWithPassword) {
      peer.WriteByte(Transport.Deny);
      return AccessMode.Refused;
    }
    // The pacing window is checked before anything else is read, so a throttled peer gets only the
    // throttled reply.
    if (Stopwatch.GetTimestamp() < nextAttempt) {
      peer.WriteByte(Transport.PasswordThrottled);
      return AccessMode.Refused;
    }
    // The pause starts on every admitted request, not only on failure. A successful Check resets
    // it to 0, and a refused approval lengthens it.
    PaceAttempts();
    // ApprovalRequired means no password is set and the local user must approve.
    // PasswordRequired asks for the password.
    peer.WriteByte(password == null ? Transport.ApprovalRequired : Transport.PasswordRequired);
    return password == null ? AccessMode.Approval : AccessMode.Password;
  }

  internal void ApprovalRefused() {
    // Stopwatch.Frequency is ticks per second, so this blocks new requests for 10 seconds after
    // the local user refuses.
    nextAttempt = Stopwatch.GetTimestamp() + 10L * Stopwatch.Frequency;
  }

  /// <summary>
  /// Call only after Begin returned the password mode, because password must be non-null. A match
  /// resets the pause and a mismatch starts a 2-second one.
  /// </summary>
  internal bool Check(Stream peer, AccessPassword password) {
    int length = BitConverter.ToUInt16(Transport.Read(peer, 2), 0);
    // The bounds are at least 6 bytes, since 6 characters need at least 6 UTF-8 bytes, and at most
    // 512 as in MaxBytes. An out-of-range length throws rather than counting as a failed attempt.
    if (length < AccessPassword.MinCharacters || length > AccessPassword.MaxBytes) throw new AuthenticationException("Invalid access password length.");
    byte[] supplied = Transport.Read(peer, length);
    // The supplied bytes are zeroed whether Verify returns or throws.
    try {
      bool accepted = password.Verify(supplied);
      if (accepted) nextAttempt = 0; else PaceAttempts();
      return accepted;
    }
    finally { Array.Clear(supplied, 0, supplied.Length); }
  }

  void PaceAttempts() {
    // A stolen long-lived code may not be tested by an unlimited high-rate battery of passkeys.
    nextAttempt = Stopwatch.GetTimestamp() + 2L * Stopwatch.Frequency;
  }

  /// <summary>
  /// Controller side of Check: a 2-byte length, then the bytes, in the order Check reads them.
  /// </summary>
  internal static void Send(Stream peer, byte[] password) {
    byte[] length = BitConverter.GetBytes((ushort)password.Length);
    peer.Write(length, 0, length.Length);
    peer.Write(password, 0, password.Length);
  }
}

/// <summary>
/// Carries clipboard data in one of two modes. It can borrow a stream from a direct link, with
/// connection null and closing done through closeDirect. Otherwise it owns a separate relay Session
/// together with its TLS stream, relay stream and host identity.
/// </summary>
sealed class ClipboardChannel : IDisposable {
  readonly Session connection;
  readonly Action closeDirect;
  CancellationTokenRegistration parentStopped;
  SslStream relay;
  X509Certificate2 identity;
  internal Stream Peer { get; private set; }

  ClipboardChannel(Session connection, Stream directPeer = null, Action closeDirect = null) {
    this.connection = connection;
    Peer = directPeer;
    this.closeDirect = closeDirect;
  }

  /// <summary>
  /// Both ends must call this together, because the host writes the channel negotiation on desktop
  /// that the viewer reads. A direct link's clipboard stream is preferred, and only without one is
  /// a relay pairing made.
  /// </summary>
  internal static ClipboardChannel Open(Stream desktop, bool host, Session parent, string hostCode, DirectConnection direct) {
    CancellationToken stopped = parent.Stopped.Token;
    if (direct != null && direct.ClipboardStream != null) {
      var viaDirect = new ClipboardChannel(null, direct.ClipboardStream, direct.CloseClipboard);
      // Runs on the calling thread when already cancelled; Stop is idempotent otherwise.
      viaDirect.parentStopped = stopped.Register(viaDirect.Stop);
      return viaDirect;
    }
    // Any failure after this point disposes the channel, which stops and releases whatever was
    // created so far.
    ClipboardChannel channel = new ClipboardChannel(new Session());
    try {
      // Tied to the parent's cancellation so the pairing does not outlive the session that asked
      // for it.
      channel.parentStopped = stopped.Register(channel.connection.Stop);
      channel.relay = channel.connection.Connect();
      if (host) {
        // An identity valid for 8 hours is made for each channel. Its fingerprint id is what the
        // viewer pins and what the relay sends back to the viewer.
        channel.identity = Transport.CreateIdentity("AnyDesko Clipboard", TimeSpan.FromHours(8));
        byte[] id = Transport.Fingerprint(channel.identity);
        byte[] nonce = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        // Without a license ticket the route uses a device code derived from id. With one it uses
        // the host code and ticket, and id is written separately.
        if (parent.LicenseTicket == null) Transport.Route(channel.relay, Transport.Host, Transport.DeviceCode(id), id);
        else {
          Transport.Route(channel.relay, Transport.ClipboardHost, hostCode, parent.LicenseTicket); channel.relay.Write(id, 0, id.Length);
        }
        // The id and nonce go to the viewer only after the relay reports Ready, so the viewer
        // routes only once the host side is registered.
        if (Transport.ReadByte(channel.relay) != Transport.Ready) throw new IOException("The relay server did not enable clipboard sharing.");
        desktop.WriteByte(Transport.ClipboardChannel); desktop.Write(id, 0, id.Length); desktop.Write(nonce, 0, nonce.Length);
        if (Transport.ReadByte(channel.relay) != Transport.Paired) throw new IOException("Could not connect the clipboard channel.");
        channel.Peer = Transport.OpenServer(channel.relay, channel.identity);
        // Only the peer that got the nonce over the authorized desktop stream can echo it, which
        // ties this relayed TLS channel to that session. The 1 byte tells the viewer it was
        // accepted.
        if (!Transport.Matches(nonce, Transport.Read(channel.Peer, nonce.Length))) throw new AuthenticationException("Clipboard channel is not bound to this authorized session.");
        channel.Peer.WriteByte(1);
        Array.Clear(nonce, 0, nonce.Length);
      } else {
        // The viewer reads the host's negotiation in order: marker byte, 32-byte id, 32-byte
        // nonce.
        if (Transport.ReadByte(desktop) != Transport.ClipboardChannel) throw new InvalidDataException("Missing clipboard channel negotiation.");
        byte[] id = Transport.Read(desktop, 32), nonce = Transport.Read(desktop, 32);
        if (parent.LicenseTicket == null) Transport.Route(channel.relay, Transport.Viewer, Transport.DeviceCode(id), null);
        else {
          Transport.Route(channel.relay, Transport.ClipboardViewer, hostCode, parent.LicenseTicket);
        }
        if (Transport.ReadByte(channel.relay) != Transport.Paired) throw new IOException("The remote clipboard channel is unavailable.");
        // The relay must return the same id that arrived over desktop before TLS starts, and
        // OpenClient then pins the host certificate to that id.
        if (!Transport.Matches(id, Transport.Read(channel.relay, 32))) throw new AuthenticationException("Clipboard relay identity mismatch.");
        channel.Peer = Transport.OpenClient(channel.relay, "AnyDesko Clipboard", id);
        channel.Peer.Write(nonce, 0, nonce.Length);
        Array.Clear(nonce, 0, nonce.Length);
        if (Transport.ReadByte(channel.Peer) != 1) throw new AuthenticationException("Clipboard channel was not authorized.");
      }
      Transport.SetTimeout(channel.connection.Socket, 0);
      return channel;
    }
    catch { channel.Dispose(); throw; }
  }

  internal void Stop() {
    // Relayed mode stops its own session; direct mode only asks the direct link to close its
    // clipboard stream.
    if (connection != null) connection.Stop(); else if (closeDirect != null) closeDirect();
  }

  public void Dispose() {
    parentStopped.Dispose();
    Stop();
    // In direct mode the stream belongs to the direct connection, so only relayed mode disposes
    // Peer, relay, identity and session.
    if (connection != null) { if (Peer != null) Peer.Dispose(); if (relay != null) relay.Dispose(); if (identity != null) identity.Dispose(); connection.Dispose(); }
  }
}

/// <summary>
/// Dials a same-subnet TCP link offered over desktop and writes back a one-byte verdict naming the
/// path that won. The verdict can be the direct link, a direct link with a separate clipboard link,
/// or a fallback to RTC or the relay. Verdicts 3 to 6 are the V2 forms.
/// </summary>
static class DirectLink {
  internal const byte Relay = 0, Direct = 1, TryRtc = 2,
    DirectV2 = 3, TryRtcV2 = 4, RelayV2 = 5, TryRtcWithTurnGrant = 6;
  internal const byte RtcFlag = 0x80;
  /// <summary>
  /// These flags are read from the fifth byte of the first offered entry.
  /// </summary>
  internal const byte DirectV2Flag = 0x40, TurnGrantFlag = 0x20;
  /// <summary>
  /// At most 8 entries are read and 3 dialed, each with a 1500 ms connect timeout.
  /// </summary>
  const int MaxCandidates = 8, MaxAttempts = 3, ConnectTimeout = 1500;
  internal const int LinkHandshakeTimeout = 4000;
  const string Name = "AnyDesko Direct";
  internal static bool IsV2Verdict(int verdict) {
    return verdict == DirectV2 || verdict == TryRtcV2 || verdict == RelayV2 ||
           verdict == TryRtcWithTurnGrant;
  }

  // Independent of the channel key: a leaked Direct key names a different one.
  internal static byte[] DeriveClipboardSecret(byte[] secret) {
    byte[] label = Encoding.ASCII.GetBytes("AnyDesko Direct Clipboard");
    byte[] material = new byte[label.Length + secret.Length];
    Buffer.BlockCopy(label, 0, material, 0, label.Length);
    Buffer.BlockCopy(secret, 0, material, label.Length, secret.Length);
    try { using (SHA256 digest = SHA256.Create()) return digest.ComputeHash(material); }
    finally { Array.Clear(material, 0, material.Length); }
  }

  /// <summary>
  /// Lists up to 8 local IPv4 addresses with their prefix lengths, taken from adapters that are up
  /// and are neither loopback nor tunnel. Link-local 169.254 addresses and prefixes outside 8 to 30
  /// are skipped.
  /// </summary>
  static List<Tuple<IPAddress, int>> LocalNetworks() {
    var result = new List<Tuple<IPAddress, int>>();
    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
      if (adapter.OperationalStatus != OperationalStatus.Up ||
          adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
          adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
      foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
        IPAddress value = address.Address;
        if (value.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(value)) continue;
        byte[] bytes = value.GetAddressBytes();
        if (bytes[0] == 169 && bytes[1] == 254) continue;
        int prefix = Platform.PrefixLength(address);
        if (prefix < 8 || prefix > 30) continue;
        result.Add(Tuple.Create(value, prefix));
        if (result.Count == MaxCandidates) return result;
      }
    }
    return result;
  }

  static bool SameNetwork(IPAddress a, IPAddress b, int prefix) {
    uint mask = (uint)(prefix == 0 ? 0 : unchecked(-1 << (32 - prefix)));
    return (ToUInt32(a) & mask) == (ToUInt32(b) & mask);
  }

  static uint ToUInt32(IPAddress address) {
    byte[] b = address.GetAddressBytes();
    // Packs the four address bytes, which are in network order, with the first byte most
    // significant.
    return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
  }

  // Fail over within seconds instead of honoring TCP's several-minute retries.
  internal static void Tune(TcpClient client) {
    client.NoDelay = true;
    byte[] keepalive = new byte[12];
    // The 12 bytes are three 32-bit values: keepalive on, 20000 ms idle before the first probe and
    // 10000 ms between probes.
    Buffer.BlockCopy(new uint[] { 1, 20000, 10000 }, 0, keepalive, 0, keepalive.Length);
    client.Client.IOControl(IOControlCode.KeepAliveValues, keepalive, null);
  }

  /// <summary>
  /// A zero count means no offer: it returns null and writes no verdict. Otherwise it writes
  /// exactly one verdict byte and flushes. It returns a DirectConnection only when a link was
  /// reached.
  /// </summary>
  internal static DirectConnection Connect(Stream desktop, CancellationToken stopped, out bool tryRtc, out bool v2, out bool shareTurn) {
    tryRtc = false; v2 = false; shareTurn = false;
    int count = Transport.ReadByte(desktop);
    if (count == 0) return null;
    if (count > MaxCandidates) throw new InvalidDataException("Invalid direct link offer.");
    // Each entry is 4 IPv4 bytes plus one extra byte. The offer goes on with a 2-byte port, a
    // 32-byte pin for the TLS certificate and a 32-byte secret the link must present.
    byte[] entries = Transport.Read(desktop, count * 5);
    int port = BitConverter.ToUInt16(Transport.Read(desktop, 2), 0);
    byte[] pin = Transport.Read(desktop, 32), secret = Transport.Read(desktop, 32);
    byte[] clipboardSecret = null;
    // The secrets are zeroed on every exit, including a throw, after TryConnect has written them.
    try {
      // RTC and DirectV2 combine through separate flags; old peers keep their old bytes.
      bool offerRtc = (entries[4] & RtcFlag) != 0, offerV2 = (entries[4] & DirectV2Flag) != 0;
      List<Tuple<IPAddress, int>> networks = Networks();
      var targets = new List<IPAddress>();
      // Port 0 skips dialing. Otherwise only candidates inside one of the local subnets are kept,
      // the first three in offer order.
      for (int i = 0; port != 0 && i < count && targets.Count < MaxAttempts; i++) {
        IPAddress target = new IPAddress(new[] { entries[i * 5], entries[i * 5 + 1], entries[i * 5 + 2], entries[i * 5 + 3] });
        if (networks.Exists(network => SameNetwork(network.Item1, target, network.Item2)))
          targets.Add(target);
      }
      Tuple<TcpClient, SslStream> link = null;
      IPAddress reached = null;
      // The first address that completes the whole handshake wins. Cancellation stops further
      // tries but not one already in progress.
      foreach (IPAddress target in targets) {
        if (stopped.IsCancellationRequested) break;
        link = TryConnect(target, port, pin, secret);
        if (link != null) {
          reached = target;
          break;
        }
      }
      if (link != null) {
        Tuple<TcpClient, SslStream> clipboardLink = null;
        if (offerV2 && !stopped.IsCancellationRequested) {
          // The clipboard link goes to the same address and port with a secret derived from the
          // main one, so each connection presents a different secret.
          clipboardSecret = DeriveClipboardSecret(secret);
          clipboardLink = TryConnect(reached, port, pin, clipboardSecret);
          if (clipboardLink != null) Transport.SetTimeout(clipboardLink.Item1, 0);
        }
        // If the clipboard link fails, the main link is still used, the verdict is plain Direct
        // and v2 stays false.
        byte winner = clipboardLink != null ? DirectV2 : Direct;
        desktop.WriteByte(winner);
        desktop.Flush();
        v2 = IsV2Verdict(winner);
        return clipboardLink != null
          ? new DirectConnection(link.Item1, link.Item2, clipboardLink.Item1, clipboardLink.Item2)
          : new DirectConnection(link.Item1, link.Item2, null, null);
      }
      tryRtc = offerRtc;
      v2 = offerV2;
      shareTurn = tryRtc && v2 && (entries[4] & TurnGrantFlag) != 0;
      // Examples: RTC, V2 and turn grant offered gives 6; RTC and V2 gives 4; RTC alone gives 2;
      // V2 alone gives 5; neither gives 0. The turn grant counts only when both RTC and V2 are
      // offered.
      byte fallback = tryRtc ? (shareTurn ? TryRtcWithTurnGrant : v2 ? TryRtcV2 : TryRtc) :
        v2 ? RelayV2 :
        Relay;
      desktop.WriteByte(fallback);
      desktop.Flush();
      return null;
    }
    finally { Array.Clear(secret, 0, secret.Length); if (clipboardSecret != null) Array.Clear(clipboardSecret, 0, clipboardSecret.Length); }
  }

  /// <summary>
  /// Dials one candidate and runs the pinned TLS handshake under a 4000 ms timeout, then sends the
  /// secret and requires a 1 byte back. After a network, timeout or authentication failure it
  /// closes what it opened and returns null.
  /// </summary>
  static Tuple<TcpClient, SslStream> TryConnect(IPAddress target, int port, byte[] pin, byte[] secret) {
    TcpClient client = new TcpClient(AddressFamily.InterNetwork);
    SslStream stream = null;
    try {
      Task connecting = client.ConnectAsync(target, port);
      // Wait throws AggregateException if the connect faults within the timeout, which is why that
      // type is in the filter below.
      if (!connecting.Wait(ConnectTimeout)) throw new TimeoutException();
      connecting.GetAwaiter().GetResult();
      Tune(client);
      Transport.SetTimeout(client, LinkHandshakeTimeout);
      stream = Transport.OpenClient(client.GetStream(), Name, pin);
      stream.Write(secret, 0, secret.Length); stream.Flush();
      if (Transport.ReadByte(stream) != 1) throw new AuthenticationException("Direct link refused.");
      return Tuple.Create(client, stream);
    } catch (Exception error) {
      // Network trouble means try the next path; programming errors keep their stack.
      if (!(error is IOException) && !(error is SocketException) &&
          !(error is TimeoutException) && !(error is AuthenticationException) &&
          !(error is AggregateException)) throw;
      Trace.TraceInformation("Direct link to " + target + " failed: " + error.Message);
      if (stream != null) stream.Dispose();
      client.Close();
      return null;
    }
  }

  /// <summary>
  /// Connect reads local subnets through this replaceable delegate, so assigning another function
  /// changes which offered addresses are dialed.
  /// </summary>
  internal static Func<List<Tuple<IPAddress, int>>> Networks = LocalNetworks;
}
