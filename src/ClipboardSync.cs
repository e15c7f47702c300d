/*
 * Keeps the clipboards of two connected PCs in step over one duplex stream, with helpers for
 * clipboard notifications, interactive-user file access and keeping the PC awake. Start builds a
 * ClipboardSync on the UI thread, where a ClipboardListener calls Copied on each clipboard change.
 * Copied captures the data as a pending payload and wakes a sender task, while a receiver task
 * reads peer messages and applies incoming payloads back on the UI thread. Both sides share a
 * logical clock under one lock, so every copy gets a version above any seen, and equal versions go
 * to the host side. Each received payload is answered with a receipt, which the sender writes
 * ahead of pending data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// Guards the version fields, pending and receipts, which the UI thread, the sender task and
    /// the receiver task all touch.
    /// </summary>
    private readonly object gate = new object();
    private readonly Control ui;
    private readonly ClipboardChannel channel;
    private readonly Action<string> status;
    private readonly bool host;
    private readonly ClipboardBudget budget;
    private readonly CancellationTokenSource stopped;
    private readonly AutoResetEvent outgoing = new AutoResetEvent(false);
    private readonly Queue<Receipt> receipts = new Queue<Receipt>();
    /// <summary>
    /// Latest captured payload not yet taken by the sender. This object owns it until Send dequeues
    /// it, and a newer copy disposes the older one.
    /// </summary>
    private ClipboardPayload pending;
    /// <summary>
    /// clock only grows, and each local copy takes clock + 1. currentVersion and currentHost say
    /// which version and which side own the clipboard now; currentHost equal to host means this PC
    /// produced it.
    /// </summary>
    private long clock, currentVersion, pendingVersion;
    /// <summary>
    /// lastRemoteVersion makes incoming updates strictly increasing, lastSentVersion bounds valid
    /// receipts, and acknowledgedVersion is the highest version the peer applied.
    /// </summary>
    private long lastRemoteVersion, lastSentVersion, acknowledgedVersion;
    private bool currentHost;
    /// <summary>
    /// Last clipboard sequence number seen. It is read and written only on the UI thread, in Start,
    /// Copied and the apply step of Receive.
    /// </summary>
    private uint sequence;
    private ClipboardListener listener;
    private Task sender, receiver;
    /// <summary>
    /// Flags that go from 0 to 1 once, set with Interlocked.Exchange so only the first Fail or
    /// Dispose acts.
    /// </summary>
    private int failed, disposed;
    internal bool CanPasteRemotely
    {
        get
        {
            lock (gate)
            {
                // True when the channel has not failed and either the peer owns the current
                // clipboard or the peer has acknowledged applying the local version, e.g.
                // currentVersion 7 with acknowledgedVersion 6 is false until receipt 7 arrives.
                return Thread.VolatileRead(ref failed) == 0 && (currentHost != host || currentVersion <= acknowledgedVersion);
            }
        }
    }
    /// <summary>
    /// Result 1 means applied, 0 means skipped for newer data, 2 means applying failed; Receive
    /// rejects anything above 2.
    /// </summary>
    private sealed class Receipt { internal long Version; internal byte Result; }
    private ClipboardSync(Control ui, ClipboardChannel channel, bool host, CancellationToken parent,
                          Action<string> status, ClipboardBudget budget)
    {
        this.ui = ui; this.channel = channel; this.host = host; this.budget = budget; this.status = status;
        // Linked to the caller's token, so cancelling the parent also stops both workers and OnUi
        // waits.
        stopped = CancellationTokenSource.CreateLinkedTokenSource(parent);
    }
    internal static ClipboardSync Start(Control ui, ClipboardChannel channel, bool host, CancellationToken parent,
                                        Action<string> status, ClipboardBudget budget)
    {
        var sync = new ClipboardSync(ui, channel, host, parent, status, budget);
        try
        {
            // The listener must be created on the UI thread, because its window receives messages
            // on the thread that made it. Invoke blocks until that is done and rethrows failures
            // into the catch, which disposes the half-built object.
            ui.Invoke((Action)(() =>
            {
                sync.stopped.Token.ThrowIfCancellationRequested();
                sync.sequence = ClipboardNative.GetClipboardSequenceNumber();
                sync.listener = new ClipboardListener(sync.Copied);
                status("Clipboard connected · Copy text, images, or files");
            }));
            // The workers start only after sequence and listener are set, so no notification is
            // compared against an unset sequence.
            sync.sender = Task.Run((Action)sync.Send);
            sync.receiver = Task.Run((Action)sync.Receive);
            return sync;
        }
        catch { sync.Dispose(); throw; }
    }
    /// <summary>
    /// Runs on the UI thread for each clipboard update message and turns a local copy into a
    /// pending payload for the sender.
    /// </summary>
    private void Copied()
    {
        if (stopped.IsCancellationRequested) return;
        uint changed = ClipboardNative.GetClipboardSequenceNumber();
        // Several notifications can report the same change; an unchanged sequence number means
        // there is nothing new, including after this side applied a received payload.
        if (changed == sequence) return;
        sequence = changed;
        // Clipboard data carrying the remote marker format is not sent back. A failure here means
        // the marker could not be registered, which stops the channel.
        try { if (ClipboardNative.IsRemote()) return; }
        catch (Exception error) { Fail(error); return; }
        // The version is claimed before capturing, e.g. clock 4 gives version 5 and marks this
        // side as owner. checked makes an overflow throw instead of wrapping.
        long version; lock (gate) { version = currentVersion = clock = checked(clock + 1); currentHost = host; if (pending != null) { pending.Dispose(); pending = null; } }
        ClipboardPayload captured = null;
        try
        {
            // Capture runs outside the lock because it may be slow; a null result means no
            // supported format.
            captured = ClipboardPayload.Capture();
            if (captured == null) { status("Unsupported clipboard format"); return; }
            lock (gate)
            {
                // A remote update that arrived during the capture makes this one stale, and the
                // finally disposes it.
                if (version != currentVersion || currentHost != host) return;
                // Clearing captured hands ownership to pending, so the finally does not dispose
                // it.
                pending = captured; pendingVersion = version; captured = null;
            }
            status("Preparing clipboard transfer…");
            outgoing.Set();
        }
        catch (Exception error) { status("Could not send clipboard data: " + error.Message); }
        finally { if (captured != null) captured.Dispose(); }
    }
    /// <summary>
    /// Sender loop on a pool thread. It writes receipts first, then at most one pending payload,
    /// and otherwise sleeps until outgoing or cancellation is signalled.
    /// </summary>
    private void Send()
    {
        try
        {
            var writer = new BinaryWriter(channel.Peer, Encoding.UTF8, true);
            while (!stopped.IsCancellationRequested)
            {
                Receipt receipt; ClipboardPayload payload; long version;
                lock (gate)
                {
                    receipt = receipts.Count == 0 ? null : receipts.Dequeue();
                    // A payload is taken only when no receipt is queued, so acknowledgements are
                    // never held behind a large transfer.
                    payload = receipt == null ? pending : null; version = pendingVersion;
                    if (payload != null) pending = null;
                }
                if (receipt != null)
                {
                    writer.Write((byte)2); writer.Write(receipt.Version); writer.Write(receipt.Result); continue;
                }
                if (payload != null)
                {
                    using (payload)
                    {
                        // Cancellation ends the loop through Fail, while any other preparation
                        // error only drops this payload.
                        try { payload.Prepare(stopped.Token); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error) { Notice("Could not send clipboard data: " + error.Message); continue; }
                        // Preparation may take time, so currency is checked again. lastSentVersion
                        // is set before the header is written, since a receipt may arrive once the
                        // peer reads it.
                        lock (gate) { if (version != currentVersion || currentHost != host) continue; lastSentVersion = version; }
                        // Frame kind 1 is the byte 1, then the 64-bit version, then whatever
                        // payload.Write puts on the stream.
                        writer.Write((byte)1); writer.Write(version); Notice("Sending clipboard data…");
                        payload.Write(channel.Peer, Progress("Sending"), stopped.Token, budget);
                    }
                    continue;
                }
                // Index 1 is the cancellation handle; index 0 means new work was queued.
                if (WaitHandle.WaitAny(new WaitHandle[] { outgoing, stopped.Token.WaitHandle }) == 1) break;
            }
        }
        catch (Exception error) { Fail(error); }
    }
    /// <summary>
    /// Receiver loop on a pool thread. It reads frames until cancellation or an error, which Fail
    /// turns into a disconnect.
    /// </summary>
    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(channel.Peer, Encoding.UTF8, true);
            while (!stopped.IsCancellationRequested)
            {
                // Every frame begins with a kind byte and a version of at least 1.
                byte kind = reader.ReadByte(); long version = reader.ReadInt64(); if (version < 1) throw new InvalidDataException("Invalid clipboard version.");
                if (kind == 2)
                {
                    // A receipt must name a version this side has sent and a known result.
                    // acknowledgedVersion only grows, so a late receipt cannot lower it.
                    byte result = reader.ReadByte(); bool current; lock (gate) { if (result > 2 || version > lastSentVersion) throw new InvalidDataException("Invalid clipboard receipt."); if (result == 1) acknowledgedVersion = Math.Max(acknowledgedVersion, version); current = version == currentVersion && currentHost == host; }
                    // Status is shown only for the version that still owns the clipboard here.
                    if (current) Notice(result == 1 ? "Clipboard ready on the remote PC · You can paste" : result == 0 ? "Newer clipboard data replaced this transfer" : "The remote PC did not update its clipboard. Copy again.");
                    continue;
                }
                if (kind != 1) throw new InvalidDataException("Unknown clipboard message.");
                lock (gate)
                {
                    // Updates must arrive in increasing order. long.MaxValue is refused so clock +
                    // 1 in Copied cannot overflow.
                    if (version <= lastRemoteVersion || version == long.MaxValue) throw new InvalidDataException("Out-of-order clipboard update.");
                    lastRemoteVersion = version; clock = Math.Max(clock, version);
                    // Ties go to the host: if both sides copied as version 5, the guest takes the
                    // host's copy and the host keeps its own.
                    if (version > currentVersion || (version == currentVersion && !host)) { currentVersion = version; currentHost = !host; }
                }
                // The sequence number before reading detects a local copy made while the payload
                // streams in.
                uint before = ClipboardNative.GetClipboardSequenceNumber();
                Notice("Receiving clipboard data. Wait before pasting…"); byte final = 0;
                // The payload is read to its end even if it will be skipped, which keeps the
                // stream positioned at the next frame header.
                using (var payload = ClipboardPayload.Read(channel.Peer, Progress("Receiving"), stopped.Token))
                    OnUi(() =>
                    {
                        bool current; lock (gate) current = version == currentVersion && currentHost != host;
                        // Applying is skipped when a newer version won or the clipboard changed
                        // during the transfer; final then stays 0.
                        if (!current || before != ClipboardNative.GetClipboardSequenceNumber())
                        { status("Incoming transfer skipped because newer clipboard data was available"); return; }
                        try
                        {
                            payload.Apply();
                            // Recording the sequence after Apply makes Copied ignore the change
                            // this side just made.
                            sequence = ClipboardNative.GetClipboardSequenceNumber();
                            final = 1; status("Clipboard received · You can paste on this PC");
                        }
                        catch (Exception error) { final = 2; status("Could not update the clipboard: " + error.Message); }
                    });
                // Each update queues one receipt; more than 16 unsent receipts ends the channel
                // rather than growing without bound.
                lock (gate) { if (receipts.Count >= 16) throw new IOException("Clipboard receipt queue is full."); receipts.Enqueue(new Receipt { Version = version, Result = final }); }
                outgoing.Set();
            }
        }
        catch (Exception error) { Fail(error); }
    }
    /// <summary>
    /// Returns a callback that reports at most once per 250 ms, but always on the last call, e.g.
    /// 3145728 of 10485760 bytes shows as 3.0 / 10.0 MiB.
    /// </summary>
    private Action<long, long> Progress(string direction)
    {
        var watch = Stopwatch.StartNew();
        return (done, total) =>
        {
            if (watch.ElapsedMilliseconds < 250 && done != total) return;
            watch.Restart(); Notice(string.Format("{0} files: {1:F1} / {2:F1} MiB", direction, done / 1048576.0, total / 1048576.0));
        };
    }
    private void OnUi(Action action)
    {
        if (stopped.IsCancellationRequested) return;
        // Cancellation is checked again on the UI thread because it may have happened while the
        // call was queued. The wait also ends on cancellation, so a Dispose on the UI thread,
        // which joins this worker, never waits for a call that waits for the UI thread.
        IAsyncResult call = ui.BeginInvoke((Action)(() => { if (!stopped.IsCancellationRequested) action(); }));
        if (WaitHandle.WaitAny(new[] { call.AsyncWaitHandle, stopped.Token.WaitHandle }) == 0) ui.EndInvoke(call);
    }
    /// <summary>
    /// Blocks the calling worker until the status is shown or the sync stops.
    /// </summary>
    private void Notice(string text) { OnUi(() => status(text)); }
    private void Fail(Exception error)
    {
        // Errors after cancellation come from shutdown and are not reported; only the first
        // failure is handled.
        if (stopped.IsCancellationRequested || Interlocked.Exchange(ref failed, 1) != 0) return;
        Trace.TraceError("Clipboard channel stopped: " + error);
        // Cancelling and stopping the channel ends both loops, and setting outgoing wakes a sender
        // waiting for work.
        stopped.Cancel(); channel.Stop(); outgoing.Set();
        try
        {
            // BeginInvoke does not wait, so a failing worker never blocks on a UI thread that may
            // be joining it.
            if (!ui.IsDisposed && ui.IsHandleCreated)
                ui.BeginInvoke((Action)(() =>
                {
                    if (!ui.IsDisposed)
                        status("Clipboard disconnected: " + error.Message + " Reconnect to restore clipboard sharing.");
                }));
        }
        catch (InvalidOperationException notice) { Trace.TraceWarning("Clipboard error UI unavailable: " + notice.Message); }
    }
    public void Dispose()
    {
        // Only the first call acts. Stopping comes before the joins so both workers can leave
        // their loops.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopped.Cancel(); channel.Stop(); outgoing.Set();
        try
        {
            // The finally still joins the receiver if the sender's join throws.
            try { if (sender != null) sender.GetAwaiter().GetResult(); }
            finally
            {
                if (receiver != null) receiver.GetAwaiter().GetResult();
            }
            // The listener goes on the UI thread without waiting for it, since that thread may
            // be waiting for this one.
            if (listener != null && !ui.IsDisposed && ui.IsHandleCreated)
                ui.BeginInvoke((Action)(() => listener.Dispose()));
        }
        finally
        {
            // A payload captured but never sent is released here; the events are disposed only
            // after both workers that use them have ended.
            lock (gate) { if (pending != null) { pending.Dispose(); pending = null; } }
            outgoing.Dispose(); stopped.Dispose();
        }
    }
}
/// <summary>
/// Hidden window that receives clipboard update messages and forwards each one to the callback on
/// the thread that created it.
/// </summary>
internal sealed class ClipboardListener : NativeWindow, IDisposable
{
    private readonly Action copied;
    internal ClipboardListener(Action copied)
    {
        this.copied = copied;
        // A parent of -3 (HWND_MESSAGE) makes this a message-only window. It receives clipboard
        // notifications without ever being shown. Mono has no message-only windows; there a
        // top-level window that is never shown does the same.
        CreateHandle(new CreateParams { Caption = "Remoto clipboard", Parent = Platform.IsMono ? IntPtr.Zero : new IntPtr(-3) });
        // The Win32 error code is read before the handle is destroyed, so the exception reports
        // the registration failure.
        if (!ClipboardNative.AddClipboardFormatListener(Handle))
        { int error = Marshal.GetLastWin32Error(); Platform.DestroyHandle(this); throw new Win32Exception(error, "Cannot listen for clipboard changes."); }
    }
    protected override void WndProc(ref Message message)
    {
        const int WM_CLIPBOARDUPDATE = 0x031D;
        if (message.Msg == WM_CLIPBOARDUPDATE) copied();
        base.WndProc(ref message);
    }
    public void Dispose()
    {
        // A zero handle means the window is already gone, which makes repeated calls harmless.
        if (Handle == IntPtr.Zero) return;
        if (!ClipboardNative.RemoveClipboardFormatListener(Handle))
            Trace.TraceError("Cannot remove clipboard listener: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        Platform.DestroyHandle(this);
    }
}
internal static class ClipboardNative
{
    internal const string RemoteFormatName = "AnyDesko.RemoteClipboard.1";
    /// <summary>
    /// Registered once when the class is first used; 0 means registration failed and is reported by
    /// IsRemote.
    /// </summary>
    private static readonly uint RemoteFormat = RegisterClipboardFormat(RemoteFormatName);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool RemoveClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern KernelHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(KernelHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, out int value, int length, out int returned);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int kind, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr buffer);
    internal static bool IsRemote()
    {
        if (RemoteFormat == 0) throw new Win32Exception("Cannot register the clipboard origin marker.");
        // True when the clipboard currently holds the marker format.
        return IsClipboardFormatAvailable(RemoteFormat);
    }
    internal static SecurityIdentifier InteractiveUser()
    {
        int session;
        using (Process process = Process.GetCurrentProcess()) session = process.SessionId;
        return InteractiveUser(session);
    }
    /// <summary>
    /// Looks up the session's user and domain names through WTS and translates them to a SID; an
    /// empty user name throws.
    /// </summary>
    private static SecurityIdentifier InteractiveUser(int session)
    {
        const int WTSUserName = 5, WTSDomainName = 7;
        string name = SessionString(session, WTSUserName), domain = SessionString(session, WTSDomainName);
        if (string.IsNullOrEmpty(name)) throw new IOException("Cannot identify the interactive clipboard user.");
        return (SecurityIdentifier)new NTAccount(domain, name).Translate(typeof(SecurityIdentifier));
    }
    /// <summary>
    /// Runs readFiles impersonating the interactive shell's user, so files are read with that
    /// user's rights. The shell token must belong to this process's session and not be elevated,
    /// and the impersonated identity is checked again before the callback runs.
    /// </summary>
    internal static void RunAsClipboardUser(Action readFiles)
    {
        int session;
        using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
        SecurityIdentifier user = InteractiveUser(session);
        IntPtr shell = GetShellWindow(); uint pid;
        if (shell == IntPtr.Zero || GetWindowThreadProcessId(shell, out pid) == 0) throw new IOException("Cannot identify the interactive shell for clipboard file access.");
        // Only limited query access to the shell process is requested, and only duplicate and
        // query rights on its token, the minimum for impersonation.
        const uint QueryLimitedInformation = 0x1000, Duplicate = 0x2, Query = 0x8;
        using (KernelHandle process = OpenProcess(QueryLimitedInformation, false, pid))
        {
            if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the interactive shell.");
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(process, Duplicate | Query, out token)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the interactive shell token.");
            using (token)
            {
                const int TokenElevation = 20, TokenSessionId = 12;
                // Token class 12 gives the session id and 20 the elevation flag, both 4-byte
                // values read by ReadTokenValue.
                if (ReadTokenValue(token, TokenSessionId) != session || ReadTokenValue(token, TokenElevation) != 0)
                    throw new UnauthorizedAccessException("Clipboard files require a non-elevated interactive shell.");
                WindowsIdentity.RunImpersonated(token, () =>
                {
                    // GetCurrent(true) returns null when the thread is not impersonating, so null
                    // fails the check along with a different user or an administrator.
                    using (WindowsIdentity current = WindowsIdentity.GetCurrent(true))
                        if (current == null || !user.Equals(current.User) || new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator))
                            throw new UnauthorizedAccessException("Cannot read clipboard files as the non-elevated interactive user.");
                    readFiles();
                });
            }
        }
    }
    /// <summary>
    /// Reads a token information class whose value fits in one 4-byte integer; a failing call
    /// throws with the Win32 error.
    /// </summary>
    private static int ReadTokenValue(SafeAccessTokenHandle token, int informationClass)
    {
        int value, returned;
        if (!GetTokenInformation(token, informationClass, out value, 4, out returned))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot verify the interactive shell token.");
        return value;
    }
    private static string SessionString(int session, int kind)
    {
        IntPtr value; int bytes;
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, kind, out value, out bytes))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot identify the interactive session.");
        // The WTS buffer is freed even if the string conversion throws.
        try { return Marshal.PtrToStringUni(value); }
        finally { WTSFreeMemory(value); }
    }
}
/// <summary>
/// Keeps the system from sleeping while an instance exists, then restores the earlier execution
/// state.
/// </summary>
internal sealed class SessionWakeLock : IDisposable
{
    private const uint SystemRequired = 0x00000001, Continuous = 0x80000000;
    private readonly uint previousState;
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    internal SessionWakeLock()
    {
        // The return value is the previous state, and 0 signals failure.
        previousState = SetThreadExecutionState(Continuous | SystemRequired);
        if (previousState == 0) throw new InvalidOperationException("Windows could not prevent the remote PC from going to sleep.");
    }
    public void Dispose()
    {
        // Continuous is added so the restored state persists after the call rather than acting
        // only once.
        if (SetThreadExecutionState(previousState | Continuous) == 0)
            throw new InvalidOperationException("Windows could not restore the remote PC's sleep behavior.");
    }
}
