using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

// The startup update check against the update stand-in, with the address it is given at start.
public class UpdateTests
{
    /// <summary>
    /// The port is released before the server binds it.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    static string Manifest(string version, string hash, string signature)
    {
        // Name, version, digest and signature, each on its own line.
        return "AnyCalrefen\n" + version + "\n" + hash + "\n" + signature + "\n";
    }

    [Fact]
    public void StartupCheckRefusesMalformedAndUnsignedManifestsAndAnUnreachableServer()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), latest = Path.Combine(folder, "latest.txt");
        Directory.CreateDirectory(folder);
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "update-server.sh"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        int port = FreePort();
        // StartupUpdate takes its address from this variable.
        Environment.SetEnvironmentVariable("ALMETIA_UPDATE_URL", "http://127.0.0.1:" + port + "/");
        using (Process server = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(root, "stubs", "update-server.sh") + "\" \"" + folder + "\" " + port) { UseShellExecute = false }))
        {
            try
            {
                // Waits up to about 10 seconds for the server to listen.
                for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { System.Threading.Thread.Sleep(100); } }
                // Sixty-four upper-case hex digits; a 384-byte signature.
                string hash = new string('A', 64), signature = Convert.ToBase64String(new byte[384]);
                // Name, version of four parts, upper-case hex digest, signature, each line ended.
                foreach (string malformed in new[] { "not a manifest\n", Manifest("9.0", hash, signature), Manifest("9.0.0.0", hash.ToLowerInvariant(), signature),
                    Manifest("9.0.0.0", hash, signature).TrimEnd('\n') })
                {
                    File.WriteAllText(latest, malformed);
                    Assert.Throws<InvalidDataException>(() => StartupUpdate.AllowStartup(true));
                }
                // Well formed, but no key here can sign it.
                File.WriteAllText(latest, Manifest("9.0.0.0", hash, signature));
                Assert.Throws<CryptographicException>(() => StartupUpdate.AllowStartup(true));
                File.Delete(latest);
                // With the manifest gone, the request itself fails.
                Assert.Throws<HttpRequestException>(() => StartupUpdate.AllowStartup(true));
            }
            finally { server.Kill(); }
        }
        // Once the server is gone, a refused connection surfaces as HttpRequestException too.
        Assert.Throws<HttpRequestException>(() => StartupUpdate.AllowStartup(true));
    }
}
