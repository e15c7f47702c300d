/*
 * Keeps one persistent desktop bitmap and paints lossless PNG tiles onto it. Tiles arrive either
 * singly or inside a transaction: Begin reads the size and tile count, Add checks each tile's
 * count, size, format and overlap, and Commit closes it once every tile is in. Commit and Snapshot
 * hand out a copy in a pooled bitmap, which the returned frame gives back to the pool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

internal sealed class DesktopImages : IDisposable {
    private readonly BitmapPool pool = new BitmapPool();
    private Bitmap image;
    private bool initial;
    /// <summary>
    /// -1 means no transaction is open; otherwise it counts the tiles still expected.
    /// </summary>
    private int remaining = -1;
    /// <summary>
    /// Sum of tile areas; since overlapping tiles are rejected, it equals the pixels painted, which
    /// Commit compares with the full image when the transaction started from a blank bitmap.
    /// </summary>
    private long covered;
    private readonly List<Rectangle> tiles = new List<Rectangle>();
    internal bool InTransaction { get { return remaining >= 0; } }
    internal Size Size { get { return image == null ? Size.Empty : image.Size; } }

    /// <summary>
    /// Checks the raw bytes before decoding: at least 33 bytes, no side above TextTileSize, the
    /// fixed 16-byte prefix, then the big-endian width and height at bytes 16 to 23, which must
    /// equal Area; bytes 00 00 01 00 read as 256.
    /// </summary>
    internal static void ValidateTile(DesktopUpdate update) {
        var data = update.Image;
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
        if (data.Length < 33 || update.Area.Width > Transport.TextTileSize || update.Area.Height > Transport.TextTileSize) throw new InvalidDataException("Invalid lossless desktop tile dimensions.");
        for (var index = 0; index < png.Length; index++) if (data[index] != png[index]) throw new InvalidDataException("Expected a lossless PNG tile.");
        var width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
        var height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
        if (width != update.Area.Width || height != update.Area.Height) throw new InvalidDataException("Lossless tile dimensions do not match the packet.");
    }

    internal void Begin(Stream stream) {
        if (InTransaction) throw new InvalidDataException("Nested desktop image transaction.");
        var header = Transport.Read(stream, 8);
        var size = new Size(BitConverter.ToUInt16(header, 0), BitConverter.ToUInt16(header, 2));
        var count = BitConverter.ToInt32(header, 4);
        if (size.Width < 1 || size.Height < 1 || size.Width > Transport.NativeWidth || size.Height > Transport.NativeHeight || (long)size.Width * size.Height > Transport.NativePixels || count < 1 || count > 510) throw new InvalidDataException("Invalid desktop image transaction.");
        // A new or resized bitmap is blank, so that transaction must cover every pixel; at an
        // unchanged size Ensure keeps the old pixels and a partial update is enough.
        initial = image == null || image.Size != size;
        Ensure(size);
        remaining = count;
        covered = 0;
        tiles.Clear();
    }

    internal void Add(DesktopUpdate update, Image decoded) {
        if (InTransaction) {
            if (remaining == 0 || image.Size != update.Desktop || decoded.RawFormat.Guid != ImageFormat.Png.Guid || update.Area.Width > Transport.TextTileSize || update.Area.Height > Transport.TextTileSize) throw new InvalidDataException("Invalid lossless desktop tile.");
            foreach (var existing in tiles) if (existing.IntersectsWith(update.Area)) throw new InvalidDataException("Overlapping lossless desktop tiles.");
            tiles.Add(update.Area);
            covered += (long)update.Area.Width * update.Area.Height;
            remaining--;
        } else if (image == null || image.Size != update.Desktop) {
            // Outside a transaction a size change creates a blank bitmap, so only a tile spanning
            // the whole desktop is accepted then.
            if (update.Area != new Rectangle(Point.Empty, update.Desktop)) throw new InvalidDataException("A resized desktop needs a complete image.");
            Ensure(update.Desktop);
        }
        var png = decoded as Bitmap;
        // Matching the target resolution makes DrawImageUnscaled copy pixel for pixel rather than
        // scale by the resolution difference.
        if (png != null) png.SetResolution(image.HorizontalResolution, image.VerticalResolution);
        using (var graphics = Graphics.FromImage(image)) {
            graphics.CompositingMode = CompositingMode.SourceCopy;
            // The clip keeps Mono's SourceCopy, which clears outside the drawn image, to the tile.
            graphics.SetClip(update.Area);
            graphics.DrawImageUnscaled(decoded, update.Area.Location);
        }
    }

    internal DecodedVideoFrame Commit() {
        // For a 1920 by 1080 blank start, covered must reach exactly 2,073,600 after the last
        // tile.
        if (remaining != 0 || (initial && covered != (long)image.Width * image.Height)) throw new InvalidDataException("Incomplete lossless desktop image.");
        remaining = -1;
        tiles.Clear();
        return Snapshot();
    }

    internal DecodedVideoFrame Snapshot() {
        // Refused while a transaction is open, so a half-applied update is never copied out.
        if (image == null || InTransaction) throw new InvalidOperationException("No complete desktop image.");
        var output = pool.Rent(image.Size);
        try { BitmapPool.CopyPixels(image, output); return new DecodedVideoFrame(output, pool.Return); }
        catch { pool.Return(output); throw; }
    }

    private void Ensure(Size size) {
        if (image != null && image.Size == size) return;
        if (image != null) image.Dispose();
        image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
        // Mono gives a new bitmap no resolution at all, which no tile can be set to match.
        if (Platform.IsMono) image.SetResolution(96, 96);
    }

    public void Dispose() {
        if (image != null) image.Dispose();
        image = null;
        remaining = -1;
        tiles.Clear();
        pool.Dispose();
    }
}
