using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// What Mono lacks on the program's own paths, each with the fewest lines that let the calling
// code run there; on Windows every member passes straight to the framework.
internal static class Platform
{
    internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    const string MonoSecurity = ", Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

    // Mono's X11 keyboard puts the X keycode where Windows has the scan code. X keycodes of the
    // evdev keymap are Linux key codes plus 8, which equal the PC scan codes for the main block;
    // the extended keys (bit 24) have codes of their own.
    static readonly int[] ExtendedKeys = { 96, 97, 98, 99, 100, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 125, 126, 127 };
    static readonly int[] ExtendedScans = { 0x1C, 0x1D, 0x35, 0x37, 0x38, 0x47, 0x48, 0x49, 0x4B, 0x4D, 0x4F, 0x50, 0x51, 0x52, 0x53, 0x5B, 0x5C, 0x5D };
    internal static long KeyData(long lparam)
    {
        if (!IsMono) return lparam;
        int code = (int)(lparam >> 16 & 0xFF) - 8, index = Array.IndexOf(ExtendedKeys, code);
        long scan = index >= 0 ? ExtendedScans[index] | 0x100 : code > 0 && code < 0x59 ? code : 0;
        return lparam & ~0x1FF0000L | scan << 16;
    }

    // UnicastIPAddressInformation.PrefixLength is not implemented in Mono; its IPv4Mask is.
    internal static int PrefixLength(System.Net.NetworkInformation.UnicastIPAddressInformation address)
    {
        if (!IsMono) return address.PrefixLength;
        int bits = 0;
        foreach (byte part in address.IPv4Mask.GetAddressBytes()) for (int rest = part; rest != 0; rest >>= 1) bits += rest & 1;
        return bits;
    }

    /// <summary>
    /// Mono has no WindowsIdentity.User. Its stand-in names the account and the profile, because
    /// a profile (its HOME) is what separates two users on one machine there.
    /// </summary>
    internal static string Sid(WindowsIdentity identity)
    {
        if (!IsMono) return identity.User.Value;
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity.Name + "\n" +
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        return "S-1-5-21-" + BitConverter.ToUInt32(hash, 0) + "-" + BitConverter.ToUInt32(hash, 4) + "-" + BitConverter.ToUInt32(hash, 8);
    }

    /// <summary>
    /// Mono has no CertificateRequest; Mono.Security builds the same self-signed RSA certificate.
    /// </summary>
    internal static X509Certificate2 CreateIdentity(string name, TimeSpan lifetime)
    {
        // Mono loads no private key from a PFX when one of the key's numbers begins with a zero
        // byte (about one key in a hundred); such a key is made again.
        X509Certificate2 identity;
        while (!(identity = CreateMonoIdentity(name, lifetime)).HasPrivateKey) identity.Dispose();
        return identity;
    }

    static X509Certificate2 CreateMonoIdentity(string name, TimeSpan lifetime)
    {
        using (RSA rsa = new RSACryptoServiceProvider(2048))
        {
            dynamic builder = Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509CertificateBuilder" + MonoSecurity), (byte)3);
            byte[] serial = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7F;
            builder.SerialNumber = serial;
            builder.IssuerName = builder.SubjectName = "CN=" + name;
            builder.NotBefore = DateTime.UtcNow.AddMinutes(-5);
            builder.NotAfter = DateTime.UtcNow.Add(lifetime);
            builder.SubjectPublicKey = (AsymmetricAlgorithm)rsa;
            builder.Hash = "SHA256";
            byte[] certificate = builder.Sign((AsymmetricAlgorithm)rsa);
            dynamic pfx = Activator.CreateInstance(Type.GetType("Mono.Security.X509.PKCS12" + MonoSecurity));
            pfx.Password = "";
            pfx.AddCertificate((dynamic)Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509Certificate" + MonoSecurity), certificate));
            pfx.AddPkcs8ShroudedKeyBag((AsymmetricAlgorithm)rsa);
            return Transport.LoadIdentity(pfx.GetBytes());
        }
    }

    /// <summary>
    /// Mono destroys only the windows of controls and throws for any other NativeWindow; there the
    /// handle is let go, and the window, never shown, goes with its parent or the process.
    /// </summary>
    internal static void DestroyHandle(NativeWindow window)
    {
        if (IsMono) window.ReleaseHandle(); else window.DestroyHandle();
    }

    /// <summary>
    /// Mono's Windows Forms has no per-monitor DPI members; there the system DPI applies.
    /// </summary>
    internal static int DeviceUnits(Control control, int value)
    {
        return IsMono ? (int)Math.Round(value * DeviceDpi(control) / 96F) : WindowsDeviceUnits(control, value);
    }

    internal static int DeviceDpi(Control control)
    {
        if (!IsMono) return WindowsDeviceDpi(control);
        using (Graphics graphics = control.CreateGraphics()) return (int)graphics.DpiX;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int WindowsDeviceUnits(Control control, int value) { return control.LogicalToDeviceUnits(value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int WindowsDeviceDpi(Control control) { return control.DeviceDpi; }

    /// <summary>
    /// Mono's named events reach only their own process. There the running instance listens on
    /// loopback, its port kept in a file named for the event, and a signalled handle opened here
    /// reaches it when disposed.
    /// </summary>
    internal static EventWaitHandle CreateEvent(string name, out bool first)
    {
        EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out first);
        if (!IsMono || !first) return handle;
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(EventFile(name), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        new Thread(delegate()
        {
            while (true)
                using (TcpClient signal = listener.AcceptTcpClient())
                    if (signal.GetStream().ReadByte() == 1) handle.Set();
        }) { IsBackground = true }.Start();
        return handle;
    }

    internal static bool TryOpenEvent(string name, out EventWaitHandle existing)
    {
        if (!IsMono) return EventWaitHandle.TryOpenExisting(name, out existing);
        existing = null;
        TcpClient client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(EventFile(name)))); }
        catch (Exception error) when (error is IOException || error is SocketException || error is FormatException)
        {
            client.Close();
            return false;
        }
        existing = new LoopbackEvent(client);
        return true;
    }

    static string EventFile(string name)
    {
        return Path.Combine(Path.GetTempPath(), name.Replace('\\', '.') + ".port");
    }

    sealed class LoopbackEvent : EventWaitHandle
    {
        readonly TcpClient client;
        internal LoopbackEvent(TcpClient client) : base(false, EventResetMode.ManualReset) { this.client = client; }
        protected override void Dispose(bool explicitDisposing)
        {
            try { if (WaitOne(0)) client.GetStream().WriteByte(1); }
            catch (IOException) { }
            client.Close();
            base.Dispose(explicitDisposing);
        }
    }
}
