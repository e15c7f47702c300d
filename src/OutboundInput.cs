/*
 * Queues outbound input packets, bounded at 128 entries. A mouse movement matching the last queued
 * movement in bytes 1 to 4 replaces it in place, so only the newest one waits. Consumers take
 * packets singly through GetConsumingEnumerable or several at once with DrainBatch; both hold back
 * a lone queued movement until 8 ms after the previous movement went out. Cancellation and Dispose
 * wake waiting consumers by pulsing the shared gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

internal sealed class OutboundInput : IDisposable {
    /// <summary>
    /// When full, TryAdd returns false instead of blocking or dropping older packets; a coalescing
    /// movement still succeeds because it adds no entry.
    /// </summary>
    private const int Capacity = 128;
    private const int MovementIntervalMilliseconds = 8;
    private readonly LinkedList<byte[]> pending = new LinkedList<byte[]>();
    private readonly object gate = new object();
    private bool disposed;

    internal bool TryAdd(byte[] packet) {
        if (packet == null) throw new ArgumentNullException("packet");
        if (packet.Length == 0) throw new ArgumentException("An input packet cannot be empty.", "packet");
        lock (gate) {
            if (disposed) throw new ObjectDisposedException("OutboundInput");
            if (pending.Last != null && SameMovementRevision(pending.Last.Value, packet)) {
                // The count is unchanged, so no pulse is sent; a consumer waiting out the movement
                // interval reads the new value when it wakes.
                pending.Last.Value = packet;
            } else {
                if (pending.Count == Capacity) return false;
                pending.AddLast(packet);
                Monitor.PulseAll(gate);
            }
        }
        return true;
    }

    internal IEnumerable<byte[]> GetConsumingEnumerable(CancellationToken stopped) {
        // Pulsing from the cancellation callback wakes a Monitor.Wait so the loop reaches
        // ThrowIfCancellationRequested; as an iterator, the registration starts on the first
        // MoveNext and ends when the enumerator is disposed.
        using (var registration = stopped.Register(delegate { lock (gate) Monitor.PulseAll(gate); })) {
            // Zero means no movement has been sent yet, so the first movement goes out without
            // waiting.
            var lastMovement = 0L;
            while (true) {
                var packet = TakeNext(ref lastMovement, stopped);
                if (packet == null) yield break;
                yield return packet;
            }
        }
    }

    /// <summary>
    /// Copies whole packets back to back into destination and returns the byte count, or 0 once
    /// disposed; lastMovement belongs to the caller and carries the pacing across calls.
    /// </summary>
    internal int DrainBatch(byte[] destination, ref long lastMovement, CancellationToken stopped) {
        if (destination == null || destination.Length == 0) throw new ArgumentException("Invalid batch buffer.");
        using (var registration = stopped.Register(delegate { lock (gate) Monitor.PulseAll(gate); })) {
            var used = 0;
            lock (gate) {
                while (true) {
                    stopped.ThrowIfCancellationRequested();
                    if (disposed) return 0;
                    if (pending.Count == 0) {
                        Monitor.Wait(gate);
                        continue;
                    }

                    var first = pending.First.Value;
                    if (!IsMovement(first) || pending.Count != 1 || lastMovement == 0L) break;
                    // If the last movement left 3 ms ago, remaining is 5 and the wait lasts 5 ms
                    // unless a newly added packet pulses the gate first.
                    var remaining = MovementIntervalMilliseconds - (Stopwatch.GetTimestamp() - lastMovement) * 1000.0 / Stopwatch.Frequency;
                    if (remaining <= 0) break;
                    Monitor.Wait(gate, Math.Max(1, (int)Math.Ceiling(remaining)));
                }
                while (pending.Count > 0) {
                    var next = pending.First.Value;
                    // The first packet is always taken; later ones end the batch when they would
                    // overflow destination or are a lone movement still inside the interval.
                    if (used > 0) {
                        if (used + next.Length > destination.Length) break;
                        if (IsMovement(next) && pending.Count == 1 && lastMovement != 0L) {
                            var wait = MovementIntervalMilliseconds - (Stopwatch.GetTimestamp() - lastMovement) * 1000.0 / Stopwatch.Frequency;
                            if (wait > 0) break;
                        }
                    }
                    // Thrown before RemoveFirst, so the oversized packet stays queued.
                    if (next.Length > destination.Length) throw new InvalidOperationException("Outbound packet exceeds batch buffer.");
                    pending.RemoveFirst();
                    Buffer.BlockCopy(next, 0, destination, used, next.Length);
                    used += next.Length;
                    if (IsMovement(next)) lastMovement = Stopwatch.GetTimestamp();
                }
            }
            return used;
        }
    }

    private byte[] TakeNext(ref long lastMovement, CancellationToken stopped) {
        lock (gate) {
            while (true) {
                stopped.ThrowIfCancellationRequested();
                if (disposed) return null;
                if (pending.Count == 0) {
                    Monitor.Wait(gate);
                    continue;
                }
                var next = pending.First.Value;
                if (IsMovement(next) && pending.Count == 1 && lastMovement != 0L) {
                    var remaining = MovementIntervalMilliseconds - (Stopwatch.GetTimestamp() - lastMovement) * 1000.0 / Stopwatch.Frequency;
                    if (remaining > 0) { Monitor.Wait(gate, Math.Max(1, (int)Math.Ceiling(remaining))); continue; }
                }
                pending.RemoveFirst();
                if (IsMovement(next)) lastMovement = Stopwatch.GetTimestamp();
                return next;
            }
        }
    }

    /// <summary>
    /// A movement packet is 12 bytes with type Mouse and zero at offset 5.
    /// </summary>
    private static bool IsMovement(byte[] packet) { return packet.Length == 12 && packet[0] == Transport.Mouse && packet[5] == 0x00; }

    private static bool SameMovementRevision(byte[] first, byte[] second) {
        if (!IsMovement(first) || !IsMovement(second)) return false;
        for (var index = 1; index <= 4; index++) if (first[index] != second[index]) return false;
        return true;
    }

    /// <summary>
    /// Drops queued packets without pulsing, so waiting consumers keep waiting for the next add.
    /// </summary>
    internal void Clear() { lock (gate) pending.Clear(); }
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; pending.Clear(); Monitor.PulseAll(gate); } }
}
