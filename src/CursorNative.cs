/*
 * Declares the user32 and gdi32 entry points and struct layouts used to capture cursors, build
 * cursor images and drive layered windows. It adds helpers that turn failed calls into
 * Win32Exception. CreateDib copies a managed Bitmap into a premultiplied 32-bit DIB section owned
 * by the caller. CreateCursor builds on it, adding a one-bit mask and producing a cursor handle
 * whose source bitmaps it always deletes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class CursorNative
{
    internal const int CursorShowing = 0x1, SwHide = 0;
    internal const int WsChild = 0x40000000, ExLayered = 0x80000, ExTransparent = 0x20, ExNoActivate = 0x8000000;
    internal const byte AlphaFormat = 0x1;
    internal const uint UlwAlpha = 0x2, NoSize = 0x1, NoMove = 0x2, NoActivate = 0x10, SwpShowWindow = 0x40;

    /// <summary>
    /// Mirrors CURSORINFO; Size must be set to the struct's byte size before calling GetCursorInfo.
    /// </summary>
    internal struct CursorInfo
    {
        internal int Size;
        internal int Flags;
        internal IntPtr Handle;
        internal Point Position;
    }

    /// <summary>
    /// Mirrors ICONINFO. Icon is its fIcon BOOL: zero describes a cursor that uses HotX and HotY,
    /// which is how CreateCursor leaves it.
    /// </summary>
    internal struct IconInfo
    {
        internal int Icon;
        internal uint HotX;
        internal uint HotY;
        internal IntPtr Mask;
        internal IntPtr Color;
    }

    /// <summary>
    /// Mirrors BITMAPINFOHEADER. Sequential layout keeps the field order, so Size reports 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        internal uint Size;
        internal int Width;
        internal int Height;
        internal ushort Planes;
        internal ushort Bits;
        internal uint Compression;
        internal uint ImageSize;
        internal int XPels;
        internal int YPels;
        internal uint Used;
        internal uint Important;
    }

    /// <summary>
    /// Mirrors BLENDFUNCTION. Pack = 1 keeps it exactly four bytes, as UpdateLayeredWindow expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Blend
    {
        internal byte Operation;
        internal byte Flags;
        internal byte Alpha;
        internal byte Format;
    }

    /// <summary>
    /// Mirrors the GDI BITMAP struct that GetObject fills in for a bitmap handle.
    /// </summary>
    internal struct NativeBitmap
    {
        internal int Type;
        internal int Width;
        internal int Height;
        internal int WidthBytes;
        internal ushort Planes;
        internal ushort Bits;
        internal IntPtr Pixels;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr CopyIcon(IntPtr icon);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern IntPtr GetCursor();

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr cursor);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW", SetLastError = true)]
    internal static extern int GetObject(IntPtr item, int size, out NativeBitmap bitmap);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr item);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBSection(
        IntPtr dc, ref BitmapHeader info, uint usage, out IntPtr pixels, IntPtr section, uint offset);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateBitmap(
        int width, int height, uint planes, uint bits, byte[] pixels);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern IntPtr SelectObject(IntPtr dc, IntPtr item);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UpdateLayeredWindow(
        IntPtr window, IntPtr destinationDc, ref Point position, ref Size size,
        IntPtr sourceDc, ref Point source, uint color, ref Blend blend, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(
        IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr window, int command);

    /// <summary>
    /// Reads the error saved by the preceding SetLastError import. Call it straight after the
    /// failing native call, before another such call overwrites that error.
    /// </summary>
    internal static void Check(bool success, string operation)
    {
        if (!success)
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(), operation);
    }

    /// <summary>
    /// A zero handle is ignored, so finally blocks can pass handles that were never created.
    /// </summary>
    internal static void DeleteBitmap(IntPtr bitmap)
    {
        if (bitmap != IntPtr.Zero)
            Check(DeleteObject(bitmap), "Release cursor bitmap");
    }

    /// <summary>
    /// If the handle being destroyed is the live cursor, the default cursor is set first so the
    /// system is not left showing a destroyed handle.
    /// </summary>
    internal static void ReleaseCursor(IntPtr cursor, string operation)
    {
        if (cursor == IntPtr.Zero)
            return;
        if (GetCursor() == cursor)
            SetCursor(Cursors.Default.Handle);
        Check(DestroyIcon(cursor), operation);
    }

    internal static IntPtr CreateDib(Bitmap image)
    {
        // A negative height makes the DIB top-down, so row 0 is the image's top row, matching
        // LockBits order. Usage 0 means DIB_RGB_COLORS.
        var header = new BitmapHeader {
            Size = (uint)Marshal.SizeOf(typeof(BitmapHeader)),
            Width = image.Width,
            Height = -image.Height,
            Planes = 1,
            Bits = 32
        };
        IntPtr result = CreateDIBSection(
            IntPtr.Zero, ref header, 0, out IntPtr pixels,
            IntPtr.Zero, 0);
        if (result == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(), "Create cursor bitmap");

        try {
            // Premultiplied ARGB is requested because per-pixel alpha blending with
            // UpdateLayeredWindow expects premultiplied pixels.
            System.Drawing.Imaging.BitmapData data = image.LockBits(
                new Rectangle(Point.Empty, image.Size),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try {
                // Rows are copied one at a time because the LockBits stride can differ from the
                // DIB row. A 32-bit DIB row is exactly width × 4 bytes; for example, width 10
                // gives 40 bytes.
                byte[] row = new byte[image.Width * 4];
                for (var y = 0; y < image.Height; y++) {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, IntPtr.Add(pixels, y * row.Length), row.Length);
                }
            } finally {
                image.UnlockBits(data);
            }
            return result;
        } catch {
            DeleteBitmap(result);
            throw;
        }
    }

    internal static IntPtr CreateCursor(Bitmap image, int hotX, int hotY)
    {
        IntPtr color = CreateDib(image);
        IntPtr mask = IntPtr.Zero;
        try {
            // Monochrome bitmaps from CreateBitmap need rows padded to 2-byte boundaries. Width 17
            // gives (32 / 16) × 2 = 4 bytes per row.
            int stride = ((image.Width + 15) / 16) * 2;
            byte[] pixels = new byte[stride * image.Height];
            // Non-premultiplied ARGB is read here so the raw alpha byte can be tested.
            var data = image.LockBits(
                new Rectangle(Point.Empty, image.Size),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try {
                byte[] row = new byte[image.Width * 4];
                for (var y = 0; y < image.Height; y++) {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (var x = 0; x < image.Width; x++) {
                        // Fully transparent pixels set their AND-mask bit, so the screen shows
                        // through there. Bits run from the most significant end: x = 9 sets 0x40
                        // in byte 1 of the row.
                        if (row[x * 4 + 3] == 0)
                            pixels[y * stride + x / 8] |= (byte)(0x80 >> (x & 7));
                    }
                }
            } finally {
                image.UnlockBits(data);
            }

            mask = CreateBitmap(image.Width, image.Height, 1, 1, pixels);
            if (mask == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(), "Create cursor mask");

            // Icon stays 0, so CreateIconIndirect produces a cursor whose hotspot is HotX and
            // HotY.
            var info = new IconInfo {
                HotX = (uint)hotX,
                HotY = (uint)hotY,
                Color = color,
                Mask = mask
            };
            IntPtr result = CreateIconIndirect(ref info);
            if (result == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(), "Create viewer cursor");
            return result;
        } finally {
            DeleteBitmap(color);
            DeleteBitmap(mask);
        }
    }
}
