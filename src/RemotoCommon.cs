using System;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

// ALMETIA_RELAY_HOST, ALMETIA_RELAY_PORT and ALMETIA_RELAY_PIN (the hex SHA-256 of the relay's
// certificate) point a run at another relay, such as the stand-in on this machine.
static class RelayConfig {
  internal static string Host = Environment.GetEnvironmentVariable("ALMETIA_RELAY_HOST") ?? "relay.example";
  internal static int Port = int.Parse(Environment.GetEnvironmentVariable("ALMETIA_RELAY_PORT") ?? "8447", CultureInfo.InvariantCulture);
  internal static string Pin = Environment.GetEnvironmentVariable("ALMETIA_RELAY_PIN") ?? "C7D89CBFA65BD929B1E48E40452222F0D228A40008EDB35D14D81BDE6641455C";
  internal static readonly bool LicensePreview = true;
}
static class Transport {
  internal const byte Host = 1, Viewer = 2, Presence = 3, HostTurnGrant = 5,
    LicenseStatus = 6, LicenseStart = 9, FreeStatus = 12,
    SessionHost = 13, SessionViewer = 14, FreeSessionViewer = 15,
    ClipboardHost = 16, ClipboardViewer = 17;
  const byte FreeEmailRequest = 18, FreeEmailConfirm = 19;
  internal const int LicenseTokenBytes = 32, LicenseTicketBytes = 32;
  internal const byte LicenseUnknown = 5, LicenseEmpty = 6, LicenseRequired = 7,
    LicenseProExpired = 9, FreePaired = 11, FreeEnrollmentRequired = 12;
  const byte LicenseProActive = 8, LicenseProPerpetual = 10, EmailLimited = 13, EmailInvalid = 14;
  internal static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(60), InvitationLifetime = TimeSpan.FromMinutes(5);
  internal const int LicenseStartTimeout = 25000;
  internal const byte PresenceOffline = 0, PresenceAvailable = 1, PresenceBusy = 2;
  internal const int MaxPresenceQuery = 32;
  internal const byte Ready = 1, Paired = 2, Unavailable = 3, Expired = 4;
  internal const byte Allow = 1, Deny = 2, RequestWithPassword = 6, PasswordRequired = 7,
    PasswordUnavailable = 8, PasswordThrottled = 9, ApprovalRequired = 10, ApprovalExpired = 11,
    ConsentAfterPassword = 12;
  internal const int PasswordEntryTimeout = 120000;
  internal const byte Frame = 1, Ack = 2, Mouse = 3, Key = 4, Release = 5, KeepAlive = 6, Displays = 7, SelectDisplay = 8,
    DesktopStatus = 9, VideoFrame = 10, DisableVideo = 11, StreamStatistics = 12, ClipboardChannel = 13,
    Cursor = 14, StreamOptions = 15, ViewerFeedback = 16, ImageBegin = 17, ImageCommit = 18, StreamTimings = 19,
    StreamUpgrade = 20, StreamReady = 21, Failover = 22, StreamCapabilities = 23, HevcFrame = 24, DisableHevc = 25,
    CursorCached = 26, VideoRefinement = 27,
    CapHevc = 1, CapCursorCache = 2, CapVideoRefinement = 4;
  internal const string StreamingNameSuffix = "\0AnyDesko.Stream2";
  internal const byte DesktopPaused = 1, InputBlocked = 2, LocalControl = 4;
  internal const int ProofBytes = 32;
  internal const int FrameLimit = 2 * 1024 * 1024;
  internal const int DesktopWidth = 1920, DesktopHeight = 1080, NativeWidth = 7680, NativeHeight = 4320, NativePixels = NativeWidth * NativeHeight, TextTileSize = 256;
  internal const int HandshakeTimeout = 10000;

  internal static X509Certificate2 CreateIdentity(string name, TimeSpan lifetime) {
    return Platform.IsMono ? Platform.CreateIdentity(name, lifetime) : CreateRequestedIdentity(name, lifetime);
  }
  // Kept apart so that Mono, which lacks CertificateRequest, never compiles it.
  static X509Certificate2 CreateRequestedIdentity(string name, TimeSpan lifetime) {
    using (RSA rsa = RSA.Create(2048)) {
      var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
      var ids = new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") };
      request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(ids, false));
      using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.Add(lifetime)))
        return LoadIdentity(certificate.Export(X509ContentType.Pfx));
    }
  }
  internal static X509Certificate2 LoadIdentity(byte[] pfx) {
    try { return new X509Certificate2(pfx, (string)null, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable); }
    finally { Array.Clear(pfx, 0, pfx.Length); }
  }
  internal static byte[] Fingerprint(X509Certificate certificate) {
    using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(certificate.GetRawCertData());
  }
  internal static string DeviceCode(byte[] fingerprint) {
    // Only the first 8 bytes of the fingerprint are used, read in machine byte order; the value
    // modulo one billion always fits nine digits, zero-padded by D9 (e.g. 42 becomes "000000042").
    ulong value = BitConverter.ToUInt64(fingerprint, 0) % 1000000000UL;
    return value.ToString("D9", CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Expects exactly nine characters as produced by DeviceCode; the later position is inserted
  /// first so the earlier index stays valid, giving "123 456 789".
  /// </summary>
  internal static string DisplayCode(string code) { return code.Insert(6, " ").Insert(3, " "); }
  internal static string ParseCode(string value) {
    // Spaces and hyphens are stripped so a pasted display code parses back; anything but nine
    // ASCII digits afterwards throws FormatException.
    string code = value.Trim().Replace(" ", "").Replace("-", "");
    if (code.Length != 9) throw new FormatException();
    foreach (char c in code) if (c < '0' || c > '9') throw new FormatException();
    return code;
  }
  internal static byte[] RouteId(string code) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.ASCII.GetBytes(code)); }
  /// <summary>
  /// Accumulates every byte difference instead of returning at the first mismatch, so timing does
  /// not depend on where the arrays differ. Arrays of different length return false at once.
  /// </summary>
  internal static bool Matches(byte[] expected, byte[] actual) {
    if (expected.Length != actual.Length) return false;
    int diff = 0; for (int i = 0; i < expected.Length; i += 1) diff |= expected[i] ^ actual[i]; return diff == 0;
  }
  internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
  /// <summary>
  /// An odd-length string drops its last character; non-hex pairs throw FormatException from
  /// byte.Parse.
  /// </summary>
  internal static byte[] ParseHex(string value) {
    byte[] bytes = new byte[value.Length / 2];
    for (int index = 0; index < bytes.Length; index += 1) bytes[index] = byte.Parse(value.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    return bytes;
  }
  static readonly SslProtocols TlsProtocols = DetectTlsProtocols();
  static SslProtocols DetectTlsProtocols() {
    Version version = Environment.OSVersion.Version;
    // TLS 1.3 is offered only on Windows builds 22000 and later; older systems get TLS 1.2 alone.
    // Evaluated once per process by the static field.
    return version.Major > 10 || version.Major == 10 && version.Build >= 22000 ? SslProtocols.Tls12 | SslProtocols.Tls13 : SslProtocols.Tls12;
  }
  internal static SslStream OpenClient(Stream stream, string name, byte[] fingerprint) {
    // Chain and name errors are ignored; the peer is accepted only if its certificate is within
    // its validity window and its SHA-256 fingerprint equals the pinned value.
    var ssl = new SslStream(stream, true, (sender, certificate, chain, errors) =>
      certificate != null && IsCurrent(certificate) && Matches(fingerprint, Fingerprint(certificate)));
    // On handshake failure the SslStream is disposed but the inner stream stays open, since
    // leaveInnerStreamOpen is true; the caller still owns it.
    try { ssl.AuthenticateAsClient(name, null, TlsProtocols, false); return ssl; }
    catch { ssl.Dispose(); throw; }
  }
  internal static SslStream OpenServer(Stream stream, X509Certificate2 identity) {
    var ssl = new SslStream(stream, true);
    try { ssl.AuthenticateAsServer(identity, false, TlsProtocols, false); return ssl; }
    catch { ssl.Dispose(); throw; }
  }
  internal static bool IsCurrent(X509Certificate certificate) {
    using (var cert = new X509Certificate2(certificate)) {
      DateTime now = DateTime.UtcNow;
      return now >= cert.NotBefore.ToUniversalTime() && now <= cert.NotAfter.ToUniversalTime();
    }
  }
  internal static void SetTimeout(TcpClient client, int milliseconds) {
    // Only the receive side takes the caller's value; sends are always bounded by
    // HandshakeTimeout. A receive value of zero maps to Timeout.Infinite on the stream.
    client.ReceiveTimeout = milliseconds; client.SendTimeout = HandshakeTimeout;
    client.GetStream().ReadTimeout = milliseconds == 0 ? Timeout.Infinite : milliseconds;
    client.GetStream().WriteTimeout = HandshakeTimeout;
  }
  internal static void Route(Stream stream, byte role, string code, byte[] proof = null) {
    // Frame layout: 0x41, version 2, role byte, 32-byte SHA-256 of the ASCII code, then the
    // optional proof; 35 bytes without proof.
    byte[] id = RouteId(code), frame = new byte[3 + id.Length + (proof == null ? 0 : proof.Length)];
    frame[0] = 0x41; frame[1] = 2; frame[2] = role; Buffer.BlockCopy(id, 0, frame, 3, id.Length);
    if (proof != null) Buffer.BlockCopy(proof, 0, frame, 3 + id.Length, proof.Length);
    stream.Write(frame, 0, frame.Length);
  }
  internal static OperatorLicense ReadOperatorLicense(Stream relay, byte[] token) {
    if (token.Length != LicenseTokenBytes) throw new InvalidDataException("Invalid license token size.");
    byte[] hello = { 0x41, 2, LicenseStatus };
    relay.Write(hello, 0, hello.Length);
    relay.Write(token, 0, token.Length);
    byte status = ReadByte(relay);
    switch (status) {
      // LicenseUnknown yields null rather than throwing, so callers must handle an unrecognised
      // token.
      case LicenseUnknown: return null;
      case Unavailable: throw new IOException("The relay does not have licensing enabled.");
      case Ready:
        // Remaining-sessions and expiry values are 8-byte integers in machine byte order; negative
        // remaining counts fall through to the invalid-response exception.
        long remaining = BitConverter.ToInt64(Read(relay, 8), 0);
        if (remaining >= 0) return new OperatorLicense(remaining);
        break;
      case LicenseProPerpetual: return new OperatorLicense(null, true);
      case LicenseProActive:
      case LicenseProExpired:
        long paidUntil = BitConverter.ToInt64(Read(relay, 8), 0);
        // A zero or negative expiry is rejected; FromUnixTimeSeconds range errors are rewrapped as
        // InvalidDataException.
        if (paidUntil <= 0) break;
        try { return new OperatorLicense(DateTimeOffset.FromUnixTimeSeconds(paidUntil), status == LicenseProActive); }
        catch (ArgumentOutOfRangeException error) { throw new InvalidDataException("Invalid subscription expiry.", error); }
    }
    throw new InvalidDataException("Invalid license status response.");
  }
  internal static byte RequestFreeAccess(Stream relay, X509Certificate2 identity, string code) {
    byte role = code == null ? FreeStatus : FreeSessionViewer;
    // Status queries carry no route, so the signed challenge covers an empty route; session
    // requests bind the signature to the target's route id.
    byte[] route = code == null ? new byte[0] : RouteId(code);
    if (code == null) { byte[] hello = { 0x41, 2, role }; relay.Write(hello, 0, hello.Length); } else Route(relay, role, code);
    byte status = ReadByte(relay);
    // Any status other than Ready is returned without a challenge; only after Ready does the relay
    // send a nonce and then a second status byte.
    if (status != Ready) return status;
    AnswerRelayChallenge(relay, identity, "Remoto free operator v1", route, role);
    return ReadByte(relay);
  }
  internal static OperatorLicense ReadFreeLicense(Stream relay, X509Certificate2 identity) {
    byte status = RequestFreeAccess(relay, identity, null);
    // Enrollment-required is not an error: it returns the shared UnverifiedFree instance, which
    // flags that e-mail verification is needed.
    if (status == FreeEnrollmentRequired) return OperatorLicense.UnverifiedFree;
    if (status != Ready) throw new InvalidDataException("The relay did not authorize this Windows profile for Free.");
    // Reply is 16 bytes: remaining sessions then reset time in Unix seconds, both machine byte
    // order.
    byte[] response = Read(relay, 16);
    long remaining = BitConverter.ToInt64(response, 0), resetsAt = BitConverter.ToInt64(response, 8);
    if (remaining < 0 || resetsAt <= 0) throw new InvalidDataException("Invalid free session allowance.");
    return new OperatorLicense(remaining, DateTimeOffset.FromUnixTimeSeconds(resetsAt));
  }
  internal static void RequestFreeEmail(Stream relay, X509Certificate2 identity, string email) {
    VerifyFreeEmail(relay, identity, email, null);
  }
  internal static void ConfirmFreeEmail(Stream relay, X509Certificate2 identity, string email, string code) {
    // Codes must be exactly eight ASCII digits before anything is sent to the relay.
    if (code == null || code.Length != 8) throw new FormatException("Enter the eight-digit verification code.");
    foreach (char digit in code) if (digit < '0' || digit > '9') throw new FormatException("Enter the eight-digit verification code.");
    VerifyFreeEmail(relay, identity, email, code);
  }
  static void VerifyFreeEmail(Stream relay, X509Certificate2 identity, string email, string code) {
    email = (email ?? "").Trim();
    // The 254 limit keeps the length within the single length byte of the payload; only printable
    // ASCII without spaces is allowed, so character count equals byte count.
    if (email.Length == 0 || email.Length > 254) throw new FormatException("Enter a valid email address.");
    foreach (char c in email) if (c <= ' ' || c > '~') throw new FormatException("Enter an email address using ASCII characters.");
    byte role = code == null ? FreeEmailRequest : FreeEmailConfirm;
    byte[] hello = { 0x41, 2, role };
    // Payload is the length byte, the e-mail, then the eight code bytes when confirming; the whole
    // payload is what the challenge signature covers.
    byte[] payload = new byte[1 + email.Length + (code == null ? 0 : code.Length)];
    payload[0] = (byte)email.Length;
    Encoding.ASCII.GetBytes(email, 0, email.Length, payload, 1);
    if (code != null) Encoding.ASCII.GetBytes(code, 0, code.Length, payload, 1 + email.Length);
    relay.Write(hello, 0, hello.Length); relay.Write(payload, 0, payload.Length);
    byte status = ReadByte(relay);
    if (status == Ready) {
      AnswerRelayChallenge(relay, identity, "Remoto free operator v1", payload, role);
      // A code request waits up to 60 seconds for the final status, longer than usual, presumably
      // while the relay sends mail; skipped on streams without timeouts.
      if (code == null && relay.CanTimeout) relay.ReadTimeout = 60000;
      status = ReadByte(relay);
      if (status == Ready) return;
    }
    if (status == EmailLimited) throw new IOException("Too many verification attempts. Try again later.");
    if (status == EmailInvalid) throw new FormatException(code == null ? "Check the email address." : "Check the email address and code, or request a new code.");
    if (status == LicenseUnknown) throw new AuthenticationException("The relay could not verify this Windows profile.");
    throw new IOException("Email verification is unavailable. Check that your client and relay are up to date.");
  }
  internal static void AnswerRelayChallenge(Stream relay, X509Certificate2 identity, string purpose, byte[] route, byte? role = null) {
    byte[] nonce = Read(relay, 32);
    byte[] label = Encoding.ASCII.GetBytes(purpose);
    byte[] signature;
    // Signed data is purpose label, optional role byte, route and the 32-byte nonce in this order;
    // the relay must rebuild the same sequence to verify.
    using (MemoryStream challenge = new MemoryStream()) { challenge.Write(label, 0, label.Length); if (role != null) challenge.WriteByte(role.Value); challenge.Write(route, 0, route.Length); challenge.Write(nonce, 0, nonce.Length); using (RSA key = identity.GetRSAPrivateKey()) signature = key.SignData(challenge.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
    byte[] certificate = identity.RawData; byte[] header = new byte[4];
    // Certificate and signature lengths are sent as 16-bit machine-order values; checked casts
    // throw OverflowException above 65535 bytes.
    Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)certificate.Length)), 0, header, 0, 2);
    Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)signature.Length)), 0, header, 2, 2);
    relay.Write(header, 0, header.Length); relay.Write(certificate, 0, certificate.Length); relay.Write(signature, 0, signature.Length); relay.Flush();
  }
  internal static byte ReadLicenseStart(Stream stream) {
    byte status = ReadByte(stream);
    if (status == Ready || status == LicenseEmpty || status == Unavailable) return status;
    throw new InvalidDataException("Invalid license start response.");
  }
  internal static byte ReadByte(Stream stream) { int value = stream.ReadByte(); if (value < 0) throw new EndOfStreamException(); return (byte)value; }
  internal static byte[] Read(Stream stream, int count) {
    byte[] data = new byte[count]; int offset = 0;
    while (offset < count) { int read = stream.Read(data, offset, count - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
    return data;
  }
  internal static string StreamingNameTrailer(string code) {
    return " · " + DisplayCode(code) + StreamingNameSuffix;
  }
  internal static void SendName(Stream stream, string name) {
    // Names over 255 UTF-8 bytes are rejected because the length is sent in one byte; an empty
    // name sends a single zero byte.
    byte[] bytes = Encoding.UTF8.GetBytes(name); if (bytes.Length > 255) throw new InvalidDataException("Device name is too long.");
    stream.WriteByte((byte)bytes.Length); stream.Write(bytes, 0, bytes.Length);
  }
  internal static string ReceiveName(Stream stream) { return Encoding.UTF8.GetString(Read(stream, ReadByte(stream))); }
}
sealed class OperatorLicense {
  internal readonly long? RemainingSessions;
  internal readonly DateTimeOffset? PaidUntil, FreeResetsAt;
  internal readonly bool IsProActive, NeedsEmailVerification;
  /// <summary>
  /// Private constructor used only for UnverifiedFree; all other fields stay null or false.
  /// </summary>
  OperatorLicense() { NeedsEmailVerification = true; }
  internal OperatorLicense(long remainingSessions) { RemainingSessions = remainingSessions; }
  internal OperatorLicense(long remainingSessions, DateTimeOffset freeResetsAt) : this(remainingSessions) { FreeResetsAt = freeResetsAt; }
  internal OperatorLicense(DateTimeOffset? paidUntil, bool isActive) { PaidUntil = paidUntil; IsProActive = isActive; }
  internal static readonly OperatorLicense UnverifiedFree = new OperatorLicense();
}
