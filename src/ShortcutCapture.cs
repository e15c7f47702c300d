using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// A low-level keyboard hook for "Send Windows shortcuts": every key, Alt+Tab and the Windows key
// included, goes to the callback first, which returns true to keep it from this PC. The callback
// gets the key, its scan code and flags 1 (key up) and 2 (extended), as ViewerWindow sends them.
internal sealed class ShortcutCapture : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const uint LlkhfExtended = 0x01, LlkhfUp = 0x80;
    private readonly Func<Keys, byte, byte, bool> capture;
    private readonly HookProc callback;
    private IntPtr hook;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInfo { internal uint Key; internal uint Scan; internal uint Flags; internal uint Time; internal IntPtr Extra; }

    private delegate IntPtr HookProc(int code, IntPtr message, ref KeyboardInfo info);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int kind, HookProc callback, IntPtr module, uint thread);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, ref KeyboardInfo info);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    internal ShortcutCapture(Func<Keys, byte, byte, bool> capture)
    {
        this.capture = capture;
        // The delegate is kept in a field so the collector cannot free it while Windows calls it.
        callback = Filter;
        using (Process process = Process.GetCurrentProcess())
            hook = SetWindowsHookEx(WhKeyboardLl, callback, GetModuleHandle(process.MainModule.ModuleName), 0);
        if (hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows shortcuts cannot be captured.");
    }

    private IntPtr Filter(int code, IntPtr message, ref KeyboardInfo info)
    {
        // A negative code, or a key that another program injected with a zero scan code, passes on.
        if (code >= 0 && info.Scan != 0 && info.Scan <= 255)
        {
            byte flags = (byte)(((info.Flags & LlkhfUp) != 0 ? 1 : 0) | ((info.Flags & LlkhfExtended) != 0 ? 2 : 0));
            if (capture((Keys)info.Key, (byte)info.Scan, flags)) return new IntPtr(1);
        }
        return CallNextHookEx(hook, code, message, ref info);
    }

    public void Dispose()
    {
        if (hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }
}
