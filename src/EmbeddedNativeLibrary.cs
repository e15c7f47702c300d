/*
 * Copies a named DLL out of the executing assembly's resources into a temp directory keyed by its
 * SHA-256 digest, hashes the file on disk again, loads it, and returns an object that binds its
 * exports as delegates. Load does extraction and loading under a session-local mutex, so
 * concurrent processes don't race to write the same build. The instance keeps the module handle
 * and a read stream on the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

/// <summary>Extracts, verifies and loads a native component embedded in the executing assembly.</summary>
internal sealed class EmbeddedNativeLibrary
{
    private readonly IntPtr module;
    /// <summary>
    /// This stays open for the object's lifetime. Because it was opened with FileShare.Read, later
    /// opens for writing fail, so the hashed file can't be rewritten while the module is in use.
    /// </summary>
    private readonly FileStream verifiedFile;

    private EmbeddedNativeLibrary(IntPtr module, FileStream verifiedFile)
    {
        this.module = module;
        this.verifiedFile = verifiedFile;
    }

    internal static EmbeddedNativeLibrary Load(string component)
    {
        string file = component + ".dll";
        byte[] bytes;
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
        {
            if (resource == null) throw new InvalidOperationException("Missing embedded component: " + file);
            using (var memory = new MemoryStream())
            {
                resource.CopyTo(memory);
                bytes = memory.ToArray();
            }
        }
        // The hash in the directory name makes each build use a separate cache entry.
        byte[] expected;
        using (var sha = SHA256.Create()) expected = sha.ComputeHash(bytes);
        string digest = Transport.Hex(expected);
        string directory = Path.Combine(Path.GetTempPath(), component, digest);
        string cached = Path.Combine(directory, file);
        // The mutex name joins the component and digest, so only processes loading the same build
        // wait on each other. A wait over 10 seconds throws TimeoutException.
        using (var gate = new Mutex(false, @"Local\" + component + "." + digest))
        {
            if (!gate.WaitOne(10000)) throw new TimeoutException("Timed out initializing " + component + ".");
            try
            {
                Directory.CreateDirectory(directory);
                // An existing file is reused as it is. If that file is damaged, the hash check
                // below throws rather than rewriting it.
                if (!File.Exists(cached))
                    using (var output = new FileStream(cached, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        output.Write(bytes, 0, bytes.Length);
                FileStream verified = new FileStream(cached, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    // The digest is recomputed through the same stream that stays open, so the
                    // check covers the file as it is now locked.
                    using (var sha = SHA256.Create())
                        if (!Transport.Matches(expected, sha.ComputeHash(verified))) throw new InvalidDataException("The cached component has changed: " + component);
                    IntPtr handle = LoadLibraryEx(cached, IntPtr.Zero, 0x00000800);
                    if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not load " + component + ".");
                    return new EmbeddedNativeLibrary(handle, verified);
                }
                catch
                {
                    // On any failure the stream is closed. On success, its ownership passes to the
                    // new instance.
                    verified.Dispose();
                    throw;
                }
            }
            finally { gate.ReleaseMutex(); }
        }
    }

    internal T Export<T>(string name) where T : class
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new EntryPointNotFoundException(verifiedFile.Name + ": " + name);
        // The cast goes through object because T is only constrained to class. T must be a
        // delegate type or the conversion fails.
        return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
}
