/*
 * Paces and reports a screen stream. FrameWindow caps unacknowledged sends by frame count, packet
 * count and bytes: Reserve and WaitForRoom block until the window has room, and each Acknowledge
 * releases the oldest reservation, tracks acknowledged bytes and derives a smoothed queue delay
 * from acknowledgement times. AdaptiveTransmission collects per-frame timings and, about once a
 * second, uses StreamStatistics.HasSendPressure to trade quality, frame rate, bitrate and
 * resolution level against that pressure. StreamStatistics writes and validates a fixed 14-byte
 * report, and StreamTimerResolution holds 1 ms Windows timer resolution between construction and
 * Dispose. FrameWindow counters are guarded by locking the pending queue, while its flags use
 * Volatile reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RemoteAccessTool
{
    internal sealed class FrameWindow : IDisposable
    {
        /// <summary>
        /// Upper bound for frameLimit; SetInterval clamps the computed window into 3 to 12 frames.
        /// </summary>
        private const int MaxFrames = 12;
        /// <summary>
        /// Hard caps checked in Wait for every reservation, independent of the frame limit.
        /// </summary>
        private const int MaxPackets = 48;
        private const int MaxBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Unacknowledged sends in send order; each Acknowledge matches the oldest entry. This
        /// queue is also the lock object for every counter below.
        /// </summary>
        private readonly Queue<PendingFrame> pending = new Queue<PendingFrame>(MaxFrames);
        /// <summary>
        /// Reset by Wait under the lock when there is no room and Set by Acknowledge under the same
        /// lock, so a release between the check and the wait still wakes the waiter.
        /// </summary>
        private readonly ManualResetEventSlim available = new ManualResetEventSlim();
        private readonly WindowedMinimum minimumRtt = new WindowedMinimum();
        /// <summary>
        /// frameLimit stays at 4 until SetInterval runs.
        /// </summary>
        private int pendingBytes, frameLimit = 4, pendingFrames;
        private int estimatedBitrate = 8000000;
        /// <summary>
        /// minimumAckMilliseconds stays 0 until the first measured acknowledgement, and SetInterval
        /// reads 0 as no estimate yet.
        /// </summary>
        private double minimumAckMilliseconds, queueDelayMilliseconds;
        private long acknowledgedBytes;
        private ViewerFeedback feedback = new ViewerFeedback();
        private int videoDisabled;
        private int hevcDisabled;
        private int capabilities;
        private int profile;
        private int modern;
        internal long AcknowledgedBytes
        {
            get
            {
                // Read under the lock because a 64-bit read can tear on a 32-bit runtime.
                lock (pending) return acknowledgedBytes;
            }
        }
        internal bool Modern
        {
            get { return Volatile.Read(ref modern) != 0; }
        }
        internal void EnableModern()
        {
            Volatile.Write(ref modern, 1);
        }
        internal void SetCapabilities(byte flags)
        {
            Volatile.Write(ref capabilities, flags);
        }
        internal bool HevcAllowed
        {
            get
            {
                // Both the viewer's capability bit and the local switch must allow HEVC;
                // DisableHevc has no counterpart that clears it.
                return (Volatile.Read(ref capabilities) & Transport.CapHevc) != 0 &&
                    Volatile.Read(ref hevcDisabled) == 0;
            }
        }
        internal bool CursorCacheAllowed { get { return (Volatile.Read(ref capabilities) & Transport.CapCursorCache) != 0; } }
        internal bool VideoRefinementAllowed { get { return (Volatile.Read(ref capabilities) & Transport.CapVideoRefinement) != 0; } }
        internal void DisableHevc()
        {
            Volatile.Write(ref hevcDisabled, 1);
        }
        internal StreamProfile Profile { get { return (StreamProfile)Volatile.Read(ref profile); } }
        internal void SetProfile(StreamProfile value)
        {
            Volatile.Write(ref profile, (int)value);
        }
        internal void Report(ViewerFeedback value)
        {
            lock (pending) feedback = value;
        }
        internal ViewerFeedback Feedback
        {
            get { lock (pending) return feedback; }
        }
        internal bool VideoDisabled
        {
            get { return Volatile.Read(ref videoDisabled) != 0; }
        }
        internal void DisableVideo()
        {
            Volatile.Write(ref videoDisabled, 1);
        }
        internal double QueueDelayMilliseconds
        {
            get
            {
                lock (pending)
                    return queueDelayMilliseconds;
            }
        }
        /// <summary>
        /// The window covers the minimum acknowledgement time plus two frames. For example, 50 ms
        /// at a 17 ms interval gives ceil(2.94)+2 = 5 frames, and 200 ms gives 14, clamped to 12.
        /// </summary>
        internal void SetInterval(int milliseconds, int bitrate = 8000000)
        {
            lock (pending)
            {
                estimatedBitrate = Math.Max(500000, bitrate);
                int bdpFrames = minimumAckMilliseconds == 0 ? 4 :
                    (int)Math.Ceiling(minimumAckMilliseconds / milliseconds) + 2;
                frameLimit = Math.Max(3, Math.Min(FrameWindow.MaxFrames, bdpFrames));
            }
        }
        /// <summary>
        /// Waits for room for a one-byte send without enqueuing anything.
        /// </summary>
        internal void WaitForRoom(CancellationToken stopped)
        {
            Wait(1, false, true, true, stopped);
        }
        /// <summary>
        /// complete=false queues a packet that does not count as a frame, and measure=false keeps
        /// its acknowledgement out of the delay estimate.
        /// </summary>
        internal void Reserve(int bytes, CancellationToken stopped,
            bool complete = true, bool measure = true)
        {
            Wait(bytes, true, complete, measure, stopped);
        }
        private void Wait(int bytes, bool reserve, bool complete, bool measure,
            CancellationToken stopped)
        {
            // The 10-second budget covers the whole call, across every retry of the loop.
            Stopwatch waited = Stopwatch.StartNew();
            for (; ; )
            {
                stopped.ThrowIfCancellationRequested();
                lock (pending)
                    // An empty byte window is a link exception, not flow control: one offered
                    // packet is accepted even when it is larger than the ordinary send budget.
                    if (pendingFrames < frameLimit &&
                        pending.Count < MaxPackets &&
                        (pending.Count == 0 || pendingBytes + bytes <= MaxBytes))
                    {
                        if (reserve)
                        {
                            pending.Enqueue(new PendingFrame
                            {
                                Bytes = bytes,
                                Started = Stopwatch.GetTimestamp(),
                                Complete = complete,
                                Measure = measure
                            });
                            pendingBytes += bytes;
                            if (complete) pendingFrames++;
                        }
                        return;
                    }
                    else available.Reset();
                // Throws DesktopAcknowledgementTimeoutException once 10 seconds pass without room;
                // cancellation surfaces from the token check or the event wait.
                int remaining = 10000 - (int)waited.ElapsedMilliseconds;
                if (remaining <= 0 || !available.Wait(remaining, stopped))
                    throw new DesktopAcknowledgementTimeoutException();
            }
        }
        /// <summary>
        /// A surplus acknowledgement with nothing pending throws instead of driving the counters
        /// negative.
        /// </summary>
        internal void Acknowledge()
        {
            lock (pending)
            {
                if (pending.Count == 0)
                    throw new InvalidDataException("Unexpected desktop acknowledgement.");
                PendingFrame frame = pending.Dequeue();
                pendingBytes -= frame.Bytes;
                // Composite frames have one count, regardless of component count.
                if (frame.Complete) pendingFrames--;
                long now = Stopwatch.GetTimestamp();
                acknowledgedBytes += frame.Bytes;
                if (frame.Measure)
                {
                    // Stopwatch ticks converted to milliseconds since the reservation.
                    double elapsed = (now - frame.Started) * 1000d / Stopwatch.Frequency;
                    minimumAckMilliseconds = minimumRtt.Observe(now, elapsed);
                    // Time needed to push the bytes at the estimated bitrate, with the bitrate
                    // floored at 2 Mbit/s here. For example, 100000 bytes at 8 Mbit/s is
                    // 100000*8000/8000000 = 100 ms.
                    double serialization = frame.Bytes * 8000d / Math.Max(2000000, estimatedBitrate);
                    // Delay left after the base round trip and serialization, clamped at zero.
                    double delay = Math.Max(0, elapsed - minimumAckMilliseconds - serialization);
                    // Continuous screen streams are write-limited, so this is a
                    // throughput-aware queue gradient rather than an idle RTT spike.
                    queueDelayMilliseconds = queueDelayMilliseconds * .75 + delay * .25;
                }
                // Wakes any sender blocked in Wait so it can recheck the limits.
                available.Set();
            }
        }
        public void Dispose()
        {
            available.Dispose();
        }

        /// <summary>
        /// One queued send; Complete decides whether it counts toward pendingFrames.
        /// </summary>
        private sealed class PendingFrame
        {
            internal int Bytes;
            internal long Started;
            internal bool Complete;
            internal bool Measure;
        }
    }

    /// <summary>
    /// Each successful construction must be paired with one Dispose. The active flag makes further
    /// Dispose calls do nothing, and a nonzero winmm result means the request failed.
    /// </summary>
    internal sealed class StreamTimerResolution : IDisposable
    {
        private bool active;
        [DllImport("winmm.dll", ExactSpelling = true)]
        private static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll", ExactSpelling = true)]
        private static extern uint timeEndPeriod(uint period);
        internal StreamTimerResolution()
        {
            if (timeBeginPeriod(1) != 0)
                throw new InvalidOperationException("Windows could not enable precise stream timing.");
            active = true;
        }
        public void Dispose()
        {
            if (!active) return;
            if (timeEndPeriod(1) != 0)
                throw new InvalidOperationException("Windows could not release precise stream timing.");
            active = false;
        }
    }

    /// <summary>
    /// Legacy mode adapts only quality and frame rate, while modern mode also adapts bitrate and a
    /// resolution level of 0 to 2.
    /// </summary>
    internal sealed class AdaptiveTransmission
    {
        internal const int BestQuality = 95;
        internal const int MinimumQuality = 60;
        private double work, blocked, delay, started;
        private double lastPressure;
        private long bytesAtStart;
        private int samples;
        private readonly bool modern;
        private double lastResolutionChange;
        internal int Quality { get; private set; }
        internal int FramesPerSecond { get; private set; }
        /// <summary>
        /// At 60 fps this is ceil(16.67) = 17 ms.
        /// </summary>
        internal int IntervalMilliseconds { get { return (int)Math.Ceiling(1000d / FramesPerSecond); } }
        /// <summary>
        /// Legacy bitrate grows from 2 Mbit/s at quality 60 to 16 times that at quality 95 (32
        /// Mbit/s at full desktop area), scaled by area with a 500 kbit/s floor. Modern mode
        /// returns the adapted field.
        /// </summary>
        internal int VideoBitrate(Size size)
        {
            if (modern) return bitrate;
            double area = size.Width * size.Height / (double)(Transport.DesktopWidth * Transport.DesktopHeight);
            return Math.Max(500000, (int)(2000000 * area *
                Math.Pow(16, (Quality - MinimumQuality) / 35.0)));
        }
        internal bool Modern { get { return modern; } }
        internal int ResolutionLevel { get; private set; }
        internal double WorkMilliseconds { get; private set; }
        internal double BlockedMilliseconds { get; private set; }
        internal double QueueMilliseconds { get; private set; }
        int bitrate = 8000000;
        internal AdaptiveTransmission(bool modern = false)
        {
            this.modern = modern;
            Quality = BestQuality;
            FramesPerSecond = 60;
        }
        /// <summary>
        /// Opens a new averaging window; bytesAtStart is the baseline for measuring throughput
        /// carried during it.
        /// </summary>
        internal void StartMeasurement(double now, long acknowledgedBytes)
        {
            started = now;
            bytesAtStart = acknowledgedBytes;
            work = blocked = delay = 0;
            samples = 0;
        }
        /// <summary>
        /// In modern mode Text is fitted to the native size and ignores ResolutionLevel. Other
        /// cases scale the profile cap by 0.82 per level (0.82, then 0.6724) with each side at
        /// least 2.
        /// </summary>
        internal Size OutputSize(Size source, StreamProfile profile)
        {
            if (modern && profile == StreamProfile.Text)
                return StreamSizing.Fit(source, new Size(Transport.NativeWidth, Transport.NativeHeight), false);
            double scale = modern ? Math.Pow(.82, ResolutionLevel) : 1;
            Size maximum = modern && profile == StreamProfile.NativeVideo ? new Size(Transport.NativeWidth, Transport.NativeHeight) :
                modern && profile == StreamProfile.Motion ? new Size(1280, 720) :
                new Size(Transport.DesktopWidth, Transport.DesktopHeight);
            Size cap = StreamSizing.Fit(source, maximum, true);
            return StreamSizing.Fit(cap, new Size(Math.Max(2, (int)(cap.Width * scale)),
                Math.Max(2, (int)(cap.Height * scale))), true);
        }
        /// <summary>
        /// Only ever lowers Quality, to what the encoder actually used.
        /// </summary>
        internal void LimitQuality(int encodedQuality)
        {
            Quality = Math.Min(Quality, encodedQuality);
        }
        /// <summary>
        /// Returns false until a window completes, then adjusts the settings, starts a new window
        /// and returns whether send pressure was seen.
        /// </summary>
        internal bool Observe(double now, double elapsedWorkMilliseconds, double blockedMilliseconds,
            double queueDelayMilliseconds, long acknowledgedBytes = 0, ViewerFeedback receiver = null,
            double captureWaitMilliseconds = 0)
        {
            // Time spent waiting for capture is excluded so it does not count as encode work.
            work += Math.Max(0, elapsedWorkMilliseconds - captureWaitMilliseconds);
            blocked += blockedMilliseconds;
            delay += queueDelayMilliseconds;
            ++samples;
            double elapsed = now - started;
            // Ten frames would be too noisy; a busy two-second window is enough.
            if (elapsed < 1000 || samples < 8 && elapsed < 2000) return false;
            double averageWork = work / samples;
            double averageBlocked = blocked / samples;
            double averageDelay = delay / samples;
            WorkMilliseconds = averageWork;
            BlockedMilliseconds = averageBlocked;
            QueueMilliseconds = averageDelay;
            int frameBudget = IntervalMilliseconds;
            // At a 17 ms budget, pressure means more than 10 ms blocked per frame or more than 55
            // ms of queue delay.
            bool pressure = StreamStatistics.HasSendPressure(
                averageBlocked, averageDelay, frameBudget);
            // 900 ms leaves about 10% headroom: 20 ms of work per frame allows 45 fps, clamped to
            // 10 to 60.
            int maximumFramesPerSecond = Math.Max(10, Math.Min(60,
                (int)(900 / Math.Max(1, averageWork))));
            if (modern)
            {
                if (receiver != null)
                {
                    maximumFramesPerSecond = Math.Min(maximumFramesPerSecond,
                        Math.Max(10, (int)(900 / Math.Max(1, receiver.Decode + receiver.Paint))));
                    // A deep viewer queue or many drops pull the frame rate down 5 below its
                    // current value.
                    if (receiver.Queue > 40 || receiver.Dropped > Math.Max(2, receiver.Presented / 4))
                        maximumFramesPerSecond = Math.Min(maximumFramesPerSecond, Math.Max(10, FramesPerSecond - 5));
                }
                if (pressure)
                {
                    int previous = bitrate;
                    bitrate = Math.Max(500000, bitrate * 3 / 4);
                    // Compares total blocked time, not the average, with half the window.
                    // Throughput then bounds the cut: 1,000,000 bytes in 1000 ms is 8 Mbit/s,
                    // times 0.85 gives 6.8 Mbit/s, never below half the previous bitrate.
                    if (blocked >= elapsed * .5 && acknowledgedBytes > bytesAtStart)
                    {
                        double carried = (acknowledgedBytes - bytesAtStart) * 8000.0 / elapsed;
                        int floor = Math.Max(500000, previous / 2);
                        bitrate = Math.Max(floor, Math.Min(bitrate, (int)Math.Min(32000000.0, carried * .85)));
                    }
                    Quality = Math.Max(MinimumQuality, Quality - 5);
                    // Resolution steps down at most once every 4 s, up to level 2, at 900 kbit/s
                    // from level 0 and 500 kbit/s after that.
                    int resolutionThreshold = ResolutionLevel == 0 ? 900000 : 500000;
                    if (bitrate <= resolutionThreshold && ResolutionLevel < 2 &&
                        now - lastResolutionChange >= 4000)
                    {
                        ++ResolutionLevel;
                        lastResolutionChange = now;
                    }
                    else if (bitrate == 500000)
                        FramesPerSecond = Math.Max(10, FramesPerSecond * 4 / 5);
                    lastPressure = now;
                }
                if (FramesPerSecond > maximumFramesPerSecond)
                {
                    FramesPerSecond = maximumFramesPerSecond;
                    lastPressure = now;
                }
                // After 1.5 s without pressure, bitrate grows by the larger of 300 kbit/s and a
                // quarter, for example 8 to 10 Mbit/s, capped at 32 Mbit/s.
                if (!pressure && now - lastPressure >= 1500)
                {
                    bitrate = Math.Min(32000000, bitrate + Math.Max(300000, bitrate / 4));
                    Quality = Math.Min(BestQuality, Quality + 2);
                    FramesPerSecond = Math.Min(maximumFramesPerSecond, FramesPerSecond + 5);
                    // Restoring resolution needs more bitrate than lowering it did, and 5 s
                    // spacing, so the level does not flap.
                    int restoreThreshold = ResolutionLevel == 2 ? 1200000 : 1800000;
                    if (ResolutionLevel > 0 && bitrate >= restoreThreshold && now - lastResolutionChange >= 5000)
                    {
                        --ResolutionLevel;
                        lastResolutionChange = now;
                    }
                    lastPressure = now;
                }
            }
            else if (averageBlocked > frameBudget * 0.35 || averageDelay > 60)
            {
                // Smoothness first: hold the requested FPS, lower quality, then
                // spend any remaining lateness as lower frame rate.
                if (Quality > MinimumQuality) Quality = Math.Max(
                    MinimumQuality, Quality - 5);
                else FramesPerSecond = Math.Max(10, FramesPerSecond * 4 / 5);
                // Setting lastPressure delays the next recovery step by a full 2 seconds.
                lastPressure = now;
            }
            else if (FramesPerSecond > maximumFramesPerSecond)
            {
                FramesPerSecond = maximumFramesPerSecond;
                lastPressure = now;
            }
            else if (now - lastPressure >= 2000)
            {
                // Legacy recovery raises the frame rate and quality together once every 2 quiet
                // seconds.
                FramesPerSecond = Math.Min(maximumFramesPerSecond, FramesPerSecond + 5);
                Quality = Math.Min(BestQuality, Quality + 2);
                lastPressure = now;
            }
            Trace.TraceInformation("Stream: JPEG {0}, target {1} fps, work {2:F1} ms, blocked {3:F1} ms, queue {4:F1} ms.",
                Quality, FramesPerSecond, averageWork, averageBlocked, averageDelay);
            // The next window starts from the bytes acknowledged so far.
            StartMeasurement(now, acknowledgedBytes);
            return pressure;
        }
    }

    internal sealed class StreamStatistics
    {
        internal byte Encoder, Quality, FramesPerSecond;
        internal int Bitrate;
        internal double Work, Blocked, Queue;
        internal static bool HasSendPressure(double blocked, double queue, int interval)
        {
            // Shared by both adaptation modes; the blocked threshold is half the frame interval
            // but never under 10 ms.
            return blocked > Math.Max(10, interval * 0.5) || queue > 55;
        }
        private static ushort Milliseconds(double value)
        {
            // Stored in tenths of a millisecond and clamped to the ushort range, so at most 6553.5
            // ms.
            return (ushort)Math.Min(ushort.MaxValue, Math.Max(0, Math.Round(value * 10)));
        }
        /// <summary>
        /// Layout: message type, encoder, quality, fps, Int32 bitrate at offset 4, then work,
        /// blocked and queue as ushorts at 8, 10 and 12, in BitConverter's machine byte order.
        /// </summary>
        internal void Write(Stream stream)
        {
            byte[] result = new byte[14];
            // The leading StreamStatistics byte is followed by 13 payload bytes. Read takes only
            // those 13, so its offsets are one less than Write's.
            result[0] = Transport.StreamStatistics;
            result[1] = Encoder;
            result[2] = Quality;
            result[3] = FramesPerSecond;
            Buffer.BlockCopy(BitConverter.GetBytes(Bitrate), 0, result, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(Milliseconds(Work)), 0, result, 8, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(Milliseconds(Blocked)), 0, result, 10, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(Milliseconds(Queue)), 0, result, 12, 2);
            stream.Write(result, 0, result.Length);
        }
        internal static StreamStatistics Read(Stream stream)
        {
            // The message type byte is not read here, only the 13 bytes after it.
            byte[] result = Transport.Read(stream, 13);
            StreamStatistics statistics = new StreamStatistics { Encoder = result[0], Quality = result[1],
                FramesPerSecond = result[2], Bitrate = BitConverter.ToInt32(result, 3),
                Work = BitConverter.ToUInt16(result, 7) / 10.0,
                Blocked = BitConverter.ToUInt16(result, 9) / 10.0,
                Queue = BitConverter.ToUInt16(result, 11) / 10.0 };
            // Accepted ranges match what AdaptiveTransmission can produce: quality 60 to 95, 10 to
            // 60 fps, and bitrate up to 32 Mbit/s.
            if (statistics.Encoder > 2 || statistics.Quality < AdaptiveTransmission.MinimumQuality ||
                statistics.Quality > AdaptiveTransmission.BestQuality || statistics.FramesPerSecond < 10 ||
                statistics.FramesPerSecond > 60 ||
                statistics.Bitrate < 0 || statistics.Bitrate > 32000000)
                throw new InvalidDataException("Invalid stream statistics.");
            return statistics;
        }
    }
}
