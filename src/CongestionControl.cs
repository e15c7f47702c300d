/*
 * WindowedMinimum keeps the smallest positive sample seen over roughly the last thirty seconds,
 * using three ten-second buckets indexed by epoch modulo three. A bucket is overwritten once it
 * holds an older epoch, so old minimums drop out without being scanned. The exception type only
 * fixes a timeout message.
 */
using System;
using System.Diagnostics;

internal sealed class DesktopAcknowledgementTimeoutException : TimeoutException
{
    internal DesktopAcknowledgementTimeoutException()
        : base("The viewer stopped acknowledging desktop updates.") { }
}

internal sealed class WindowedMinimum
{
    private const int BucketCount = 3;
    private const double BucketSeconds = 10.0;
    private readonly double[] values = new double[BucketCount];
    private readonly long[] epochs = new long[BucketCount];

    internal double Observe(long timestamp, double sample)
    {
        long epoch = (long)(timestamp /
            (Stopwatch.Frequency * BucketSeconds));
        int index = (int)(epoch % BucketCount);
        if (index < 0)
            index += BucketCount;
        // A bucket is replaced when it belongs to an older epoch, is empty (zero), or holds a
        // larger value. For example, epoch 7 maps to index 1; a bucket still stamped with epoch 4
        // is stale, because 7 - 4 = 3.
        if (epochs[index] != epoch || values[index] == 0 || sample < values[index]) {
            epochs[index] = epoch;
            values[index] = sample;
        }
        return CurrentByEpoch(epoch);
    }

    internal double Current(long timestamp)
    {
        return CurrentByEpoch((long)(timestamp /
            (Stopwatch.Frequency * BucketSeconds)));
    }

    private double CurrentByEpoch(long epoch)
    {
        double result = 0;
        for (int i = 0; i < BucketCount; i++) {
            // Zero or negative values count as empty, and buckets three or more epochs old are
            // skipped; the result is 0 when nothing current remains.
            if (values[i] <= 0 || epoch - epochs[i] >= BucketCount) continue;
            if (result == 0 || values[i] < result) result = values[i];
        }
        return result;
    }
}
