/*
 * Decides at startup whether this process may keep running or must hand over to a newer signed
 * build. AllowStartup runs CheckAsync, silently at sign-in or behind a small progress dialog.
 * CheckAsync downloads a signed manifest, and when it names a newer version it fetches the
 * executable, checks its SHA-256, installs it through InstallExecutable and starts it with
 * RestartArgument. The new process recognises itself through IsRestart. A false result from
 * AllowStartup tells the caller to stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>Installs a newer executable before the current process continues.</summary>
internal static class StartupUpdate
{
    // Read by InstalledVersion, so it is set first.
    static readonly Assembly ClientAssembly = typeof(StartupUpdate).Assembly;
    internal static readonly Version InstalledVersion = ClientAssembly.GetName().Version;

    /// <summary>
    /// An empty base URL turns updating off: AllowStartup lets startup continue and IsRestart is
    /// always false.
    /// </summary>
    static readonly string UpdateUri = UpdateConfig.BaseUrl;
    /// <summary>
    /// Passed as the first argument to the installed build, followed by "--at-sign-in" at sign-in,
    /// which is why IsRestart expects two arguments then. The second argument's text is not
    /// checked.
    /// </summary>
    const string RestartArgument = "--after-update";
    /// <summary>
    /// One 32 MiB cap serves both the download buffer limit and the length check in VerifyHash.
    /// </summary>
    const int MaximumExecutableBytes = 32 * 1024 * 1024;

    static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AnyCalrefen");

    /// <summary>True for the process that an update restart started from its exact write-protected location.</summary>
    internal static bool IsRestart(string[] args, bool atSignIn) =>
        args.Length == (atSignIn ? 2 : 1) && args[0] == RestartArgument && UpdateUri.Length > 0 &&
        string.Equals(Path.GetDirectoryName(ClientAssembly.Location), InstallDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs the check without a window at sign-in, otherwise behind a dialog that stays open while the check is in flight.</summary>
    internal static bool AllowStartup(bool atSignIn)
    {
        // No update source configured, so the current build always runs.
        if (UpdateUri.Length == 0) return true;
        if (atSignIn)
        {
            // Task.Run keeps CheckAsync's continuations off the calling thread, which GetResult
            // blocks. Any failure propagates to the caller as an exception.
            return Task.Run(() => CheckAsync(null, CancellationToken.None, true)).GetAwaiter().GetResult();
        }
        // Stays false after a failure or cancellation, so the caller stops instead of running an
        // unchecked build.
        bool start = false;
        // Lets the handler tell the dialog's own Close in the finally block apart from a user
        // closing it mid-check.
        bool completed = false;
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        {
            using (Form window = new Form
            {
                Text = "Almetia",
                Icon = AppTheme.Icon,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = AppTheme.Background,
            })
            using (Label status = AppTheme.Caption("Checking for updates…", padding: true))
            {
                status.Dock = DockStyle.Fill;
                window.Padding = new Padding(24);
                window.Controls.Add(status);
                window.FormClosing += (_, args) =>
                {
                    // A user close while the check is running is refused and turned into
                    // cancellation. The window then closes from the finally block once CheckAsync
                    // unwinds.
                    if (!completed && args.CloseReason == CloseReason.UserClosing)
                    {
                        args.Cancel = true;
                        cancel.Cancel();
                    }
                };
                window.Shown += async (_, __) =>
                {
                    try
                    {
                        // The await resumes on the UI thread, so the callback may set the label
                        // directly. True means no newer version and this process continues.
                        start = await CheckAsync(version => status.Text = "Updating to " + version + "…", cancel.Token, false);
                    }
                    catch (Exception ex)
                    {
                        // A user cancellation exits quietly with start still false. The finally
                        // block still closes the window.
                        if (ex is OperationCanceledException && cancel.IsCancellationRequested) return;
                        // A non-zero exit code marks the failed update for whoever launched the
                        // process.
                        Environment.ExitCode = 1;
                        MessageBox.Show(window, ex.Message, "Almetia | Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        completed = true;
                        window.Close();
                    }
                };
                // Blocks until the window closes, which happens only after the check has
                // completed.
                Application.Run(window);
            }
        }
        return start;
    }

    /// <summary>Downloads, verifies, installs, and starts the newest signed release when it is newer than the current one.</summary>
    static async Task<bool> CheckAsync(Action<Version> downloading, CancellationToken cancellation, bool atSignIn)
    {
        Uri remote = new Uri(UpdateUri);
        // "latest.txt" resolves relative to the base URI, so the base needs a trailing slash to
        // keep its last path segment. The manifest is capped at 2048 bytes and 8 seconds.
        byte[] manifest =
            await DownloadAsync(new Uri(remote, "latest.txt"), 2048, 8, cancellation);
        cancellation.ThrowIfCancellationRequested();
        Release release = Release.Parse(manifest);
        if (release.Version <= InstalledVersion) return true;
        downloading?.Invoke(release.Version);
        string directory = InstallDirectory;
        // An empty Program Files path would leave only a relative folder name, which could resolve
        // under the working directory.
        if (!Path.IsPathRooted(directory)) throw new IOException("The Program Files folder is unavailable.");
        Directory.CreateDirectory(directory);
        // Rejects a junction or symbolic link, so files cannot be written through a redirected
        // folder.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid update folder.");
        string destination = Path.Combine(directory, release.FileName);
        // A file that is already present is reused without downloading. It is still hash-checked
        // below before it is started.
        if (!File.Exists(destination))
        {
            byte[] contents = await DownloadAsync(
                new Uri(remote, release.FileName), MaximumExecutableBytes, 40, cancellation);
            // Checked in memory, so bytes that fail the hash are never written to disk.
            using (MemoryStream verified = new MemoryStream(contents, false)) release.VerifyHash(verified);
            cancellation.ThrowIfCancellationRequested();
            InstallExecutable(destination, contents);
        }
        cancellation.ThrowIfCancellationRequested();
        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid update file path.");
        // FileShare.Read blocks writers while the file is hashed and launched, so the verified
        // bytes are the ones that run.
        using (FileStream installed = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            release.VerifyHash(installed);
            string start = atSignIn ? RestartArgument + " --at-sign-in" : RestartArgument;
            // Disposing only releases the process handle; the started build keeps running.
            using (Process restarted = Process.Start(new ProcessStartInfo(destination, start)
            {
                UseShellExecute = false,
                WorkingDirectory = directory,
            }) ?? throw new IOException("Could not start the new version."))
            {
            }
        }
        // The new build is running, so the caller must not continue.
        return false;
    }

    /// <summary>Publishes an executable under its hash-derived name without exposing a partial file.</summary>
    internal static void InstallExecutable(string destination, byte[] contents, FileSecurity security = null)
    {
        // Same folder as the destination, so File.Move is a rename on one volume.
        string temporary = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
        bool published = false;
        try
        {
            // Write-once: Create (not CreateNew) would truncate a file that raced in and overwrite a process Windows has opened.
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only once CreateNew has succeeded. If the name already exists, CreateNew
                // throws and the finally block leaves the other file alone.
                published = true;
                output.Write(contents, 0, contents.Length);
                // Writes the bytes through to disk before the rename makes them visible.
                output.Flush(true);
            }
            // The access rules are applied before publishing, so the final name never carries
            // default permissions.
            if (security != null) File.SetAccessControl(temporary, security);
            try
            {
                File.Move(temporary, destination);
            }
            catch (IOException failure)
            {
                // A concurrent installer won the race. Its content is verified by the hash-derived name.
                if (failure.HResult != unchecked((int)0x80070050) && failure.HResult != unchecked((int)0x800700B7)) throw;
            }
        }
        finally
        {
            // After a successful move the temporary name is gone, and File.Delete ignores a
            // missing file.
            if (published) File.Delete(temporary);
        }
    }

    /// <summary>The newest executable the server offers, named by the digest of its exact bytes.</summary>
    sealed class Release
    {
        internal readonly Version Version;
        readonly string hash;

        internal string FileName => "AnyCalrefen-" + Version + "-" + hash + ".exe";

        private Release(Version version, string hash)
        {
            Version = version;
            this.hash = hash;
        }

        internal static Release Parse(byte[] manifest)
        {
            // Expects exactly "AnyCalrefen", the version, the hash and a base64 signature, each
            // ending in '\n', so there are five parts with an empty last part. A missing final
            // newline or any extra line is rejected.
            string[] lines = Encoding.ASCII.GetString(manifest).Split('\n');
            if (lines.Length != 5 || lines[0] != "AnyCalrefen" || lines[4] != "" ||
                !Version.TryParse(lines[1], out Version version) || version.Revision < 0 ||
                lines[1] != version.ToString(4) || !Regex.IsMatch(lines[2], @"\A[0-9A-F]{64}\z"))
            {
                throw new InvalidDataException("Invalid update manifest.");
            }
            // Rebuilds the first three lines byte for byte, so the signature binds the name,
            // version and hash together.
            byte[] signed = Encoding.ASCII.GetBytes(string.Join("\n", lines, 0, 3) + "\n");
            using (RSA key = RSA.Create())
            {
                key.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(UpdateConfig.Modulus),
                    Exponent = Convert.FromBase64String(UpdateConfig.Exponent),
                });
                // Invalid base64 in the signature line throws FormatException rather than
                // CryptographicException.
                if (!key.VerifyData(signed, Convert.FromBase64String(lines[3]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("Invalid update signature.");
            }
            return new Release(version, lines[2]);
        }

        internal void VerifyHash(Stream data)
        {
            // The digest is computed from the stream's current position, which is the start for
            // both callers' freshly opened streams.
            using (SHA256 digest = SHA256.Create())
                if (data.Length > MaximumExecutableBytes || !Transport.Matches(Transport.ParseHex(hash), digest.ComputeHash(data)))
                    throw new CryptographicException("The update file does not match the signed release.");
        }
    }

    static async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, int seconds, CancellationToken cancellation)
    {
        using (HttpClientHandler handler = new HttpClientHandler())
        {
            // Redirects are not followed, so a 3xx response reaches the status check and fails.
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            handler.SslProtocols = SslProtocols.Tls12;
            using (HttpClient client = new HttpClient(handler))
            {
                // A larger response body fails with HttpRequestException instead of being
                // buffered.
                client.MaxResponseContentBufferSize = maximumBytes;
                client.Timeout = TimeSpan.FromSeconds(seconds);
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(uri, cancellation))
                    {
                        // Only 200 counts as success; any other status, including 204, throws.
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                            throw new HttpRequestException("The update server returned HTTP " + (int)response.StatusCode + ".");
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Without a caller request, the cancellation comes from client.Timeout and is
                    // reported as TimeoutException.
                    if (cancellation.IsCancellationRequested) throw;
                    throw new TimeoutException("The update server did not respond in time.");
                }
            }
        }
    }
}
