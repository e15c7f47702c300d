/*
 * Shrinks source to fit within limit, keeping aspect ratio and never enlarging; even rounds each
 * side down to an even value of at least 2.
 */
using System;
using System.Drawing;

internal static class StreamSizing {
    internal static Size Fit(Size source, Size limit, bool even) {
        var scale = Math.Min(1.0, Math.Min((double)limit.Width / source.Width, (double)limit.Height / source.Height));
        var width = Math.Max(1, (int)(source.Width * scale));
        var height = Math.Max(1, (int)(source.Height * scale));
        if (even) { width = Math.Max(2, width & ~1); height = Math.Max(2, height & ~1); }
        return new Size(width, height);
    }
}
