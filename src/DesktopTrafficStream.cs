/*
 * Passes reads and writes straight to an inner stream and times each write, calling ReportPressure
 * on the shared ClipboardBudget when one write takes 20 ms or longer, which holds that budget at
 * its pressured rate for one second.
 */
using System.Diagnostics;
using System.IO;

// Account blocking writes as desktop pressure.
internal sealed class DesktopTrafficStream : Stream {
    private readonly Stream inner;
    private readonly ClipboardBudget budget;
    internal DesktopTrafficStream(Stream inner, ClipboardBudget budget) { this.inner = inner; this.budget = budget; }
    public override bool CanRead { get { return inner.CanRead; } }
    public override bool CanWrite { get { return inner.CanWrite; } }
    /// <summary>
    /// The wrapper is forward-only: seeking, Length and Position all throw NotSupportedException.
    /// </summary>
    public override bool CanSeek { get { return false; } }
    public override long Length { get { throw new System.NotSupportedException(); } }
    public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
    public override void Flush() { inner.Flush(); }
    public override int ReadByte() { return inner.ReadByte(); }
    public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
    public override void WriteByte(byte value) {
        long started = Stopwatch.GetTimestamp();
        inner.WriteByte(value);
        // Elapsed ticks times 1000 over Stopwatch.Frequency gives milliseconds; a write blocked 25
        // ms reports pressure, one of 19 ms does not.
        if ((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= 20.0) budget.ReportPressure();
    }
    public override void Write(byte[] buffer, int offset, int count) {
        long started = Stopwatch.GetTimestamp();
        inner.Write(buffer, offset, count);
        // Zero-byte writes never report pressure, however long they take.
        if (count > 0 && (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= 20.0) budget.ReportPressure();
    }
    public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
    public override void SetLength(long value) { throw new System.NotSupportedException(); }
}
