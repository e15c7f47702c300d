/*
 * Turns a rectangle of a 32-bit pixel array into a complete PNG in output: pixels become three
 * bytes each, each row gets whichever of the Up, Sub or None filters has the smallest summed
 * residual, the rows are deflated inside a zlib wrapper with its checksum, and IHDR, IDAT and IEND
 * chunks are written with CRCs. The buffers in fields are reused across calls, so an instance
 * serves one call at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;

internal sealed class PngEncoder {
    private readonly MemoryStream packed = new MemoryStream();
    private byte[] raw = new byte[0], row = new byte[0], above = new byte[0];
    private static readonly uint[] crcTable = BuildCrcTable();
    private static readonly int[] cost = BuildCost();
    private static readonly byte[] signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    // Encode the requested rectangle from the existing 32bpp desktop plane.
    internal void Write(int[] pixels, int stride, Rectangle area, MemoryStream output) {
        var width = area.Width; var height = area.Height; var bytesPerRow = width * 3;
        // stride is the pixel row length, so the area must end inside a row and its last row
        // inside the array.
        if (width < 1 || height < 1 || area.X < 0 || area.Y < 0 || area.Right > stride || (long)area.Bottom * stride > pixels.Length) throw new ArgumentOutOfRangeException("area");
        // Each row carries one filter byte before its pixel bytes: a 100-pixel-wide, 10-row tile
        // needs 3,010 bytes.
        var length = (bytesPerRow + 1) * height;
        if (raw.Length < length) raw = new byte[length];
        if (row.Length < bytesPerRow) { row = new byte[bytesPerRow]; above = new byte[bytesPerRow]; }
        else Array.Clear(above, 0, bytesPerRow);
        var offset = 0;
        for (var y = 0; y < height; y++) {
            var source = (area.Y + y) * stride + area.X;
            // Bits 16 to 23, 8 to 15 and 0 to 7 are written in that order; the top byte is
            // dropped.
            for (int x = 0, index = 0; x < width; x++, index += 3) { var pixel = pixels[source + x]; row[index] = (byte)(pixel >> 16); row[index + 1] = (byte)(pixel >> 8); row[index + 2] = (byte)pixel; }
            var up = 0;
            // cost reads a byte as signed and takes its magnitude: 5 costs 5 and 250 costs 6.
            for (var i = 0; i < bytesPerRow; i++) up += cost[(byte)(row[i] - above[i])];
            var filter = 2; var bestCost = up;
            // A zero Up cost cannot be beaten, so the others are skipped; Sub and None stop
            // summing once they reach the best cost, and ties keep the earlier choice.
            if (bestCost != 0) {
                var sub = cost[row[0]] + cost[row[1]] + cost[row[2]];
                for (var i = 3; i < bytesPerRow && sub < bestCost; i++) sub += cost[(byte)(row[i] - row[i - 3])];
                if (sub < bestCost) { bestCost = sub; filter = 1; }
                var none = 0;
                for (var i = 0; i < bytesPerRow && none < bestCost; i++) none += cost[row[i]];
                if (none < bestCost) filter = 0;
            }
            raw[offset++] = (byte)filter;
            if (filter == 2) for (var i = 0; i < bytesPerRow; i++) raw[offset + i] = (byte)(row[i] - above[i]);
            else if (filter == 1) { raw[offset] = row[0]; raw[offset + 1] = row[1]; raw[offset + 2] = row[2]; for (var i = 3; i < bytesPerRow; i++) raw[offset + i] = (byte)(row[i] - row[i - 3]); }
            else Buffer.BlockCopy(row, 0, raw, offset, bytesPerRow);
            offset += bytesPerRow;
            // Swapping makes the unfiltered current row the next row's above without copying.
            var swap = above; above = row; row = swap;
        }
        packed.SetLength(0); packed.WriteByte(0x78); packed.WriteByte(1);
        // leaveOpen keeps packed usable for the checksum that follows.
        using (var deflate = new DeflateStream(packed, CompressionLevel.Fastest, true)) deflate.Write(raw, 0, length);
        uint sum1 = 1, sum2 = 0; const uint modulus = 65521;
        // The zlib checksum covers the uncompressed filtered bytes; both sums are reduced only
        // after each block of up to 5552 bytes rather than per byte.
        for (var index = 0; index < length;) { for (var end = Math.Min(length, index + 5552); index < end; index++) { sum1 += raw[index]; sum2 += sum1; } sum1 %= modulus; sum2 %= modulus; }
        WriteBigEndian(packed, sum2 << 16 | sum1); output.SetLength(0); output.Write(signature, 0, signature.Length);
        var header = new byte[13]; header[0] = (byte)(width >> 24); header[1] = (byte)(width >> 16); header[2] = (byte)(width >> 8); header[3] = (byte)width;
        header[4] = (byte)(height >> 24); header[5] = (byte)(height >> 16); header[6] = (byte)(height >> 8); header[7] = (byte)height; header[8] = 8; header[9] = 2;
        // GetBuffer may be longer than the data, so packed.Length bounds the IDAT; IEND passes
        // header only as a zero-length placeholder.
        WriteChunk(output, "IHDR", header, header.Length); WriteChunk(output, "IDAT", packed.GetBuffer(), (int)packed.Length); WriteChunk(output, "IEND", header, 0);
    }
    private static void WriteChunk(MemoryStream output, string type, byte[] data, int length) {
        // The CRC runs over the type and data but not the length, starting from all ones and
        // inverted at the end.
        WriteBigEndian(output, (uint)length); uint crc = 0xffffffff;
        for (var i = 0; i < 4; i++) { output.WriteByte((byte)type[i]); crc = crcTable[(crc ^ type[i]) & 255] ^ (crc >> 8); }
        output.Write(data, 0, length); for (var i = 0; i < length; i++) crc = crcTable[(crc ^ data[i]) & 255] ^ (crc >> 8); WriteBigEndian(output, ~crc);
    }
    private static void WriteBigEndian(MemoryStream output, uint value) { output.WriteByte((byte)(value >> 24)); output.WriteByte((byte)(value >> 16)); output.WriteByte((byte)(value >> 8)); output.WriteByte((byte)value); }
    private static int[] BuildCost() { var result = new int[256]; for (var i = 0; i < 256; i++) result[i] = i < 128 ? i : 256 - i; return result; }
    private static uint[] BuildCrcTable() { var table = new uint[256]; for (uint n = 0; n < 256; n++) { var c = n; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1; table[n] = c; } return table; }
}
