/*
 * Wraps a native WebRTC peer and its data channels behind .NET types: RtcNative loads the library
 * once and exposes its exports as delegates, RtcHandle owns the native peer pointer, RtcPeer
 * drives signalling and connection, and RtcStream turns each channel into a Stream. The peer and
 * all its streams share one RtcHandle, which also serves as the lock for closing. Abort closes the
 * native peer and flags every stream closed but keeps the pointer alive; Dispose then releases it
 * through Destroy. After either call, stream reads and writes throw ObjectDisposedException and
 * Available returns only buffered bytes.
 */
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;

/// <summary>
/// Owns a WebRTC peer connection and its data channel streams.
/// </summary>
internal sealed class RtcPeer : IDisposable
{
  /// <summary>
  /// Shared with every stream this peer creates; also locked by Abort and Dispose.
  /// </summary>
  private readonly RtcHandle handle;
  /// <summary>
  /// Set to 1 exactly once by Abort, through Interlocked.Exchange.
  /// </summary>
  private int closed;

  /// <summary>
  /// Channel 0 always exists; the other three are null unless the peer was created with v2.
  /// </summary>
  internal readonly RtcStream Desktop;
  internal readonly RtcStream Clipboard;
  internal readonly RtcStream Control;
  internal readonly RtcStream Cursor;

  /// <summary>
  /// Channel numbers 0 to 3 match the native channel indexes; only the Cursor channel is opened as
  /// unreliable.
  /// </summary>
  private RtcPeer(IntPtr pointer, bool v2)
  {
    handle = new RtcHandle(pointer);
    Desktop = new RtcStream(handle, 0, false);
    Clipboard = v2 ? new RtcStream(handle, 1, false) : null;
    Control = v2 ? new RtcStream(handle, 2, false) : null;
    Cursor = v2 ? new RtcStream(handle, 3, true) : null;
  }

  /// <summary>
  /// Returns null instead of throwing when the peer cannot be created, so callers must check the
  /// result.
  /// </summary>
  internal static RtcPeer TryCreate(bool viewer, bool v2, TurnCredential turn = null)
  {
    IntPtr pointer;
    try
    {
      // Booleans go to the native side as 1 or 0; the TURN overload also passes relay host, port
      // and credentials.
      pointer = turn != null ?
        RtcNative.Api.Value.CreateWithTurn("stun:stun-relay.example:3478", turn.Host, turn.Port,
          turn.Username, turn.Password, viewer ? 1 : 0, v2 ? 1 : 0) :
        RtcNative.Api.Value.Create("stun:stun-relay.example:3478", viewer ? 1 : 0, v2 ? 1 : 0);
    }
    catch (Exception error)
    {
      // Only I/O, OS and timeout failures are treated as "library unavailable"; any other
      // exception propagates. Because Lazy caches a factory exception, a failed load fails again
      // on every later call.
      if (!(error is Win32Exception || error is IOException ||
        error is UnauthorizedAccessException || error is TimeoutException ||
        error is AbandonedMutexException)) throw;
      Trace.TraceWarning("WebRTC library unavailable: " + error.Message);
      return null;
    }
    // A zero pointer means native creation failed without throwing.
    if (pointer != IntPtr.Zero) return new RtcPeer(pointer, v2);
    Trace.TraceWarning("Could not create WebRTC peer.");
    return null;
  }

  internal bool IsRelayed
  {
    get
    {
      // Returns false once closed, and also if the handle was already released, which surfaces as
      // ObjectDisposedException when the SafeHandle is marshalled.
      if (Volatile.Read(ref closed) != 0) return false;
      try { return RtcNative.Api.Value.IsRelayed(handle) == 1; }
      catch (ObjectDisposedException) { return false; }
    }
  }

  /// <summary>
  /// With a null offer it produces a local offer; otherwise it answers the given offer. Returns the
  /// SDP text or null.
  /// </summary>
  internal string Describe(string offer, int timeout)
  {
    byte[] sdp = new byte[65536];
    var api = RtcNative.Api.Value;
    int result = offer == null ?
      api.Offer(handle, sdp, sdp.Length, timeout) :
      api.Answer(handle, offer, sdp, sdp.Length, timeout);
    // A result that fills the whole 64 KiB buffer is rejected along with zero and negative error
    // codes, so only strictly shorter output is decoded.
    if (result > 0 && result < sdp.Length) return Encoding.ASCII.GetString(sdp, 0, result);
    Trace.TraceInformation("WebRTC description unavailable (" + result + ").");
    return null;
  }

  internal bool Connect(string answer, int timeout)
  {
    // The native call returns 0 on success; any other code is logged and reported as false.
    int result = RtcNative.Api.Value.Connect(handle, answer, timeout);
    if (result == 0) return true;
    Trace.TraceInformation("WebRTC connection unavailable (" + result + ").");
    return false;
  }

  internal bool StartTrickle(string offer) => RtcNative.Api.Value.StartTrickle(handle, offer) == 0;

  internal bool SetRemoteAnswer(string answer) => RtcNative.Api.Value.SetRemoteAnswer(handle, answer) == 0;

  internal void AddRemoteCandidate(string mid, string candidate) =>
    RtcNative.Api.Value.AddRemoteCandidate(handle, mid, candidate);

  internal bool WaitOpen(int timeout) => RtcNative.Api.Value.WaitOpen(handle, timeout) == 0;

  /// <summary>
  /// Returns the native result code; kind, mid and data are meaningful only when it is 0.
  /// </summary>
  internal int NextSignal(out int kind, out string mid, out string data, int timeout)
  {
    // The mid buffer holds up to 257 bytes and the data buffer 64 KiB.
    byte[] midBuffer = new byte[257], dataBuffer = new byte[65536];
    int midLength, dataLength;
    int result = RtcNative.Api.Value.NextSignal(handle, out kind, midBuffer, midBuffer.Length,
      out midLength, dataBuffer, dataBuffer.Length, out dataLength, timeout);
    // On failure or zero length, mid and data are empty strings rather than null.
    mid = result == 0 && midLength > 0 ? Encoding.ASCII.GetString(midBuffer, 0, midLength) : "";
    data = result == 0 && dataLength > 0 ? Encoding.ASCII.GetString(dataBuffer, 0, dataLength) : "";
    return result;
  }

  /// <summary>
  /// Idempotent: only the first caller flags the streams closed and closes the native peer, while
  /// later calls return at once.
  /// </summary>
  internal void Abort()
  {
    lock (handle)
    {
      if (Interlocked.Exchange(ref closed, 1) != 0) return;

      // Streams are only flagged here, with no per-channel native close, because the whole peer is
      // closed next.
      Desktop.MarkClosed();
      if (Clipboard != null) Clipboard.MarkClosed();
      if (Control != null) Control.MarkClosed();
      if (Cursor != null) Cursor.MarkClosed();

      RtcNative.Api.Value.Close(handle);
    }
  }

  /// <summary>
  /// Locks the handle first so Abort runs fully before the SafeHandle is released. The lock is
  /// re-entrant, so Abort's own lock does not deadlock.
  /// </summary>
  public void Dispose()
  {
    lock (handle)
    {
      Abort();
      handle.Dispose();
    }
  }
}

/// <summary>Data channel stream over a native WebRTC peer.</summary>
internal sealed class RtcStream : Stream
{
  /// <summary>
  /// Internal buffer size for reliable channels; unreliable ones use 4096 bytes.
  /// </summary>
  private const int ReadBufferSize = 65536;
  private readonly RtcHandle peer;
  private readonly int channel;
  private readonly bool unreliable;
  private readonly byte[] readBuffer;
  /// <summary>
  /// readOffset to readCount marks bytes read natively but not yet handed to a caller.
  /// </summary>
  private int readOffset;
  private int readCount;
  /// <summary>
  /// 1 once the stream is closed locally or by the owning peer; it drives CanRead and CanWrite.
  /// </summary>
  private int closed;
  /// <summary>
  /// Milliseconds passed to each native read; Timeout.Infinite is allowed.
  /// </summary>
  private int readTimeout = 10000;

  internal RtcStream(RtcHandle peer, int channel, bool unreliable)
  {
    this.peer = peer;
    this.channel = channel;
    this.unreliable = unreliable;
    readBuffer = new byte[unreliable ? 4096 : ReadBufferSize];
  }
  internal int Available
  {
    get
    {
      // Adds buffered bytes to the native count for this channel, clamped at 0, so a negative
      // native code never lowers the total.
      int buffered = readCount - readOffset;
      if (Volatile.Read(ref closed) != 0) return buffered;
      try { return buffered + Math.Max(0, RtcNative.Api.Value.Available(peer, channel)); }
      catch (ObjectDisposedException) { return buffered; }
    }
  }
  public override bool CanRead => Volatile.Read(ref closed) == 0;
  public override bool CanWrite => CanRead;
  public override bool CanSeek => false;
  public override bool CanTimeout => true;
  public override int ReadTimeout
  {
    get { return readTimeout; }
    set
    {
      // Only positive values or Timeout.Infinite (-1) are accepted.
      if (value <= 0 && value != Timeout.Infinite)
        throw new ArgumentOutOfRangeException("value");
      readTimeout = value;
    }
  }
  /// <summary>
  /// Writes always use a fixed 10-second timeout and it cannot be changed.
  /// </summary>
  public override int WriteTimeout { get { return 10000; } set { throw new NotSupportedException(); } }
  public override long Length { get { throw new NotSupportedException(); } }
  public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
  public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
  public override void SetLength(long length) { throw new NotSupportedException(); }
  public override void Flush() { }

  public override int ReadByte()
  {
    // Buffered bytes are served even after close; only an empty buffer triggers the closed check
    // and a native read.
    if (readOffset < readCount) return readBuffer[readOffset++];
    if (!CanRead) throw new ObjectDisposedException("RtcStream");
    int count = NativeRead(readBuffer, 0, readBuffer.Length);
    if (count == 0) return -1; // EOF
    readOffset = 1;
    readCount = count;
    return readBuffer[0];
  }

  public override int Read(byte[] buffer, int offset, int count)
  {
    if (buffer == null) throw new ArgumentNullException("buffer");
    if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException();
    if (!CanRead) throw new ObjectDisposedException("RtcStream");
    if (count == 0) return 0;

    // Buffered data is returned alone, without a native read, even if it is less than count.
    // Example: 300 buffered and count 500 returns 300.
    int buffered = readCount - readOffset;
    if (buffered > 0)
    {
      int copied = Math.Min(count, buffered);
      Buffer.BlockCopy(readBuffer, readOffset, buffer, offset, copied);
      readOffset += copied;
      return copied;
    }

    // A reliable read asking for at least a full buffer goes straight into the caller's array,
    // skipping the copy. Unreliable reads always go through the internal buffer.
    if (!unreliable && count >= readBuffer.Length) return NativeRead(buffer, offset, count);

    // Excess bytes stay buffered. Example: count 100 and 300 received returns 100, leaving
    // readOffset 100 and readCount 300 for the next Read.
    int received = NativeRead(readBuffer, 0, readBuffer.Length);
    if (received == 0) return 0; // EOF
    int returned = Math.Min(count, received);
    Buffer.BlockCopy(readBuffer, 0, buffer, offset, returned);
    readOffset = returned;
    readCount = received;
    return returned;
  }

  public override void Write(byte[] buffer, int offset, int count)
  {
    if (buffer == null) throw new ArgumentNullException("buffer");
    if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException();
    if (!CanWrite) throw new ObjectDisposedException("RtcStream");
    if (count == 0) return;

    // Pinning keeps the array in place while native code reads through the raw pointer.
    GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    try
    {
      IntPtr pointer = IntPtr.Add(pin.AddrOfPinnedObject(), offset);
      var api = RtcNative.Api.Value;
      int written = 0;
      while (written < count)
      {
        int pending = count - written;
        int result = api.Write(peer, channel, IntPtr.Add(pointer, written), pending, WriteTimeout);
        // Zero, negative and over-long results all fail the write; -2 is reported as a timeout.
        if (result <= 0 || result > pending)
          throw new IOException(result == -2 ? "WebRTC data channel timed out." : "WebRTC data channel failed.");
        written += result;
      }
    }
    finally { pin.Free(); }
  }

  /// <summary>
  /// Fills buffer from the channel using readTimeout; the array is pinned for the native call.
  /// </summary>
  private int NativeRead(byte[] buffer, int offset, int count)
  {
    GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    try
    {
      IntPtr pointer = IntPtr.Add(pin.AddrOfPinnedObject(), offset);
      int result = RtcNative.Api.Value.Read(peer, channel, pointer, count, readTimeout);
      if (result < 0 || result > count)
        throw new IOException(result == -2 ? "WebRTC data channel timed out." : "WebRTC data channel failed.");
      return result; // 0 => clean end-of-stream
    }
    finally { pin.Free(); }
  }

  /// <summary>
  /// Only sets the flag; the native channel is left to the peer's close.
  /// </summary>
  internal void MarkClosed() => Volatile.Write(ref closed, 1);

  // Closes only this logical channel.
  internal void CloseChannel()
  {
    // Only the first close reaches native code. An already released peer handle is ignored.
    if (Interlocked.Exchange(ref closed, 1) != 0) return;
    try { RtcNative.Api.Value.CloseChannel(peer, channel); }
    catch (ObjectDisposedException) { }
  }

  protected override void Dispose(bool disposing)
  {
    // Only explicit disposal closes the channel; the finalizer path does nothing native.
    if (disposing) CloseChannel();
    base.Dispose(disposing);
  }
}

/// <summary>Owns the native peer pointer.</summary>
internal sealed class RtcHandle : SafeHandleZeroOrMinusOneIsInvalid
{
  /// <summary>
  /// Owns the pointer, so release runs once. Zero and -1 count as invalid, and ReleaseHandle is
  /// skipped for them.
  /// </summary>
  internal RtcHandle(IntPtr pointer) : base(true) { SetHandle(pointer); }

  protected override bool ReleaseHandle()
  {
    // Destroys the native peer when the last use of the handle ends.
    RtcNative.Api.Value.Destroy(handle);
    return true;
  }
}

/// <summary>Loads and caches the WebRTC exports of the embedded native library.</summary>
internal sealed class RtcNative
{
  /// <summary>
  /// Every export uses the C calling convention; string parameters are marshalled with the delegate
  /// default ANSI encoding.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate IntPtr CreateCall(string stun, int offerer, int v2);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate IntPtr CreateWithTurnCall(
    string stun,
    string turnHost, int turnPort,
    string turnUser,
    string turnPass, int offerer, int v2);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int IsRelayedCall(RtcHandle peer);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int OfferCall(RtcHandle peer, [Out] byte[] sdp, int capacity, int timeout);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int AnswerCall(RtcHandle peer,
    string offer, [Out] byte[] sdp, int capacity, int timeout);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int ConnectCall(RtcHandle peer,
    string answer, int timeout);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int StartTrickleCall(RtcHandle peer,
    string offer);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int NextSignalCall(RtcHandle peer, out int kind,
    [Out] byte[] mid, int midCap, out int midLen,
    [Out] byte[] data, int dataCap, out int dataLen, int timeout);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int SetRemoteAnswerCall(RtcHandle peer,
    string answer);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int AddRemoteCandidateCall(RtcHandle peer,
    string mid,
    string candidate);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int WaitOpenCall(RtcHandle peer, int timeout);

  /// <summary>
  /// Shared by Read and Write. Returns the byte count moved or a negative code, with -2 meaning
  /// timeout.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int TransferCall(RtcHandle peer, int channel, IntPtr bytes, int size, int timeout);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate int AvailableCall(RtcHandle peer, int channel);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void CloseChannelCall(RtcHandle peer, int channel);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void CloseCall(RtcHandle peer);

  /// <summary>
  /// Takes a raw pointer because it is called from ReleaseHandle, when the SafeHandle is already
  /// closing.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void DestroyCall(IntPtr peer);

  /// <summary>
  /// The library is loaded on first use and the instance is shared by all peers and streams.
  /// </summary>
  internal static readonly Lazy<RtcNative> Api = new Lazy<RtcNative>(() => new RtcNative());
  private readonly EmbeddedNativeLibrary library;

  internal readonly CreateCall Create;
  internal readonly CreateWithTurnCall CreateWithTurn;
  internal readonly IsRelayedCall IsRelayed;
  internal readonly OfferCall Offer;
  internal readonly AnswerCall Answer;
  internal readonly ConnectCall Connect;
  internal readonly StartTrickleCall StartTrickle;
  internal readonly NextSignalCall NextSignal;
  internal readonly SetRemoteAnswerCall SetRemoteAnswer;
  internal readonly AddRemoteCandidateCall AddRemoteCandidate;
  internal readonly WaitOpenCall WaitOpen;
  internal readonly TransferCall Read;
  internal readonly TransferCall Write;
  internal readonly AvailableCall Available;
  internal readonly CloseChannelCall CloseChannel;
  internal readonly CloseCall Close;
  internal readonly DestroyCall Destroy;

  /// <summary>
  /// Loads the embedded library and binds each export by name; a missing export fails construction.
  /// </summary>
  private RtcNative()
  {
    library = EmbeddedNativeLibrary.Load("Almetia.Rtc");
    Create = library.Export<CreateCall>("ad_rtc_create");
    CreateWithTurn = library.Export<CreateWithTurnCall>("ad_rtc_create_with_turn");
    IsRelayed = library.Export<IsRelayedCall>("ad_rtc_is_relayed");
    Offer = library.Export<OfferCall>("ad_rtc_offer");
    Answer = library.Export<AnswerCall>("ad_rtc_answer");
    Connect = library.Export<ConnectCall>("ad_rtc_connect");
    StartTrickle = library.Export<StartTrickleCall>("ad_rtc_start_trickle");
    NextSignal = library.Export<NextSignalCall>("ad_rtc_next_signal");
    SetRemoteAnswer = library.Export<SetRemoteAnswerCall>("ad_rtc_set_remote_answer");
    AddRemoteCandidate = library.Export<AddRemoteCandidateCall>("ad_rtc_add_remote_candidate");
    WaitOpen = library.Export<WaitOpenCall>("ad_rtc_wait_open");
    Read = library.Export<TransferCall>("ad_rtc_read");
    Write = library.Export<TransferCall>("ad_rtc_write");
    Available = library.Export<AvailableCall>("ad_rtc_available");
    CloseChannel = library.Export<CloseChannelCall>("ad_rtc_close_channel");
    Close = library.Export<CloseCall>("ad_rtc_close");
    Destroy = library.Export<DestroyCall>("ad_rtc_destroy");
  }
}
