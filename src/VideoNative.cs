/*
 * Wraps an embedded native video library behind managed types for desktop capture, encoding,
 * decoding and presentation. VideoNative loads the library on first use of Available and binds
 * each export to a static delegate; the capture, encoder and decoder factories gate on Available,
 * or on an existing capture. Native calls return an int status: Check turns negative values into
 * exceptions, while Supported turns a failed creation into a warning and a null factory result.
 * GpuCapture acquires desktop frames, which a linked VideoEncoder can encode directly or callers
 * can read back into bitmaps. VideoDecoder decodes packets into pooled bitmaps or native surfaces.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class VideoException : Exception
{
    /// <summary>
    /// The native status is kept as HResult and shown as eight hex digits. For example, code
    /// -2147467259 gives "(0x80004005)." at the end of the message.
    /// </summary>
    internal VideoException(string operation, int code) : base(operation + " (0x" + code.ToString("X8") + ").") { HResult = code; }
}

/// <summary>Bindings to the embedded native video library for capture, encoding, decoding and presentation.</summary>
internal static class VideoNative
{
    /// <summary>
    /// With isThreadSafe true, Load runs at most once, and concurrent readers wait for it. If Load
    /// throws, Lazy stores the exception and rethrows it on every later read of Available.
    /// </summary>
    private static readonly Lazy<bool> loaded = new Lazy<bool>(Load, true);
    private static EmbeddedNativeLibrary library;
    /// <summary>
    /// These delegates stay null until Load succeeds, so code must read Available before calling
    /// any of them.
    /// </summary>
    internal static CaptureCreateCall CaptureCreate;
    internal static DestroyCall CaptureDestroy;
    internal static CaptureReadCall CaptureRead;
    internal static CaptureAcquireWaitCall CaptureAcquire;
    internal static CaptureAcquireCall CaptureCursorEmbedded;
    internal static CaptureDirtyRectsCall CaptureDirtyRects;
    internal static CaptureReadCall CaptureReadback;
    internal static CaptureReadRectCall CaptureReadbackRect;
    internal static CaptureEncoderCreateCall CaptureEncoderCreate;
    internal static CaptureEncoderCreateCodecCall CaptureEncoderCreateCodec;
    internal static EncoderCreateCall EncoderCreate;
    internal static EncoderCreateCodecCall EncoderCreateCodec;
    internal static DestroyCall EncoderDestroy;
    internal static DestroyCall DecoderDestroy;
    internal static EncodeCall Encode;
    internal static EncodeCaptureCall EncodeCapture;
    internal static DecoderCreateCall DecoderCreate;
    internal static DecoderCreateCodecCall DecoderCreateCodec;
    internal static DecodeCall Decode;
    internal static DecodeSurfaceCall DecodeSurface;
    internal static DestroyCall SurfaceDestroy;
    internal static DestroyCall PresenterDestroy;
    internal static PresenterCreateCall PresenterCreate;
    internal static PresenterCreateBgraCall PresenterCreateBgra;
    internal static PresentCall Present;
    internal static PresentBgraCall PresentBgra;
    private static ErrorCall error;

    [StructLayout(LayoutKind.Sequential)] internal struct NativeRectangle
    {
        internal int Left, Top, Right, Bottom;
        /// <summary>
        /// Converts from position and size to edges. For example, Rectangle(10, 20, 100, 50)
        /// becomes Left 10, Top 20, Right 110, Bottom 70.
        /// </summary>
        internal NativeRectangle(Rectangle value) { Left = value.Left; Top = value.Top; Right = value.Right; Bottom = value.Bottom; }
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureAcquireCall(IntPtr capture);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureAcquireWaitCall(IntPtr capture, int timeout, out double waitMilliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] internal delegate int CaptureCreateCall([MarshalAs(UnmanagedType.LPWStr)] string display, out IntPtr capture, out int width, out int height);
    /// <summary>
    /// The native side fills up to capacity entries of the array and reports how many through
    /// count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureDirtyRectsCall(IntPtr capture, [Out] NativeRectangle[] rects, int capacity, out int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureEncoderCreateCall(IntPtr capture, int width, int height, int bitrate, out IntPtr encoder);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureEncoderCreateCodecCall(IntPtr capture, int width, int height, int bitrate, int codec, out IntPtr encoder);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureReadCall(IntPtr capture, IntPtr output, int stride);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureReadRectCall(IntPtr capture, int x, int y, int width, int height, IntPtr output, int stride);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DecodeCall(IntPtr decoder, byte[] input, int length, IntPtr output, int stride);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DecodeSurfaceCall(IntPtr decoder, byte[] input, int length, out IntPtr surface, out IntPtr device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DecoderCreateCall(int width, int height, int allowHardware, out IntPtr decoder, out int hardware);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DecoderCreateCodecCall(int width, int height, int codec, int allowHardware, out IntPtr decoder, out int hardware);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DestroyCall(IntPtr instance);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int EncodeCall(IntPtr encoder, IntPtr pixels, int stride, long timestamp, long duration, int bitrate, IntPtr output, int capacity, out int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int EncodeCaptureCall(IntPtr encoder, IntPtr capture, long timestamp, long duration, int bitrate, IntPtr output, int capacity, out int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int EncoderCreateCall(int width, int height, int bitrate, int allowHardware, out IntPtr encoder, out int hardware);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int EncoderCreateCodecCall(int width, int height, int bitrate, int codec, int allowHardware, out IntPtr encoder, out int hardware);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr ErrorCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PresentBgraCall(IntPtr presenter, IntPtr pixels, int stride, int sourceWidth, int sourceHeight, int width, int height, ref NativeRectangle image, ref NativeRectangle viewport);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PresentCall(IntPtr presenter, IntPtr surface, int width, int height, ref NativeRectangle image, ref NativeRectangle viewport);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PresenterCreateBgraCall(IntPtr window, out IntPtr presenter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PresenterCreateCall(IntPtr surface, IntPtr window, out IntPtr presenter);
    internal static bool Available { get { return loaded.Value; } }

    /// <summary>
    /// Returns false only when loading fails with native error 126 or 127. Any other failure
    /// propagates, including a missing resource, a hash mismatch, a mutex timeout or a missing
    /// export. A missing export leaves the delegates bound before it assigned.
    /// </summary>
    private static bool Load()
    {
        try { library = EmbeddedNativeLibrary.Load("Remoto.Video"); }
        catch (Win32Exception ex)
        {
            // Only these two codes are treated as the library being unavailable. Any other load
            // error goes to the caller, and Lazy repeats it on every later read of Available.
            if (ex.NativeErrorCode != 126 && ex.NativeErrorCode != 127) throw;
            Trace.TraceWarning("Windows video services are unavailable: " + ex.NativeErrorCode);
            return false;
        }
        // The error export is bound first because Check and Supported call it to get the native
        // message.
        error = library.Export<ErrorCall>("ad_video_error");
        EncoderCreate = library.Export<EncoderCreateCall>("ad_encoder_create_auto");
        EncoderCreateCodec = library.Export<EncoderCreateCodecCall>("ad_encoder_create_codec");
        EncoderDestroy = library.Export<DestroyCall>("ad_encoder_destroy");
        Encode = library.Export<EncodeCall>("ad_encoder_encode");
        DecoderCreate = library.Export<DecoderCreateCall>("ad_decoder_create");
        DecoderCreateCodec = library.Export<DecoderCreateCodecCall>("ad_decoder_create_codec");
        DecoderDestroy = library.Export<DestroyCall>("ad_decoder_destroy");
        Decode = library.Export<DecodeCall>("ad_decoder_decode");
        CaptureCreate = library.Export<CaptureCreateCall>("ad_capture_create");
        CaptureDestroy = library.Export<DestroyCall>("ad_capture_destroy");
        CaptureRead = library.Export<CaptureReadCall>("ad_capture_read");
        // The acquire binding uses the timed export, which also reports how long the call waited.
        CaptureAcquire = library.Export<CaptureAcquireWaitCall>("ad_capture_acquire_timed");
        CaptureCursorEmbedded = library.Export<CaptureAcquireCall>("ad_capture_cursor_embedded");
        CaptureDirtyRects = library.Export<CaptureDirtyRectsCall>("ad_capture_dirty_rects");
        CaptureReadback = library.Export<CaptureReadCall>("ad_capture_readback");
        CaptureReadbackRect = library.Export<CaptureReadRectCall>("ad_capture_readback_rect");
        CaptureEncoderCreate = library.Export<CaptureEncoderCreateCall>("ad_capture_encoder_create");
        CaptureEncoderCreateCodec = library.Export<CaptureEncoderCreateCodecCall>("ad_capture_encoder_create_codec");
        EncodeCapture = library.Export<EncodeCaptureCall>("ad_encoder_encode_capture");
        DecodeSurface = library.Export<DecodeSurfaceCall>("ad_decoder_decode_surface");
        SurfaceDestroy = library.Export<DestroyCall>("ad_surface_destroy");
        PresenterCreate = library.Export<PresenterCreateCall>("ad_presenter_create");
        PresenterCreateBgra = library.Export<PresenterCreateBgraCall>("ad_presenter_create_bgra");
        Present = library.Export<PresentCall>("ad_presenter_present");
        PresentBgra = library.Export<PresentBgraCall>("ad_presenter_present_bgra");
        PresenterDestroy = library.Export<DestroyCall>("ad_presenter_destroy");
        return true;
    }
    /// <summary>
    /// Zero and positive statuses pass through, so callers can tell success apart from non-error
    /// states such as "no frame" or the capture states 1 and 2.
    /// </summary>
    internal static void Check(int result)
    {
        // This single status is mapped to OutOfMemoryException. Any other negative value becomes a
        // VideoException carrying the native error text.
        if (result == unchecked((int)0x8007000E)) throw new OutOfMemoryException("Video processing ran out of memory.");
        if (result < 0) throw new VideoException(Marshal.PtrToStringUni(error()), result);
    }
    /// <summary>
    /// Used for creation calls. Only zero counts as success, so a positive status also returns
    /// false after logging.
    /// </summary>
    internal static bool Supported(int result)
    {
        if (result == 0) return true;
        // Out-of-memory is not treated as "unsupported": Check throws for it here instead of
        // falling back.
        if (result == unchecked((int)0x8007000E)) Check(result);
        Trace.TraceWarning("Video capability unavailable: " + Marshal.PtrToStringUni(error()) + " (0x" + result.ToString("X8") + ").");
        return false;
    }
}

/// <summary>Owns native video encoder resources for one transmit stream.</summary>
internal sealed class VideoEncoder : IDisposable
{
    private IntPtr instance;
    /// <summary>
    /// The encoder writes the payload HeaderSize bytes into this buffer, leaving room for the
    /// caller to put a header in front without copying. The buffer is reused, so its contents are
    /// valid only until the next Encode.
    /// </summary>
    internal readonly byte[] PacketBuffer = new byte[Transport.FrameLimit + DesktopUpdate.HeaderSize];
    /// <summary>
    /// Timestamps are Elapsed.Ticks in 100-nanosecond units. The interval in milliseconds is scaled
    /// by 10000 to match, so 33 ms becomes 330000.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    internal bool Hardware { get; private set; }
    internal bool CaptureLinked { get; private set; }
    internal VideoCodec Codec { get; private set; }
    internal int EncodedLength { get; private set; }
    internal static VideoEncoder TryCreate(Size size, int bitrate, bool hardware = true, VideoCodec codec = VideoCodec.H264)
    {
        // Odd dimensions are rejected before any native call. For example, 1365x768 returns null,
        // as does an unavailable library.
        if ((size.Width & 1) != 0 || (size.Height & 1) != 0 || !VideoNative.Available) return null;
        IntPtr encoder; int hardwareEnabled;
        // The hardware flag asks for hardware encoding, and hardwareEnabled reports what the
        // native side actually chose.
        if (!VideoNative.Supported(VideoNative.EncoderCreateCodec(size.Width, size.Height, bitrate, (int)codec, hardware ? 1 : 0, out encoder, out hardwareEnabled))) return null;
        return new VideoEncoder { instance = encoder, Hardware = hardwareEnabled != 0, Codec = codec };
    }
    internal static VideoEncoder TryCreate(GpuCapture capture, Size size, int bitrate, VideoCodec codec = VideoCodec.H264)
    {
        if ((size.Width & 1) != 0 || (size.Height & 1) != 0) return null;
        IntPtr encoder;
        if (!VideoNative.Supported(VideoNative.CaptureEncoderCreateCodec(capture.Handle, size.Width, size.Height, bitrate, (int)codec, out encoder))) return null;
        // A capture-linked encoder is always marked as hardware and encodes frames straight from
        // the capture.
        return new VideoEncoder { instance = encoder, Hardware = true, CaptureLinked = true, Codec = codec };
    }
    internal int Encode(Bitmap frame, int bitrate, int interval)
    {
        Rectangle bounds = new Rectangle(Point.Empty, frame.Size);
        // Locking as Format32bppRgb gives the native encoder four bytes per pixel regardless of
        // the bitmap's own format. GDI+ converts if needed.
        System.Drawing.Imaging.BitmapData data = frame.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        // The buffer is pinned only for the native call, so the native side must not keep the
        // address once Encode returns.
        GCHandle output = GCHandle.Alloc(PacketBuffer, GCHandleType.Pinned);
        int length;
        try
        {
            IntPtr payload = IntPtr.Add(output.AddrOfPinnedObject(), DesktopUpdate.HeaderSize);
            // Capacity is FrameLimit rather than the whole buffer because the payload starts after
            // the header bytes.
            VideoNative.Check(VideoNative.Encode(instance, data.Scan0, data.Stride, clock.Elapsed.Ticks, (long)interval * 10000, bitrate, payload, Transport.FrameLimit, out length));
        }
        finally { output.Free(); frame.UnlockBits(data); }
        return ValidateLength(length);
    }
    internal int Encode(GpuCapture capture, int bitrate, int interval)
    {
        GCHandle output = GCHandle.Alloc(PacketBuffer, GCHandleType.Pinned);
        int length;
        try
        {
            IntPtr payload = IntPtr.Add(output.AddrOfPinnedObject(), DesktopUpdate.HeaderSize);
            VideoNative.Check(VideoNative.EncodeCapture(instance, capture.Handle, clock.Elapsed.Ticks, (long)interval * 10000, bitrate, payload, Transport.FrameLimit, out length));
        }
        finally { output.Free(); }
        return ValidateLength(length);
    }
    private int ValidateLength(int length)
    {
        // Zero or anything above FrameLimit throws. A valid length is stored in EncodedLength for
        // later reads.
        if (length < 1 || length > Transport.FrameLimit) throw new InvalidDataException("Invalid encoded frame length.");
        EncodedLength = length;
        return length;
    }
    /// <summary>
    /// Clearing the handle makes repeated Dispose calls harmless.
    /// </summary>
    public void Dispose() { if (instance != IntPtr.Zero) { VideoNative.EncoderDestroy(instance); instance = IntPtr.Zero; } }
}

/// <summary>Pool of identically sized BGRA bitmaps reused by the decoder.</summary>
internal sealed class BitmapPool : IDisposable
{
    /// <summary>
    /// At most three bitmaps are kept; returned extras are disposed.
    /// </summary>
    private const int MaxRetained = 3;
    private readonly object gate = new object();
    private readonly System.Collections.Generic.Stack<Bitmap> free = new System.Collections.Generic.Stack<Bitmap>(MaxRetained);
    private Size currentSize;
    private bool disposed;
    internal Bitmap Rent(Size size)
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException("BitmapPool");
            // A size change disposes every pooled bitmap, so the pool only ever holds bitmaps of
            // currentSize.
            if (currentSize != size) { ClearLocked(); currentSize = size; }
            if (free.Count > 0) return free.Pop();
        }
        // A new bitmap is allocated outside the lock when the pool is empty. It is not counted
        // against MaxRetained until it is returned.
        return new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
    }
    internal void Return(Bitmap bitmap)
    {
        if (bitmap == null) return;
        lock (gate)
        {
            // A bitmap is kept only if the pool is open, the size and format match, and there is
            // room. Bitmaps rented before a size change are disposed on return.
            if (!disposed && bitmap.Size == currentSize && bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppRgb && free.Count < MaxRetained) { free.Push(bitmap); return; }
        }
        bitmap.Dispose();
    }
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", ExactSpelling = true)]
    private static extern void CopyMemory(IntPtr destination, IntPtr source, UIntPtr length);
    /// <summary>
    /// Copies 32-bit pixels between two bitmaps of equal size. The source is locked before the
    /// destination and unlocked after it.
    /// </summary>
    internal static void CopyPixels(Bitmap source, Bitmap destination)
    {
        if (source.Size != destination.Size) throw new ArgumentException("Bitmap sizes must match.");
        Rectangle bounds = new Rectangle(Point.Empty, source.Size);
        System.Drawing.Imaging.BitmapData from = source.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            System.Drawing.Imaging.BitmapData into = destination.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                int rowBytes = source.Width * 4;
                // When both strides equal the packed row width, a single copy moves the whole
                // image. For example, width 100 gives 400-byte rows, so 400 times the height is
                // copied at once. Otherwise the copy goes row by row, each row starting at its own
                // stride.
                if (from.Stride == into.Stride && from.Stride == rowBytes)
                    CopyMemory(into.Scan0, from.Scan0, new UIntPtr((ulong)rowBytes * (ulong)source.Height));
                else for (int y = 0; y < source.Height; y++)
                    CopyMemory(IntPtr.Add(into.Scan0, y * into.Stride), IntPtr.Add(from.Scan0, y * from.Stride), (UIntPtr)(uint)rowBytes);
            }
            finally { destination.UnlockBits(into); }
        }
        finally { source.UnlockBits(from); }
    }
    /// <summary>
    /// The caller must already hold gate.
    /// </summary>
    private void ClearLocked() { while (free.Count > 0) free.Pop().Dispose(); }
    public void Dispose() { lock (gate) { disposed = true; ClearLocked(); } }
}

/// <summary>Owns native video decoder resources for one receive stream.</summary>
internal sealed class VideoDecoder : IDisposable
{
    private IntPtr instance;
    /// <summary>
    /// A single bitmap is reused by every Read, so each call overwrites the pixels of the bitmap
    /// returned by the previous call.
    /// </summary>
    private Bitmap frame;
    /// <summary>
    /// The pool supplies bitmaps for the software path of ReadFrame, so frames returned there don't
    /// overwrite each other.
    /// </summary>
    private readonly BitmapPool pool = new BitmapPool();
    internal bool Hardware { get; private set; }
    internal VideoCodec Codec { get; private set; }
    internal Size Size { get; private set; }

    internal static VideoDecoder TryCreate(Size size, bool hardware, VideoCodec codec = VideoCodec.H264)
    {
        if (!VideoNative.Available) return null;
        IntPtr decoder; int hardwareEnabled;
        if (!VideoNative.Supported(VideoNative.DecoderCreateCodec(size.Width, size.Height, (int)codec, hardware ? 1 : 0, out decoder, out hardwareEnabled))) return null;
        return new VideoDecoder { instance = decoder, Hardware = hardwareEnabled != 0, Codec = codec, Size = size };
    }
    /// <summary>
    /// Probes with a small 160x96 software decoder and disposes it at once. using skips Dispose
    /// when TryCreate returned null.
    /// </summary>
    internal static bool IsSupported()
    {
        using (VideoDecoder decoder = TryCreate(new Size(160, 96), false, VideoCodec.H264)) return decoder != null;
    }
    internal static bool IsHevcSupported()
    {
        // HEVC counts as supported only if the decoder actually got hardware, even when creation
        // succeeded.
        using (VideoDecoder decoder = TryCreate(new Size(160, 96), true, VideoCodec.Hevc)) return decoder != null && decoder.Hardware;
    }
    internal Bitmap Read(byte[] encoded)
    {
        if (frame == null) frame = new Bitmap(Size.Width, Size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        // Returns null when the decoder produced no picture for this packet, which is a positive
        // status.
        if (!DecodeInto(encoded, frame)) return null;
        return frame;
    }
    /// <summary>
    /// Check throws on a negative status. A positive one returns false, and only zero means the
    /// target holds a new frame.
    /// </summary>
    private bool DecodeInto(byte[] encoded, Bitmap target)
    {
        System.Drawing.Imaging.BitmapData data = target.LockBits(new Rectangle(Point.Empty, Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        int result;
        try { result = VideoNative.Decode(instance, encoded, encoded.Length, data.Scan0, data.Stride); VideoNative.Check(result); }
        finally { target.UnlockBits(data); }
        return result == 0;
    }
    /// <summary>
    /// Without hardware, the frame is decoded into a pooled bitmap, and pool.Return is passed to
    /// DecodedVideoFrame with it. With hardware, the native surface and device are wrapped instead.
    /// Both paths return null when no picture was produced.
    /// </summary>
    internal DecodedVideoFrame ReadFrame(byte[] encoded)
    {
        if (!Hardware)
        {
            Bitmap decoded = pool.Rent(Size);
            try
            {
                // If no picture was decoded, or decoding threw, the bitmap goes back to the pool
                // instead of being lost.
                if (!DecodeInto(encoded, decoded)) { pool.Return(decoded); return null; }
                return new DecodedVideoFrame(decoded, pool.Return);
            }
            catch { pool.Return(decoded); throw; }
        }
        IntPtr surface, device;
        int result = VideoNative.DecodeSurface(instance, encoded, encoded.Length, out surface, out device);
        VideoNative.Check(result);
        if (result != 0) return null;
        return new DecodedVideoFrame(surface, device, Size);
    }
    /// <summary>
    /// Disposal frees the native decoder, the reused Read bitmap and the pool. Each step is
    /// guarded, so calling it twice is harmless.
    /// </summary>
    public void Dispose() { if (instance != IntPtr.Zero) { VideoNative.DecoderDestroy(instance); instance = IntPtr.Zero; } if (frame != null) { frame.Dispose(); frame = null; } pool.Dispose(); }
}

/// <summary>Desktop duplication capture owned by the native video library.</summary>
internal sealed class GpuCapture : IDisposable
{
    /// <summary>
    /// Up to 64 dirty rectangles are read into one array that is reused on every call.
    /// </summary>
    private const int MaxDirtyRects = 64;
    private IntPtr instance;
    private readonly VideoNative.NativeRectangle[] nativeDirty = new VideoNative.NativeRectangle[MaxDirtyRects];
    /// <summary>
    /// After Dispose, every call that goes through Handle throws ObjectDisposedException instead of
    /// passing a zero pointer to native code.
    /// </summary>
    internal IntPtr Handle { get { if (instance == IntPtr.Zero) throw new ObjectDisposedException("GpuCapture"); return instance; } }
    internal Size Size { get; private set; }
    internal bool CursorEmbedded { get { return VideoNative.CaptureCursorEmbedded(Handle) != 0; } }
    internal static GpuCapture TryCreate(Display display)
    {
        if (!VideoNative.Available) return null;
        IntPtr capture; int width, height;
        if (!VideoNative.Supported(VideoNative.CaptureCreate(display.Device, out capture, out width, out height))) return null;
        // If the native capture size differs from the display bounds, the new capture is destroyed
        // and null is returned, so Size always matches the display.
        if (new Size(width, height) != display.Bounds.Size) { VideoNative.CaptureDestroy(capture); Trace.TraceWarning("Display dimensions changed while initializing desktop duplication."); return null; }
        return new GpuCapture { instance = capture, Size = display.Bounds.Size };
    }
    /// <summary>
    /// Polls without waiting. It returns false unless a new frame was captured, in which case the
    /// whole desktop is copied into frame.
    /// </summary>
    internal bool Read(Bitmap frame)
    {
        double waitMilliseconds;
        if (Acquire(0, out waitMilliseconds) != CaptureResult.Captured) return false;
        Readback(frame);
        return true;
    }
    internal CaptureResult Acquire(int timeout, out double waitMilliseconds)
    {
        // A negative timeout is clamped to zero. Statuses 0 to 2 are cast straight to
        // CaptureResult, so the enum values must match the native statuses.
        int result = VideoNative.CaptureAcquire(Handle, Math.Max(0, timeout), out waitMilliseconds);
        VideoNative.Check(result);
        if (result > 2) throw new InvalidDataException("Invalid desktop capture state.");
        return (CaptureResult)result;
    }
    internal bool TryGetDirtyRects(System.Collections.Generic.List<Rectangle> output)
    {
        // The list is cleared first, so a false result always leaves it empty.
        output.Clear();
        int count;
        int result = VideoNative.CaptureDirtyRects(Handle, nativeDirty, nativeDirty.Length, out count);
        VideoNative.Check(result);
        // A nonzero status, or a count of zero, means no rectangle list is available for this
        // frame.
        if (result != 0 || count <= 0) return false;
        for (int i = 0; i < count; i++)
        {
            VideoNative.NativeRectangle r = nativeDirty[i];
            output.Add(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
        }
        return true;
    }
    internal VideoEncoder TryCreateEncoder(Size size, int bitrate, VideoCodec codec = VideoCodec.H264)
    {
        return VideoEncoder.TryCreate(this, size, bitrate, codec);
    }
    internal void Readback(Bitmap frame)
    {
        if (frame.Size != Size) throw new ArgumentException("The capture bitmap must match the desktop dimensions.", "frame");
        System.Drawing.Imaging.BitmapData data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try { VideoNative.Check(VideoNative.CaptureReadback(Handle, data.Scan0, data.Stride)); }
        finally { frame.UnlockBits(data); }
    }
    internal void ReadbackRect(Rectangle area, Bitmap frame)
    {
        if (frame.Size != Size) throw new ArgumentException("The capture bitmap must match the desktop dimensions.", "frame");
        System.Drawing.Imaging.BitmapData data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try { VideoNative.Check(VideoNative.CaptureReadbackRect(Handle, area.X, area.Y, area.Width, area.Height, data.Scan0, data.Stride)); }
        finally { frame.UnlockBits(data); }
    }
    /// <summary>
    /// The buffer covers the whole desktop, with a row stride of Width*4 bytes. For example,
    /// 1920x1080 needs at least 2,073,600 ints and uses a 7680-byte stride.
    /// </summary>
    internal void ReadbackRect(Rectangle area, int[] pixels)
    {
        if (pixels.Length < Size.Width * Size.Height) throw new ArgumentException("Pixel buffer is too small.", "pixels");
        GCHandle pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { VideoNative.Check(VideoNative.CaptureReadbackRect(Handle, area.X, area.Y, area.Width, area.Height, pinned.AddrOfPinnedObject(), Size.Width * 4)); }
        finally { pinned.Free(); }
    }
    /// <summary>
    /// Clearing the handle makes later Dispose calls harmless, and later Handle reads throw.
    /// </summary>
    public void Dispose() { if (instance != IntPtr.Zero) { VideoNative.CaptureDestroy(instance); instance = IntPtr.Zero; } }
}
