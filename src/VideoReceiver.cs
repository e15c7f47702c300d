using System;
using System.Drawing;

/// <summary>
/// Owns at most one decoder, keyed by desktop size and codec; any change in either disposes it and
/// builds a new one before the frame is read.
/// </summary>
sealed class VideoReceiver : IDisposable
{
    VideoDecoder decoder;

    internal bool Hardware => decoder != null && decoder.Hardware;

    /// <summary>
    /// With no decoder yet this reports H.264, the default a caller gets when it passes no codec.
    /// </summary>
    internal VideoCodec Codec => decoder == null ? VideoCodec.H264 : decoder.Codec;

    internal Bitmap Read(DesktopUpdate update, VideoCodec codec = VideoCodec.H264)
    {
        return ReadCore(update, codec, d => d.Read(update.Image));
    }

    // The presenter path: on the hardware decoder this yields a retained D3D surface (fastest to
    // draw), elsewhere a CPU bitmap. The caller disposes the frame once presented.
    internal DecodedVideoFrame ReadFrame(DesktopUpdate update, VideoCodec codec = VideoCodec.H264)
    {
        return ReadCore(update, codec, d => d.ReadFrame(update.Image));
    }

    /// <summary>
    /// The decoder is only replaced when size or codec changed, so a steady stream reuses one
    /// decoder across frames.
    /// </summary>
    T ReadCore<T>(DesktopUpdate update, VideoCodec codec, Func<VideoDecoder, T> read)
    {
        bool created = decoder == null || decoder.Size != update.Desktop || decoder.Codec != codec;
        if (created)
        {
            // The old decoder is released before its replacement is created, so two never hold
            // resources at once.
            Dispose();
            decoder = VideoDecoder.TryCreate(update.Desktop, hardware: true, codec: codec);
            if (decoder == null)
            {
                throw new VideoException(
                    "No compatible " + (codec == VideoCodec.Hevc ? "HEVC" : "H.264") + " decoder", -1072868846);
            }
        }
        try
        {
            return read(decoder);
        }
        catch (VideoException exception)
        {
            // GPU decode can fail on a timed-out device or an unsupported picture; never let
            // a remote driver take the viewer offline. A freshly created hardware H.264
            // decoder falls back to CPU H.264; every other failure is passed on.
            if (!created || !decoder.Hardware || codec != VideoCodec.H264)
            {
                throw;
            }
            System.Diagnostics.Trace.TraceWarning(
                "Hardware decoding is unavailable; using CPU: " + exception.Message);
            // The failed hardware decoder is released before the CPU one is built.
            Dispose();
            decoder = VideoDecoder.TryCreate(update.Desktop, hardware: false, codec: VideoCodec.H264);
            if (decoder == null)
            {
                // A bare throw rethrows the original hardware failure, not a new error about the
                // missing CPU decoder.
                throw;
            }
            // The same frame is read again by the CPU decoder, so this update is not lost; a
            // failure here propagates.
            return read(decoder);
        }
    }

    public void Dispose()
    {
        if (decoder != null)
        {
            decoder.Dispose();
            decoder = null;
        }
    }
}

// One decoded, presentable desktop state — either still on the GPU (hardware) or already a
// 32-bit bitmap (software). Keeps the D3D surface alive while the GPU presenter draws it
// asynchronously. Dispose releases the surface; repaints can run cross-thread, so the pair is
// mutually exclusive via `Sync` — the presenter holds it across its whole blit.
sealed class DecodedVideoFrame : IDisposable
{
    readonly Action<Bitmap> recycle;
    internal readonly object Sync = new object();

    internal IntPtr Surface { get; private set; }
    internal IntPtr Device { get; private set; }
    internal Bitmap Bitmap { get; private set; }
    internal Size Size { get; private set; }

    internal bool Hardware => Surface != IntPtr.Zero;

    internal DecodedVideoFrame(IntPtr surface, IntPtr device, Size size)
    {
        Surface = surface;
        Device = device;
        Size = size;
    }

    internal DecodedVideoFrame(Bitmap bitmap, Action<Bitmap> recycle = null)
    {
        Bitmap = bitmap;
        Size = bitmap.Size;
        this.recycle = recycle;
    }

    /// <summary>
    /// Safe to call twice: each resource is cleared after release, so a second call finds nothing
    /// to free.
    /// </summary>
    public void Dispose()
    {
        // Taking Sync waits for any Present in progress, so the surface is never destroyed
        // mid-blit.
        lock (Sync)
        {
            if (Surface != IntPtr.Zero)
            {
                VideoNative.SurfaceDestroy(Surface);
                Surface = IntPtr.Zero;
            }
            if (Bitmap != null)
            {
                Bitmap bitmap = Bitmap; Bitmap = null;
                // CPU-decoded bitmaps return to the decoder's pool for reuse (60 Hz video
                // otherwise allocates and discards a multi-megabyte bitmap every frame).
                if (recycle != null) { recycle(bitmap); } else { bitmap.Dispose(); }
            }
        }
    }
}

// GPU presenter: owns a native swap chain bound to one window and draws decoded frames.
// Recreated when the frame carries a different D3D device or the window changes.
sealed class VideoPresenter : IDisposable
{
    IntPtr instance;
    IntPtr device;
    IntPtr window;
    // CPU frames are handed over as 32-bit BGRA pixels; switching modes recreates the swap chain.
    bool bgraMode;

    // Draws the frame; returns false when there is nothing to show. Throws VideoException on a
    // lost or failed GPU device.
    internal bool Present(DecodedVideoFrame frame, IntPtr target, Size clientSize,
        Rectangle imageBounds, Rectangle viewport)
    {
        if (clientSize.Width <= 0 || clientSize.Height <= 0
            || imageBounds.IsEmpty || viewport.IsEmpty)
        {
            return false;
        }
        lock (frame.Sync)
        {
            if (frame.Hardware)
            {
                if (frame.Surface == IntPtr.Zero)
                {
                    throw new ObjectDisposedException("DecodedVideoFrame");
                }
                // A hardware frame needs a presenter built from its own device; a switch from BGRA
                // mode, a new device or a new window forces a rebuild.
                if (instance == IntPtr.Zero || bgraMode || frame.Device != device || target != window)
                {
                    Dispose();
                    VideoNative.Check(VideoNative.PresenterCreate(frame.Surface, target, out instance));
                    device = frame.Device;
                    window = target;
                    bgraMode = false;
                }
                VideoNative.NativeRectangle source = new VideoNative.NativeRectangle(imageBounds);
                VideoNative.NativeRectangle destination = new VideoNative.NativeRectangle(viewport);
                int hr = VideoNative.Present(instance, frame.Surface, clientSize.Width, clientSize.Height,
                    ref source, ref destination);
                VideoNative.Check(hr);
                // Check throws on failure, so a false return here means a non-zero success code.
                return hr == 0;
            }
            // CPU frame: upload the bitmap as a texture (32-bit pixels are BGRA byte order).
            Bitmap bitmap = frame.Bitmap;
            if (bitmap == null)
            {
                throw new ObjectDisposedException("DecodedVideoFrame");
            }
            // BGRA presenters are not tied to a device, so a missing instance, a presenter left in
            // hardware mode or a new window rebuilds.
            if (instance == IntPtr.Zero || !bgraMode || target != window)
            {
                Dispose();
                VideoNative.Check(VideoNative.PresenterCreateBgra(target, out instance));
                device = IntPtr.Zero;
                window = target;
                bgraMode = true;
            }
            // Locked as 32bpp RGB so the native side receives 4 bytes per pixel; the stride is
            // passed on, since rows may be padded.
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
                new Rectangle(Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                VideoNative.NativeRectangle source = new VideoNative.NativeRectangle(imageBounds);
                VideoNative.NativeRectangle destination = new VideoNative.NativeRectangle(viewport);
                int hr = VideoNative.PresentBgra(instance, data.Scan0, data.Stride, bitmap.Width, bitmap.Height,
                    clientSize.Width, clientSize.Height, ref source, ref destination);
                VideoNative.Check(hr);
                return hr == 0;
            }
            finally
            {
                // Unlocked in finally so a throwing Check leaves the bitmap usable for recycling.
                bitmap.UnlockBits(data);
            }
        }
    }

    public void Dispose()
    {
        if (instance != IntPtr.Zero)
        {
            VideoNative.PresenterDestroy(instance);
            instance = IntPtr.Zero;
        }
        // Clearing device and window makes the next Present always recreate.
        device = window = IntPtr.Zero;
        bgraMode = false;
    }
}
