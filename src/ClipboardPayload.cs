using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

// One clipboard copy in transit: text, an image (sent as PNG) or a list of files and folders.
// Stream form: the kind (1 text, 2 image, 3 files); text and image carry an 8-byte length and
// their bytes; files carry a count, then per entry its relative path and length (-1 for a
// folder), then every file's bytes in the same order.
internal sealed class ClipboardPayload : IDisposable
{
    private const byte Text = 1, Image = 2, Files = 3;
    private const int MaxEntries = 10000, Chunk = 65536;
    private const long MaxInline = 256L * 1024 * 1024, MaxTotal = 8L * 1024 * 1024 * 1024;
    private readonly byte kind;
    private byte[] data;
    private readonly StringCollection roots;
    private readonly List<KeyValuePair<string, long>> entries = new List<KeyValuePair<string, long>>();
    private readonly List<string> sources = new List<string>();
    private string folder;

    private ClipboardPayload(byte kind, byte[] data, StringCollection roots) { this.kind = kind; this.data = data; this.roots = roots; }

    /// <summary>
    /// Reads the local clipboard on the UI thread; null when it holds none of the three forms.
    /// Files are only named here and read in Prepare, off the UI thread.
    /// </summary>
    internal static ClipboardPayload Capture()
    {
        // Mono answers yes to every Contains for any clipboard, so each form is also read.
        StringCollection files = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null;
        if (files != null && files.Count > 0) return new ClipboardPayload(Files, null, files);
        if (Clipboard.ContainsImage())
            using (System.Drawing.Image image = Clipboard.GetImage())
            using (MemoryStream png = new MemoryStream())
                if (image != null)
                {
                    image.Save(png, ImageFormat.Png);
                    return new ClipboardPayload(Image, png.ToArray(), null);
                }
        if (Clipboard.ContainsText()) return new ClipboardPayload(Text, Encoding.UTF8.GetBytes(Clipboard.GetText()), null);
        return null;
    }

    /// <summary>
    /// Lists the copied files and folders as the signed-in user may read them.
    /// </summary>
    internal void Prepare(CancellationToken stopped)
    {
        if (kind != Files) return;
        ClipboardNative.RunAsClipboardUser(delegate
        {
            foreach (string root in roots)
            {
                string parent = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                if (Directory.Exists(root))
                {
                    Add(parent, root, -1);
                    foreach (string item in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
                    {
                        stopped.ThrowIfCancellationRequested();
                        Add(parent, item, Directory.Exists(item) ? -1 : new FileInfo(item).Length);
                    }
                }
                else Add(parent, root, new FileInfo(root).Length);
            }
        });
    }

    private void Add(string parent, string path, long length)
    {
        if (entries.Count == MaxEntries) throw new IOException("Too many files to send.");
        entries.Add(new KeyValuePair<string, long>(path.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar), length));
        sources.Add(path);
    }

    internal void Write(Stream stream, Action<long, long> progress, CancellationToken stopped, ClipboardBudget budget)
    {
        BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(kind);
        if (kind != Files)
        {
            writer.Write((long)data.Length);
            Copy(new MemoryStream(data, false), stream, data.Length, 0, data.Length, progress, stopped, budget);
            return;
        }
        long total = 0;
        writer.Write(entries.Count);
        foreach (KeyValuePair<string, long> entry in entries)
        {
            writer.Write(entry.Key.Replace(Path.DirectorySeparatorChar, '/')); writer.Write(entry.Value);
            if (entry.Value > 0) total += entry.Value;
        }
        long done = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Value < 0) continue;
            using (FileStream file = new FileStream(sources[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                done = Copy(file, stream, entries[i].Value, done, total, progress, stopped, budget);
        }
        progress(total, total);
    }

    /// <summary>
    /// Reads one payload to its end; files land in a fresh temporary folder that Dispose removes.
    /// A path that leaves that folder, or sizes past the limits, end the channel.
    /// </summary>
    internal static ClipboardPayload Read(Stream stream, Action<long, long> progress, CancellationToken stopped)
    {
        BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
        byte kind = reader.ReadByte();
        if (kind == Text || kind == Image)
        {
            long length = reader.ReadInt64();
            if (length < 0 || length > MaxInline) throw new InvalidDataException("Invalid clipboard data size.");
            MemoryStream data = new MemoryStream((int)length);
            Copy(stream, data, length, 0, length, progress, stopped, null);
            return new ClipboardPayload(kind, data.ToArray(), null);
        }
        if (kind != Files) throw new InvalidDataException("Unknown clipboard data.");
        int count = reader.ReadInt32();
        if (count < 1 || count > MaxEntries) throw new InvalidDataException("Invalid clipboard file count.");
        ClipboardPayload payload = new ClipboardPayload(Files, null, new StringCollection());
        try
        {
            payload.folder = Path.Combine(Path.GetTempPath(), "Almetia clipboard", Guid.NewGuid().ToString("N"));
            string root = Path.GetFullPath(payload.folder) + Path.DirectorySeparatorChar;
            long total = 0;
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString(); long length = reader.ReadInt64();
                string path = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                if (name.Length == 0 || Path.IsPathRooted(name) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || length < -1)
                    throw new InvalidDataException("Invalid clipboard file name.");
                if (length > 0) total += length;
                if (total > MaxTotal) throw new InvalidDataException("Clipboard files are too large.");
                payload.entries.Add(new KeyValuePair<string, long>(name, length)); payload.sources.Add(path);
                // Only top-level entries are put on the clipboard; their contents come along.
                if (name.IndexOf('/') < 0) payload.roots.Add(path);
            }
            long done = 0;
            for (int i = 0; i < count; i++)
            {
                if (payload.entries[i].Value < 0) { Directory.CreateDirectory(payload.sources[i]); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(payload.sources[i]));
                using (FileStream file = new FileStream(payload.sources[i], FileMode.Create, FileAccess.Write, FileShare.None))
                    done = Copy(stream, file, payload.entries[i].Value, done, total, progress, stopped, null);
            }
            progress(total, total);
            return payload;
        }
        catch { payload.Dispose(); throw; }
    }

    private static long Copy(Stream from, Stream to, long length, long done, long total, Action<long, long> progress, CancellationToken stopped, ClipboardBudget budget)
    {
        byte[] buffer = new byte[Chunk];
        while (length > 0)
        {
            stopped.ThrowIfCancellationRequested();
            int count = (int)Math.Min(buffer.Length, length);
            if (budget != null) budget.Wait(count, stopped);
            int read = from.Read(buffer, 0, count);
            if (read == 0) throw new EndOfStreamException();
            to.Write(buffer, 0, read);
            length -= read; done += read;
            if (progress != null && total > 0) progress(done, total);
        }
        return done;
    }

    /// <summary>
    /// Puts the payload on this PC's clipboard, marked as remote so that it is not sent back.
    /// </summary>
    internal void Apply()
    {
        DataObject value = new DataObject();
        if (kind == Text) value.SetText(Encoding.UTF8.GetString(data), TextDataFormat.UnicodeText);
        else if (kind == Image) using (MemoryStream png = new MemoryStream(data, false)) value.SetImage(new Bitmap(png));
        else
        {
            value.SetFileDropList(roots);
            // Pasted files stay in the temporary folder after the payload is gone.
            folder = null;
        }
        value.SetData(ClipboardNative.RemoteFormatName, new MemoryStream(new byte[] { 1 }));
        Clipboard.SetDataObject(value, true);
    }

    public void Dispose()
    {
        data = null;
        if (folder == null) return;
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        folder = null;
    }
}

// A kernel object handle closed with CloseHandle.
internal sealed class KernelHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private KernelHandle() : base(true) { }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    protected override bool ReleaseHandle() { return CloseHandle(handle); }
}
