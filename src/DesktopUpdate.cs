/*
 * Frames desktop image updates on a stream. Each packet is a 17-byte header followed by the image
 * payload. The header holds a kind byte, then desktop width and height, area x, y, width and
 * height as little-endian 16-bit values, then a 32-bit payload length. The Send methods either
 * write the header in place ahead of a payload already in the packet, or copy a MemoryStream into
 * a staging buffer. Read expects the kind byte to be consumed already and validates the remaining
 * 16 bytes before reading the payload.
 */
using System.Drawing;

internal sealed class DesktopUpdate
{
    /// <summary>
    /// 1 kind byte + 6 fields × 2 bytes + 4 length bytes = 17.
    /// </summary>
    internal const int HeaderSize = 17;
    internal Size Desktop;
    internal Rectangle Area;
    internal byte[] Image;

    internal static void WriteHeader(
        byte[] target, Size desktop, Rectangle area, int length, bool video)
    {
        // VideoFrame marks video frames and Frame still images.
        WriteHeaderKind(target, desktop, area, length, video ? Transport.VideoFrame : Transport.Frame);
    }

    internal static void WriteHeaderKind(
        byte[] target, Size desktop, Rectangle area, int length, byte kind)
    {
        // Only the low 16 bits of each size field are written, low byte first. Width 1920 (0x0780)
        // becomes 0x80 then 0x07.
        target[0] = kind;
        target[1] = (byte)desktop.Width; target[2] = (byte)(desktop.Width >> 8);
        target[3] = (byte)desktop.Height; target[4] = (byte)(desktop.Height >> 8);
        target[5] = (byte)area.X; target[6] = (byte)(area.X >> 8);
        target[7] = (byte)area.Y; target[8] = (byte)(area.Y >> 8);
        target[9] = (byte)area.Width; target[10] = (byte)(area.Width >> 8);
        target[11] = (byte)area.Height; target[12] = (byte)(area.Height >> 8);
        target[13] = (byte)length; target[14] = (byte)(length >> 8);
        target[15] = (byte)(length >> 16); target[16] = (byte)(length >> 24);
    }

    /// <summary>
    /// The packet must already hold the payload at offset HeaderSize and be at least HeaderSize +
    /// payloadLength long. The header is written over its first 17 bytes, so no copy is made.
    /// </summary>
    internal static void SendPacket(
        System.IO.Stream stream, Size desktop, Rectangle area,
        byte[] packet, int payloadLength, bool video = false)
    {
        SendPacketKind(stream, desktop, area, packet, payloadLength,
            video ? Transport.VideoFrame : Transport.Frame);
    }

    internal static void SendPacketKind(
        System.IO.Stream stream, Size desktop, Rectangle area,
        byte[] packet, int payloadLength, byte kind)
    {
        // The length is checked before anything is written, so a rejected update sends no partial
        // bytes.
        if (payloadLength < 1 || payloadLength > Transport.FrameLimit)
            throw new System.IO.InvalidDataException("Desktop update exceeds the protocol limit.");
        WriteHeaderKind(packet, desktop, area, payloadLength, kind);
        stream.Write(packet, 0, HeaderSize + payloadLength);
    }

    internal static void Send(
        System.IO.Stream stream, Size desktop, Rectangle area,
        System.IO.MemoryStream image, bool video = false,
        byte[] staging = null)
    {
        SendKind(stream, desktop, area, image,
            video ? Transport.VideoFrame : Transport.Frame, staging);
    }

    internal static void SendKind(
        System.IO.Stream stream, Size desktop, Rectangle area,
        System.IO.MemoryStream image, byte kind, byte[] staging = null)
    {
        // checked makes a stream longer than int.MaxValue throw OverflowException rather than
        // wrap.
        int imageLength = checked((int)image.Length);
        if (imageLength < 1 || imageLength > Transport.FrameLimit)
            throw new System.IO.InvalidDataException("Desktop update exceeds the protocol limit.");

        int packetLength = HeaderSize + imageLength;
        // A staging buffer is reused only when it can hold the whole packet; otherwise a new array
        // is allocated, and staging is left untouched.
        byte[] packet = staging != null && staging.Length >= packetLength
            ? staging : new byte[packetLength];
        WriteHeaderKind(packet, desktop, area, imageLength, kind);
        // GetBuffer can return an array longer than Length, so only imageLength bytes are copied
        // from it.
        System.Buffer.BlockCopy(image.GetBuffer(), 0, packet, HeaderSize, imageLength);
        stream.Write(packet, 0, packetLength);
    }

    internal static DesktopUpdate Read(System.IO.Stream stream, bool modern = false)
    {
        // BitConverter reads in host byte order, which matches the little-endian writer on
        // little-endian hosts.
        byte[] header = Transport.Read(stream, 16);
        Size desktop = new Size(
            System.BitConverter.ToUInt16(header, 0),
            System.BitConverter.ToUInt16(header, 2));
        Rectangle area = new Rectangle(
            System.BitConverter.ToUInt16(header, 4),
            System.BitConverter.ToUInt16(header, 6),
            System.BitConverter.ToUInt16(header, 8),
            System.BitConverter.ToUInt16(header, 10));
        int imageLength = System.BitConverter.ToInt32(header, 12);
        // The modern flag selects the Native size limits instead of the Desktop ones, and the
        // total pixel count is capped either way. Area must lie inside the desktop: on a 1920×1080
        // desktop, an area at x 1900 with width 40 fails Contains. The payload is read only after
        // these checks pass, so a bad length never allocates.
        if (desktop.Width < 1 || desktop.Width > (modern ? Transport.NativeWidth : Transport.DesktopWidth)
            || desktop.Height < 1 || desktop.Height > (modern ? Transport.NativeHeight : Transport.DesktopHeight)
            || (long)desktop.Width * desktop.Height > Transport.NativePixels
            || area.Width < 1 || area.Height < 1
            || !new Rectangle(Point.Empty, desktop).Contains(area)
            || imageLength < 1 || imageLength > Transport.FrameLimit)
            throw new System.IO.InvalidDataException("Invalid desktop update.");

        return new DesktopUpdate {
            Desktop = desktop,
            Area = area,
            Image = Transport.Read(stream, imageLength)
        };
    }
}
