/*
 * Paces clipboard writes by bytes per second: each Wait that proceeds books count/rate seconds
 * ahead, so the next caller sleeps until then, and for one second after ReportPressure the smaller
 * pressured rate applies.
 */
using System;
using System.Diagnostics;
using System.Threading;

internal sealed class ClipboardBudget {
    private readonly object gate = new object();
    private double normalRate = 16.0 * 1024 * 1024 / 8.0;
    private double pressuredRate = 32.0 * 1024;
    private double pressureUntil;
    private double nextWrite;

    /// <summary>
    /// Rates are bytes per second; for example 16.0 * 1024 * 1024 / 8.0 is 2,097,152.
    /// </summary>
    internal void ConfigureRoute(DirectConnection direct) {
        lock (gate) {
            if (direct == null) { normalRate = 16.0 * 1024 * 1024 / 8.0; pressuredRate = 32.0 * 1024; }
            else if (direct.IsDirectLan) { normalRate = 256.0 * 1024 * 1024 / 8.0; pressuredRate = 64.0 * 1024; }
            else { normalRate = 64.0 * 1024 * 1024 / 8.0; pressuredRate = 32.0 * 1024; }
        }
    }

    internal void ReportPressure() { lock (gate) pressureUntil = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency + 1.0; }

    internal void Wait(int count, CancellationToken stopped) {
        while (true) {
            stopped.ThrowIfCancellationRequested();
            double wait;
            lock (gate) {
                var now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                var rate = now < pressureUntil ? pressuredRate : normalRate;
                wait = nextWrite - now;
                // The cost of this write delays the next one: 65,536 bytes at the pressured 32
                // KiB/s rate push nextWrite 2 seconds ahead.
                if (wait <= 0) { nextWrite = now + count / rate; return; }
            }
            if (stopped.WaitHandle.WaitOne(Math.Max(1, (int)Math.Ceiling(wait * 1000)))) stopped.ThrowIfCancellationRequested();
        }
    }
}
