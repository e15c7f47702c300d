/*
 * Holds viewer timing figures and frame counts and converts them to and from the feedback packet.
 */
using System;
using System.IO;

internal sealed class ViewerFeedback {
    internal double Decode;
    internal double Queue;
    internal double Paint;
    internal int Presented;
    internal int Dropped;

    /// <summary>
    /// Eleven bytes: type ViewerFeedback, then five little-endian UInt16 values in tenths, clamped
    /// to 0..65535.
    /// </summary>
    internal byte[] Packet() {
        var packet = new byte[11];
        packet[0] = Transport.ViewerFeedback;
        // Counts are divided by 10 so the shared tenths scaling stores them unchanged: 37
        // presented frames are written as 37. Times keep one decimal, so a Paint of 12.34 is
        // written as 123 and read back as 12.3.
        var values = new[] { Decode, Queue, Paint, Presented / 10.0, Dropped / 10.0 };
        for (var index = 0; index < values.Length; index++) {
            var encodedValue = (ushort)Math.Max(0, Math.Min(65535, Math.Round(values[index] * 10.0)));
            Buffer.BlockCopy(BitConverter.GetBytes(encodedValue), 0, packet, 1 + index * 2, 2);
        }
        return packet;
    }

    /// <summary>
    /// Reads the ten bytes after the type byte, so the caller must already have consumed it.
    /// </summary>
    internal static ViewerFeedback Read(Stream stream) {
        var data = Transport.Read(stream, 10);
        return new ViewerFeedback {
            Decode = BitConverter.ToUInt16(data, 0) / 10.0,
            Queue = BitConverter.ToUInt16(data, 2) / 10.0,
            Paint = BitConverter.ToUInt16(data, 4) / 10.0,
            Presented = BitConverter.ToUInt16(data, 6),
            Dropped = BitConverter.ToUInt16(data, 8)
        };
    }
}
