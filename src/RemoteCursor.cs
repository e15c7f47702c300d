/*
 * Carries the remote mouse cursor from a captured desktop to a viewer as compact packets. On the
 * sending side, CursorCapture reads the system cursor and encodes its shape to PNG. It keeps a
 * most-recent-first cache of up to 32 shapes and writes a RemoteCursor packet only when something
 * changed. On the receiving side, RemoteCursor.Read parses and validates a packet, and
 * ReceivedCursorState.Accept fills in a missing shape from the previous packet or a numbered slot.
 * CursorView.Apply then shows the shape either as the local Windows cursor or as a scaled,
 * click-through overlay. Slot numbers must stay in step at both ends: in cached format a slot's
 * PNG is sent once, and later packets refer to it by number alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// One cursor packet: revision, position relative to the selected display, hotspot, flags, an
/// optional slot number and an optional PNG shape. UnreliablePosition is never serialized; Accept
/// reads it.
/// </summary>
sealed class RemoteCursor
{
    /// <summary>
    /// Largest accepted width or height of a shape, in pixels; a hotspot must be strictly below it.
    /// </summary>
    internal const int MaximumSize = 256;
    /// <summary>
    /// Cap on the PNG body, checked both before it is read from the stream and when its size is
    /// parsed.
    /// </summary>
    internal const int MaximumPngBytes = 256 * 1024;
    /// <summary>
    /// Slot numbers run from 1 to this value; 0 means the packet uses no slot.
    /// </summary>
    internal const int MaxShapeSlots = 32;
    internal int Revision, X, Y, HotX, HotY;
    internal ushort ShapeId;
    internal bool Visible, Embedded, UnreliablePosition;
    internal byte[] Png;

    /// <summary>
    /// Byte layout: tag, flags (bit 0 visible, bit 1 has PNG, bit 2 embedded), Revision at 2, X at
    /// 6, Y at 10, HotX at 14, HotY at 16, then the ShapeId at 18 in cached format only, then a
    /// 4-byte PNG length and the PNG itself. Integers are in BitConverter's host byte order. A
    /// 100-byte PNG gives 122 bytes, or 124 in cached format.
    /// </summary>
    internal void Write(Stream stream, bool useCachedFormat = false)
    {
        // Validation runs before any bytes are built, so an out-of-range cursor throws instead of
        // being written.
        Validate();
        int length = Png == null ? 0 : Png.Length;
        int head = useCachedFormat ? 24 : 22;
        byte[] bytes = new byte[head + length]; bytes[0] = useCachedFormat ? Transport.CursorCached : Transport.Cursor;
        bytes[1] = (byte)((Visible ? 1 : 0) | (Png != null ? 2 : 0) | (Embedded ? 4 : 0));
        Buffer.BlockCopy(BitConverter.GetBytes(Revision), 0, bytes, 2, 4); Buffer.BlockCopy(BitConverter.GetBytes(X), 0, bytes, 6, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Y), 0, bytes, 10, 4); Buffer.BlockCopy(BitConverter.GetBytes((ushort)HotX), 0, bytes, 14, 2);
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)HotY), 0, bytes, 16, 2);
        int lengthOffset=18; if(useCachedFormat){Buffer.BlockCopy(BitConverter.GetBytes(ShapeId),0,bytes,18,2);lengthOffset=20;}
        Buffer.BlockCopy(BitConverter.GetBytes(length), 0, bytes, lengthOffset, 4);
        if (Png != null) Buffer.BlockCopy(Png, 0, bytes, head, length);
        // The whole packet goes out in one Write call, so a failed write emits no separate header.
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Reads from the flags byte onward, so every offset is one less than in Write; the tag byte is
    /// not read here.
    /// </summary>
    internal static RemoteCursor Read(Stream stream, bool cachedFormat=false)
    {
        byte[] header = Transport.Read(stream, cachedFormat ? 23 : 21);
        byte flags = header[0];
        ushort shapeId = cachedFormat ? BitConverter.ToUInt16(header, 17) : (ushort)0;
        int length = BitConverter.ToInt32(header, cachedFormat ? 19 : 17);
        // Rejects unknown flag bits, slots above 32 and out-of-range lengths before the body is
        // read. The has-PNG bit must agree with the length: bit set with length 0, or clear with
        // length 5, both throw.
        if ((flags & ~7) != 0 || shapeId > MaxShapeSlots || length < 0 || length > MaximumPngBytes || (((flags & 2) == 0) == (length != 0)))
            throw new InvalidDataException("Invalid remote cursor packet.");
        RemoteCursor cursor = new RemoteCursor
        {
            Revision = BitConverter.ToInt32(header, 1), X = BitConverter.ToInt32(header, 5), Y = BitConverter.ToInt32(header, 9),
            HotX = BitConverter.ToUInt16(header, 13), HotY = BitConverter.ToUInt16(header, 15), ShapeId=shapeId,
            Visible = (flags & 1) != 0, Embedded=(flags&4)!=0,
            Png = length == 0 ? null : Transport.Read(stream, length)
        };
        // Checks coordinates and, when a PNG came with the packet, its header and that the hotspot
        // falls inside it.
        cursor.Validate();
        return cursor;
    }

    /// <summary>
    /// X and Y must lie in 0..65535 and the hotspot below 256. With a PNG, the hotspot must also
    /// fit the image: a 32×32 shape with HotX 32 is rejected.
    /// </summary>
    private void Validate()
    {
        if (Revision < 1 || X < 0 || X > 65535 || Y < 0 || Y > 65535 || HotX < 0 || HotX >= MaximumSize || HotY < 0 || HotY >= MaximumSize || ShapeId>MaxShapeSlots)
            throw new InvalidDataException("Invalid remote cursor coordinates.");
        if (Png == null) return;
        Size size = PngSize(Png);
        if (HotX >= size.Width || HotY >= size.Height) throw new InvalidDataException("Invalid remote cursor hotspot.");
    }

    /// <summary>
    /// Reads the size from the PNG header without decoding the image. It checks the 8-byte PNG
    /// signature and an IHDR chunk header of length 13. Width and height are big-endian at bytes
    /// 16–23, so 0,0,0,32 gives 32. The 33-byte minimum is signature, chunk length, chunk type, 13
    /// data bytes and a 4-byte CRC.
    /// </summary>
    internal static Size PngSize(byte[] bytes)
    {
        byte[] prefix = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
        if (bytes.Length < 33 || bytes.Length > MaximumPngBytes)
            throw new InvalidDataException("Invalid remote cursor PNG size.");
        for (int i = 0; i < prefix.Length; i++) if (bytes[i] != prefix[i]) throw new InvalidDataException("Invalid remote cursor PNG header.");
        int width = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
        int height = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
        if (width < 1 || width > MaximumSize || height < 1 || height > MaximumSize)
            throw new InvalidDataException("Remote cursor exceeds 256 pixels.");
        return new Size(width, height);
    }

    /// <summary>
    /// Decodes with GDI+ data validation and rejects any result that is not PNG or whose size
    /// differs from the header. It returns a copy, so the MemoryStream can be disposed while the
    /// bitmap lives on.
    /// </summary>
    internal Bitmap DecodeShape()
    {
        if (Png == null) throw new InvalidOperationException("This cursor packet has no shape.");
        Size expected = PngSize(Png);
        using (MemoryStream stream=new MemoryStream(Png, false))
        using (Image loaded=Image.FromStream(stream,true,true))
        {
            if (loaded.RawFormat.Guid != ImageFormat.Png.Guid || loaded.Size != expected) throw new InvalidDataException("Invalid remote cursor image.");
            return new Bitmap(loaded);
        }
    }
}

/// <summary>
/// Receiver-side memory: the last accepted packet and the PNG packet that last defined each slot.
/// </summary>
sealed class ReceivedCursorState
{
    /// <summary>
    /// Indexed directly by ShapeId, so it has 33 entries and entry 0 stays unused.
    /// </summary>
    readonly RemoteCursor[] definitions = new RemoteCursor[RemoteCursor.MaxShapeSlots + 1];

    internal RemoteCursor Latest { get; private set; }

    /// <summary>
    /// Returns false only when it drops a position-only update, and throws on inconsistent packets.
    /// On success the update carries the shape it refers to in its Png field and becomes Latest.
    /// </summary>
    internal bool Accept(RemoteCursor update)
    {
        RemoteCursor shape=null;
        if(update.UnreliablePosition)
        {
            // A position-only update must carry no PNG and match Latest in revision, slot,
            // visibility, embedding and hotspot. One arriving after a shape or revision change is
            // dropped instead of applied.
            if(Latest==null||update.Png!=null||update.Revision!=Latest.Revision||update.ShapeId!=Latest.ShapeId||update.Visible!=Latest.Visible||update.Embedded!=Latest.Embedded||update.HotX!=Latest.HotX||update.HotY!=Latest.HotY)return false;
            shape=Latest;
        }
        else if(update.ShapeId!=0)
        {
            // A packet with both a slot and a PNG redefines that slot; a slot packet without a PNG
            // reuses the stored one. A slot never defined throws.
            if(update.Png!=null)definitions[update.ShapeId]=update;
            shape=definitions[update.ShapeId]; if(shape==null)throw new InvalidDataException("Unknown cached cursor shape.");
        }
        else if(update.Png==null) shape=Latest;
        if(shape!=null&&shape.Png!=null)
        {
            // A packet that borrows a shape must keep that shape's hotspot. Latest may have no PNG
            // (an invisible cursor), in which case nothing is borrowed.
            if(shape.HotX!=update.HotX||shape.HotY!=update.HotY)throw new InvalidDataException("Cursor packet changed its shape hotspot.");
            update.Png=shape.Png;
        }
        if(update.Visible&&update.Png==null)throw new InvalidDataException("Visible remote cursor has no shape.");
        Latest=update;return true;
    }
}

/// <summary>
/// Sender-side capture. It remembers what it last wrote so that Write can return without sending
/// when nothing changed. It caches encoded shapes by system cursor handle.
/// </summary>
sealed class CursorCapture : IDisposable
{
    /// <summary>
    /// SentToViewer records that this slot's PNG has reached the viewer. A reused slot gets a new
    /// object, so the flag starts false again and the PNG is resent.
    /// </summary>
    sealed class CachedShape { internal IntPtr Handle; internal ushort ShapeId; internal int HotX,HotY; internal byte[] Png; internal bool SentToViewer; }
    /// <summary>
    /// Ordered most-recent first. The dictionary maps a handle to its node so a hit can be moved to
    /// the front without a search.
    /// </summary>
    readonly LinkedList<CachedShape> shapeCache=new LinkedList<CachedShape>();
    readonly Dictionary<IntPtr,LinkedListNode<CachedShape>> byHandle=new Dictionary<IntPtr,LinkedListNode<CachedShape>>();
    /// <summary>
    /// Slots are handed out 1, 2, 3… until 32 are used; after that an evicted entry's number is
    /// reused.
    /// </summary>
    ushort nextSlot=1;
    IntPtr previousHandle;
    ushort currentShapeId;
    int revision, x, y, hotX, hotY;
    bool visible, sent, previousEmbedded, previousShapeCache;

    /// <summary>
    /// Reads the system cursor, converts it to coordinates on the selected display, and writes a
    /// packet to the chosen stream when its state or position differs from the last packet written.
    /// </summary>
    internal void Write(Stream controlStream, DisplayLayout layout, bool force = false, bool embedded = false,bool useShapeCache=false,Stream unreliablePositionStream=null)
    {
        if (layout == null) throw new ArgumentNullException("layout");
        CursorNative.CursorInfo info = new CursorNative.CursorInfo();
        info.Size = Marshal.SizeOf(typeof(CursorNative.CursorInfo));
        CursorNative.Check(CursorNative.GetCursorInfo(ref info), "Read remote cursor");
        Rectangle bounds = layout.Displays[layout.Selected].Bounds;
        // The cursor counts as visible only when it is showing, has a handle and lies inside the
        // selected display. Otherwise the coordinates are sent as 0.
        bool isVisible = (info.Flags & CursorNative.CursorShowing) != 0 && info.Handle != IntPtr.Zero
            && bounds.Contains(info.Position);
        // With display bounds at (1920,0) and the cursor at (2000,50), the packet carries (80,50).
        int currentX = isVisible ? info.Position.X - bounds.X : 0, currentY = isVisible ? info.Position.Y - bounds.Y : 0;
        // Switching between cached and plain format forces a full resend, since slot references
        // only mean something in cached format.
        force|=useShapeCache!=previousShapeCache;
        // A shape is looked up again on a forced or first send, on a layout revision change, or
        // when the handle changes. There is never a lookup for a zero handle.
        bool hasUnsentShape=info.Handle != IntPtr.Zero && (force || !sent || revision != layout.Revision
            || info.Handle != previousHandle);
        // Nothing changed, including the position, so nothing is written.
        if (!force && sent && revision == layout.Revision && visible == isVisible && previousEmbedded==embedded
            && x == currentX && y == currentY && !hasUnsentShape) return;
        byte[] png = null;
        // With the handle unchanged and no lookup below, the previous slot number is kept. A zero
        // handle sends slot 0.
        ushort cachedShapeId=info.Handle==IntPtr.Zero?(ushort)0:currentShapeId;
        // Anything besides a move counts as a metadata change and must go over the control stream.
        bool metadataChanged=!sent||revision != layout.Revision||visible != isVisible
            ||previousEmbedded != embedded||hasUnsentShape;
        CachedShape shape=null;
        // When no lookup happens, hotX and hotY keep the values of the last shape sent.
        if (hasUnsentShape)
        {
            shape=GetOrEncodeShape(info.Handle);
            hotX = shape.HotX; hotY = shape.HotY; cachedShapeId=shape.ShapeId;
            // The PNG is attached in plain format every time a shape is looked up. In cached
            // format it is attached only until the slot has been delivered once.
            if(!useShapeCache||!shape.SentToViewer) png = shape.Png;
        }
        RemoteCursor update = new RemoteCursor {
            Revision = layout.Revision, X = currentX, Y = currentY, Visible = isVisible,Embedded=embedded,
            HotX = hotX, HotY = hotY, ShapeId=useShapeCache?cachedShapeId:(ushort)0, Png = png
        };
        // Only pure moves in cached format may use the separate position stream, and only when one
        // is supplied.
        Stream target=metadataChanged||!useShapeCache||unreliablePositionStream==null?controlStream:unreliablePositionStream;
        update.Write(target, useShapeCache);
        // This state, and a slot's sent mark, is updated only after a successful write, so a
        // failed write repeats the packet, with its PNG, on the next call.
        if(useShapeCache&&png!=null)shape.SentToViewer=true;
        previousHandle = info.Handle; currentShapeId=cachedShapeId; revision = layout.Revision; x = currentX; y = currentY;
        visible = isVisible; previousEmbedded=embedded; previousShapeCache=useShapeCache; sent = true;
    }

    /// <summary>
    /// On a cache hit the entry moves to the front. On a miss the cursor is copied, measured,
    /// checked against the 256-pixel limit and encoded to PNG, then stored under a slot number.
    /// </summary>
    CachedShape GetOrEncodeShape(IntPtr handle)
    {
        LinkedListNode<CachedShape> cachedNode;
        if(byHandle.TryGetValue(handle,out cachedNode))
        {
            shapeCache.Remove(cachedNode); shapeCache.AddFirst(cachedNode);return cachedNode.Value;
        }
        // The shape is read from a copy of the cursor, which the finally block destroys.
        IntPtr copy = CursorNative.CopyIcon(handle);
        if (copy == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Copy remote cursor");
        CursorNative.IconInfo icon=new CursorNative.IconInfo(); byte[] png; int hotspotX, hotspotY;
        try
        {
            CursorNative.Check(CursorNative.GetIconInfo(copy, out icon), "Read remote cursor shape");
            CursorNative.NativeBitmap dimensions = new CursorNative.NativeBitmap();
            if (CursorNative.GetObject(icon.Color == IntPtr.Zero ? icon.Mask : icon.Color,
                Marshal.SizeOf(typeof(CursorNative.NativeBitmap)), out dimensions) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Read cursor dimensions");
            // Without a colour bitmap, the mask holds two stacked halves, so the height is halved:
            // a 32×64 mask means a 32-pixel-high cursor.
            int iconHeight = icon.Color == IntPtr.Zero ? dimensions.Height / 2 : dimensions.Height;
            if (dimensions.Width < 1 || dimensions.Width > RemoteCursor.MaximumSize || iconHeight < 1
                || iconHeight > RemoteCursor.MaximumSize || icon.HotX >= (uint)dimensions.Width
                || icon.HotY >= (uint)iconHeight)
                throw new InvalidDataException("Remote cursor exceeds the supported dimensions.");
            using (Icon temporary = Icon.FromHandle(copy))
            using (Bitmap bitmap = temporary.ToBitmap())
            using (MemoryStream memory = new MemoryStream())
            {
                // Re-parses the encoded PNG so that an image the receiver's PngSize would reject
                // fails here instead.
                bitmap.Save(memory, ImageFormat.Png); png = memory.ToArray(); RemoteCursor.PngSize(png);
            }
            checked
            {
                hotspotX=(int)icon.HotX; hotspotY=(int)icon.HotY;
            }
        }
        finally
        {
            // Frees the bitmaps returned for the icon and the copied icon, whether encoding
            // succeeded or threw.
            CursorNative.DeleteBitmap(icon.Color); CursorNative.DeleteBitmap(icon.Mask);
            CursorNative.Check(CursorNative.DestroyIcon(copy), "Release copied cursor");
        }
        ushort shapeId;
        // With all 32 slots in use, the least recently used entry is dropped and its slot number
        // reused. Its new entry is unsent, so the viewer's slot is overwritten by the next PNG.
        if(shapeCache.Count>=RemoteCursor.MaxShapeSlots)
        {
            LinkedListNode<CachedShape> oldest=shapeCache.Last;
            shapeId=oldest.Value.ShapeId; shapeCache.RemoveLast(); byHandle.Remove(oldest.Value.Handle);
        }
        else shapeId=nextSlot++;
        CachedShape cached=new CachedShape{Handle=handle,ShapeId=shapeId,HotX=hotspotX,HotY=hotspotY,Png=png};
        cachedNode=shapeCache.AddFirst(cached); byHandle[handle]=cachedNode; return cached;
    }

    /// <summary>
    /// Resets the state so that the next Write sends a full packet and slot numbering restarts at
    /// 1.
    /// </summary>
    public void Dispose() { previousHandle = IntPtr.Zero; currentShapeId=0;nextSlot=1;sent = false;shapeCache.Clear();byHandle.Clear(); }
}

/// <summary>
/// Viewer-side display of accepted packets. With showRemotePosition off, the remote shape becomes
/// the local pointer over the surface and input control. With it on, the shape is drawn in an
/// overlay at the scaled remote position. Decoded shapes are kept most-recent first, up to 32
/// entries.
/// </summary>
sealed class CursorView : IDisposable
{
    /// <summary>
    /// Owns a decoded bitmap, its native cursor handle and the Cursor wrapping it; Dispose releases
    /// all three.
    /// </summary>
    sealed class CachedCursor : IDisposable
    {
        internal ulong Hash;
        internal byte[] Png;
        internal int HotX, HotY;
        internal Bitmap Shape;
        internal IntPtr Handle;
        internal Cursor Cursor;

        public void Dispose()
        {
            if (Cursor != null) { Cursor.Dispose(); Cursor = null; }
            CursorNative.ReleaseCursor(Handle, "Release cached cursor"); Handle = IntPtr.Zero;
            if (Shape != null) { Shape.Dispose(); Shape = null; }
        }
    }

    /// <summary>
    /// Layered, click-through child window showing the cursor image. It keeps the rendered bitmap
    /// selected in a memory DC and redraws only when the shape, its offset within the clip, or the
    /// clip size changes.
    /// </summary>
    sealed class CursorOverlay : NativeWindow, IDisposable
    {
        IntPtr dc, bitmap, oldBitmap;
        Rectangle cachedDraw;
        Size cachedSize;
        bool dirty = true;
        internal void InvalidateShape() { dirty = true; }

        internal void Hide()
        {
            if (Handle != IntPtr.Zero) CursorNative.ShowWindow(Handle, CursorNative.SwHide);
        }

        internal void Destroy()
        {
            if (Handle != IntPtr.Zero) Platform.DestroyHandle(this);
        }

        internal void Show(Control parent, Bitmap image, Rectangle destination, Rectangle clip)
        {
            // The window is created on first use, at 1×1; UpdateLayeredWindow below sets its real
            // position and size.
            if (Handle == IntPtr.Zero)
                CreateHandle(new CreateParams { ClassName = "STATIC", Caption = "", Parent = parent.Handle,
                    Style = CursorNative.WsChild,
                    ExStyle = CursorNative.ExLayered | CursorNative.ExTransparent | CursorNative.ExNoActivate,
                    Width = 1, Height = 1 });
            // The bitmap covers only the visible clip, so the shape is drawn at its offset from
            // the clip: destination (100,50) with clip (90,40) is drawn at (10,10), and parts
            // outside the clip are cut off.
            Rectangle draw=new Rectangle(destination.X-clip.X,destination.Y-clip.Y,destination.Width,destination.Height);
            if(dirty||draw!=cachedDraw||clip.Size!=cachedSize)
            {
                ReleaseBitmap();
                using (Bitmap output = new Bitmap(clip.Width, clip.Height, PixelFormat.Format32bppPArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(output))
                    {
                        // SourceCopy writes the shape's pixels, alpha included, instead of
                        // blending them over the empty bitmap.
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        graphics.DrawImage(image, draw);
                    }
                    bitmap = CursorNative.CreateDib(output);
                }
                dc = CursorNative.CreateCompatibleDC(IntPtr.Zero);
                if (dc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Create cursor overlay DC");
                oldBitmap = CursorNative.SelectObject(dc, bitmap);
                if (oldBitmap == IntPtr.Zero || oldBitmap == new IntPtr(-1))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Select cursor overlay bitmap");
                cachedDraw=draw;cachedSize=clip.Size;dirty=false;
            }
            // Places the window at the clip's position and size and shows it from the DC's bitmap
            // with per-pixel alpha and full constant opacity.
            Point destinationPoint = clip.Location, sourcePoint = Point.Empty; Size size = clip.Size;
            CursorNative.Blend blend = new CursorNative.Blend { Alpha = 255, Format = CursorNative.AlphaFormat };
            CursorNative.Check(CursorNative.UpdateLayeredWindow(Handle, IntPtr.Zero, ref destinationPoint, ref size,
                dc, ref sourcePoint, 0, ref blend, CursorNative.UlwAlpha), "Update cursor overlay");
            CursorNative.Check(CursorNative.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                CursorNative.NoSize | CursorNative.NoMove | CursorNative.NoActivate
                    | CursorNative.SwpShowWindow), "Show cursor overlay");
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x84) { message.Result = new IntPtr(-1); return; }
            if (message.Msg == 0x21) { message.Result = new IntPtr(3); return; }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Puts the DC's original bitmap back before deleting the DC, then deletes the cursor
        /// bitmap and clears all three fields.
        /// </summary>
        void ReleaseBitmap()
        {
            if (dc != IntPtr.Zero)
            {
                if (oldBitmap != IntPtr.Zero && oldBitmap != new IntPtr(-1)) CursorNative.SelectObject(dc, oldBitmap);
                CursorNative.Check(CursorNative.DeleteDC(dc), "Release cursor overlay DC");
                dc = IntPtr.Zero;
            }
            oldBitmap = IntPtr.Zero;
            CursorNative.DeleteBitmap(bitmap);
            bitmap = IntPtr.Zero;
        }

        /// <summary>
        /// Destroys the window first, then frees the GDI objects behind it.
        /// </summary>
        public void Dispose()
        {
            Destroy();
            ReleaseBitmap();
        }
    }

    const int MaxCachedCursors = 32;
    readonly Control surface;
    /// <summary>
    /// Most recently used first; the active cursor is never evicted.
    /// </summary>
    readonly LinkedList<CachedCursor> cursorCache = new LinkedList<CachedCursor>();
    readonly CursorOverlay overlay = new CursorOverlay();
    Control inputControl;
    CachedCursor activeCursor;
    /// <summary>
    /// Blank 1×1 cursor used while the remote cursor is hidden. It is created on first need and
    /// freed in Dispose.
    /// </summary>
    Cursor hidden;
    IntPtr hiddenHandle;
    RemoteCursor current;
    /// <summary>
    /// Hotspot of the active shape in remote pixels, subtracted from the position in Render.
    /// </summary>
    Point hotspot;
    /// <summary>
    /// Where the remote image sits on the surface, the part of the surface in view, and the remote
    /// monitor's size in pixels; all are set by Layout.
    /// </summary>
    Rectangle imageBounds;
    Rectangle viewport;
    Size nativeDesktop;
    bool showRemotePosition, disposed;

    internal CursorView(Control surface)
    {
        if (surface == null) throw new ArgumentNullException("surface");
        // These handlers are removed again in Dispose.
        this.surface = surface; surface.HandleDestroyed += HandleDestroyed; surface.VisibleChanged += SurfaceChanged;
    }

    internal void SetInputControl(Control control)
    {
        // The previous input control gets the default cursor back before the view stops tracking
        // it.
        if (inputControl != null && !inputControl.IsDisposed) inputControl.Cursor = Cursors.Default;
        inputControl = control; ApplyLocalCursor();
    }

    /// <summary>
    /// Xor-then-multiply hash from a fixed 64-bit seed. The hotspot is folded in first, then each
    /// PNG byte. It only narrows the search: FindOrDecode still compares bytes before reusing an
    /// entry.
    /// </summary>
    static ulong ComputeKey(byte[] png, int hotX, int hotY)
    {
        ulong result = 14695981039346656037UL;
        result = (result ^ (uint)hotX) * 1099511628211UL;
        result = (result ^ (uint)hotY) * 1099511628211UL;
        for (int i = 0; i < png.Length; i++) result = (result ^ png[i]) * 1099511628211UL;
        return result;
    }

    CachedCursor FindOrDecode(RemoteCursor update)
    {
        ulong hash = ComputeKey(update.Png, update.HotX, update.HotY);
        for (LinkedListNode<CachedCursor> node = cursorCache.First; node != null; node = node.Next)
        {
            CachedCursor candidate = node.Value;
            if (candidate.Hash == hash && candidate.HotX == update.HotX && candidate.HotY == update.HotY
                && Transport.Matches(candidate.Png, update.Png))
            {
                // Keeps the newest array, so Apply's reference check succeeds for following
                // packets that share it and skips this search.
                candidate.Png = update.Png;
                cursorCache.Remove(node); cursorCache.AddFirst(node); return candidate;
            }
        }
        // Miss: decode and build a native cursor. If that fails, the partly built objects are
        // released and the exception rethrown.
        Bitmap shape = update.DecodeShape();
        IntPtr handle = IntPtr.Zero; Cursor cursor = null;
        try { handle = CursorNative.CreateCursor(shape, update.HotX, update.HotY); cursor = new Cursor(handle); }
        catch { shape.Dispose(); if (cursor != null) cursor.Dispose(); CursorNative.ReleaseCursor(handle, "Release cursor"); throw; }
        CachedCursor result = new CachedCursor { Hash = hash, Png = update.Png, HotX = update.HotX, HotY = update.HotY,
            Shape = shape, Handle = handle, Cursor = cursor };
        cursorCache.AddFirst(result);
        // Past 32 entries the last one is evicted. If that is the active cursor, the one before it
        // goes instead.
        if (cursorCache.Count > MaxCachedCursors)
        {
            LinkedListNode<CachedCursor> evict = cursorCache.Last;
            if (evict.Value == activeCursor && evict.Previous != null) evict = evict.Previous;
            if (evict.Value != activeCursor) { cursorCache.Remove(evict); evict.Value.Dispose(); }
        }
        return result;
    }

    internal void Apply(RemoteCursor update)
    {
        if (disposed) throw new ObjectDisposedException("CursorView");
        if (update == null) throw new ArgumentNullException("update");
        // A lookup happens only when a PNG comes with a different array or hotspot than the active
        // cursor. An update without a PNG keeps the current shape.
        if (update.Png != null && (activeCursor == null || activeCursor.Png != update.Png
            || activeCursor.HotX != update.HotX || activeCursor.HotY != update.HotY))
        {
            CachedCursor candidate = FindOrDecode(update);
            if (candidate != activeCursor)
            {
                activeCursor = candidate;
                hotspot = new Point(update.HotX, update.HotY);
                // A new shape invalidates the overlay bitmap so the next Show redraws it.
                overlay.InvalidateShape();
            }
        }
        current = update;
        ApplyLocalCursor();
        Render();
    }

    internal void Layout(Rectangle imageBounds, Rectangle viewport, Size nativeDesktop, bool showRemotePosition)
    {
        this.imageBounds = imageBounds;
        this.viewport = viewport;
        this.nativeDesktop = nativeDesktop;
        this.showRemotePosition = showRemotePosition;
        ApplyLocalCursor(); Render();
    }

    internal void Clear() { current = null; SetDefaultCursor(); overlay.Hide(); }

    /// <summary>
    /// With the remote position shown, the local pointer stays default because the overlay draws
    /// the remote one. Otherwise it mirrors the remote shape, or the blank cursor while the remote
    /// cursor is hidden. Cursors are assigned only when they differ.
    /// </summary>
    void ApplyLocalCursor()
    {
        if (disposed) return;
        Cursor desired = Cursors.Default;
        if (current != null && !showRemotePosition)
        {
            if (current.Visible) desired = activeCursor == null ? Cursors.Default : activeCursor.Cursor;
            else
            {
                if (hidden == null) { using (Bitmap empty = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
                        hiddenHandle = CursorNative.CreateCursor(empty, 0, 0); hidden = new Cursor(hiddenHandle); }
                desired = hidden;
            }
        }
        if (!surface.IsDisposed && surface.Cursor != desired) surface.Cursor = desired;
        if (inputControl != null && !inputControl.IsDisposed && inputControl.Cursor != desired) inputControl.Cursor = desired;
    }

    void SetDefaultCursor()
    {
        if (!surface.IsDisposed) surface.Cursor = Cursors.Default;
        if (inputControl != null && !inputControl.IsDisposed) inputControl.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Hides the overlay whenever anything needed is missing: an embedded or hidden cursor, no
    /// shape, an unshown surface, or empty bounds. Otherwise it scales the remote position onto the
    /// image and shows the clipped shape.
    /// </summary>
    void Render()
    {
        Bitmap shape = activeCursor == null ? null : activeCursor.Shape;
        if (disposed || current == null || !current.Visible || current.Embedded || !showRemotePosition || shape == null
            || !surface.Visible || !surface.IsHandleCreated || surface.ClientSize.Width <= 0
            || surface.ClientSize.Height <= 0 || imageBounds.IsEmpty || viewport.IsEmpty
            || nativeDesktop.Width < 1 || nativeDesktop.Height < 1) { overlay.Hide(); return; }
        // A position beyond the monitor's size is treated as corrupt data and throws.
        if (current.X >= nativeDesktop.Width || current.Y >= nativeDesktop.Height)
            throw new InvalidDataException("Remote cursor is outside the selected monitor.");
        // For a 1920×1080 desktop drawn at 960×540 the scale is 0.5. A 32×32 shape becomes 16×16.
        // Position (100,200) with hotspot (4,4) lands at imageBounds plus (48,98).
        double scaleX = imageBounds.Width / (double)nativeDesktop.Width;
        double scaleY = imageBounds.Height / (double)nativeDesktop.Height;
        int width = Math.Max(1, checked((int)Math.Ceiling(shape.Width * scaleX)));
        int height = Math.Max(1, checked((int)Math.Ceiling(shape.Height * scaleY)));
        Rectangle destination = checked(new Rectangle(
            imageBounds.X + (int)Math.Round((current.X - hotspot.X) * scaleX),
            imageBounds.Y + (int)Math.Round((current.Y - hotspot.Y) * scaleY), width, height));
        // Only the part inside both the viewport and the image is drawn; if none is, the overlay
        // is hidden.
        Rectangle visible = Rectangle.Intersect(Rectangle.Intersect(viewport, imageBounds), destination);
        if (visible.IsEmpty) { overlay.Hide(); return; }
        overlay.Show(surface, shape, destination, visible);
    }

    /// <summary>
    /// The overlay is a child of the surface and goes with its handle; the next Show recreates it.
    /// </summary>
    void HandleDestroyed(object sender, EventArgs args) { overlay.Destroy(); }
    void SurfaceChanged(object sender, EventArgs args) { Render(); }

    /// <summary>
    /// Runs only once. It detaches from the surface, restores default cursors, and frees the
    /// overlay, every cached cursor and the blank cursor.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        surface.HandleDestroyed -= HandleDestroyed; surface.VisibleChanged -= SurfaceChanged;
        SetDefaultCursor(); overlay.Dispose(); activeCursor = null;
        foreach (CachedCursor cached in cursorCache) cached.Dispose(); cursorCache.Clear();
        if (hidden != null) hidden.Dispose(); CursorNative.ReleaseCursor(hiddenHandle, "Release hidden cursor");
    }
}
