/*
 * Keeps one user's client state and shows the recent connections with their presence. The device
 * certificate, license token, connection history and failure report are files under local
 * application data. The access password is a DPAPI blob in a machine-wide registry key, stored
 * under the user's SID. Each file access runs inside Locked, a per-user named mutex, and each file
 * write goes through WriteAtomic, which fills a temporary file and moves it over the target.
 * PresenceProbe sends the stored codes and fingerprints in one request and maps the reply bytes to
 * states. RecentConnectionList draws the entries as rows carrying those states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RelayControl;

// The client's single critical secret is the self-issued device certificate. Its private key is
// only stored wrapped by DPAPI.
static class ClientStore
{
    static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenroNia");
    static readonly string IdentityPath = Path.Combine(DirectoryPath, "identity.dat");
    static readonly string HistoryPath = Path.Combine(DirectoryPath, "history.json");
    static readonly string LicensePath = Path.Combine(DirectoryPath,
        "license-" + "C7D89CBFA65BD929B1E48E40452222F0D228A40008EDB35D14D81BDE6641455C".ToLowerInvariant() + ".dat");
    // Per-user DPAPI blobs stored under each user's SID in a key that only administrators
    // and SYSTEM may write.
    const string AccessPolicyKey = @"SOFTWARE\Remoto Access Policy";
    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);

    /// <summary>
    /// Returns the stored certificate or creates and persists a new one. The lock makes a second
    /// process wait and then find the file, rather than both processes writing different
    /// identities.
    /// </summary>
    internal static X509Certificate2 OpenIdentity()
    {
        return Locked(delegate
        {
            if (File.Exists(IdentityPath))
            {
                // If the stored blob cannot be unprotected or loaded, the exception propagates and
                // no new identity replaces the file.
                return Transport.LoadIdentity(ProtectedData.Unprotect(
                    File.ReadAllBytes(IdentityPath), null, DataProtectionScope.CurrentUser));
            }
            // 18250 days is 50 years of 365 days.
            X509Certificate2 fresh = Transport.CreateIdentity("ZenroNia Device", TimeSpan.FromDays(18250));
            try
            {
                // An empty password rather than none: Mono cannot read back a PFX exported without.
                byte[] pfx = fresh.Export(X509ContentType.Pfx, "");
                try
                {
                    byte[] encrypted = ProtectedData.Protect(pfx, null, DataProtectionScope.CurrentUser);
                    WriteAtomic(IdentityPath, delegate(FileStream file) { file.Write(encrypted, 0, encrypted.Length); });
                }
                finally
                {
                    // The plain PFX bytes are wiped whether or not the protected write succeeded.
                    Array.Clear(pfx, 0, pfx.Length);
                }
                return fresh;
            }
            catch
            {
                // A certificate that could not be persisted is disposed, so the caller never gets
                // an identity that a later call would not load again.
                fresh.Dispose();
                throw;
            }
        });
    }

    /// <summary>
    /// Only for callers that require a settled policy. It returns null when no password is required
    /// and throws while the setup check is pending.
    /// </summary>
    internal static AccessPassword ReadAccessPassword()
    {
        bool needsSetup;
        AccessPassword password = ReadAccessPassword(out needsSetup);
        if (needsSetup)
        {
            throw new InvalidOperationException("Review the access password on this PC before receiving support.");
        }
        return password;
    }

    /// <summary>
    /// Returns null when the user's SID has no value or has DWORD 0, which SaveAccessPassword(null)
    /// writes. needsSetup is true only when there is no value and a password.dat file exists in the
    /// data folder. So an explicit 0 never asks for setup.
    /// </summary>
    internal static AccessPassword ReadAccessPassword(out bool needsSetup)
    {
        // Exact SID value of the current user.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AccessPolicyKey))
        {
            // A missing key is treated the same as a missing value for this SID.
            object value = key == null ? null : key.GetValue(Platform.Sid(identity),
                null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            needsSetup = value == null &&
                File.Exists(Path.Combine(DirectoryPath, "password.dat"));
            if (value == null || (value is int && (int)value == 0))
            {
                return null;
            }
            byte[] encrypted = value as byte[];
            // Any other value type, such as a string or a non-zero DWORD, or an empty blob is
            // rejected rather than read as no password.
            if (encrypted == null || encrypted.Length == 0)
            {
                throw new InvalidDataException("Invalid access password policy.");
            }
            // CurrentUser scope means only this Windows user can unwrap the blob, although the key
            // is machine-wide.
            byte[] serialized = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                return AccessPassword.Deserialize(serialized);
            }
            finally
            {
                Array.Clear(serialized, 0, serialized.Length);
            }
        }
    }

    /// <summary>
    /// Needs rights to create or write under HKLM. The ACL makes Administrators the owner and
    /// grants full control only to Administrators and SYSTEM. A null password is stored as DWORD 0,
    /// the explicit no-password marker.
    /// </summary>
    internal static void SaveAccessPassword(AccessPassword password)
    {
        SecurityIdentifier administrators = new SecurityIdentifier(
            WellKnownSidType.BuiltinAdministratorsSid, null);
        RegistrySecurity security = new RegistrySecurity();
        security.SetOwner(administrators);
        // Blocks inherited rules and discards the inherited ones, so only the two rules added
        // below apply.
        security.SetAccessRuleProtection(true, false);
        SecurityIdentifier[] principals = new SecurityIdentifier[] {
            administrators,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
        };
        foreach (SecurityIdentifier principal in principals)
        {
            security.AddAccessRule(new RegistryAccessRule(principal,
                RegistryRights.FullControl, AccessControlType.Allow));
        }
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
            AccessPolicyKey, RegistryKeyPermissionCheck.ReadWriteSubTree, security))
        {
            if (password == null)
            {
                key.SetValue(Platform.Sid(identity), 0, RegistryValueKind.DWord);
                return;
            }
            byte[] serialized = password.Serialize();
            try
            {
                byte[] encrypted = ProtectedData.Protect(serialized, null,
                    DataProtectionScope.CurrentUser);
                key.SetValue(Platform.Sid(identity), encrypted, RegistryValueKind.Binary);
            }
            finally
            {
                Array.Clear(serialized, 0, serialized.Length);
            }
        }
    }

    internal static List<RecentConnection> ReadHistory()
    {
        return Locked(ReadHistoryFile);
    }

    /// <summary>
    /// Returns null when no token has been saved. Otherwise it returns the unprotected token bytes.
    /// </summary>
    internal static byte[] ReadLicenseToken()
    {
        return Locked(delegate
        {
            if (!File.Exists(LicensePath))
            {
                return null;
            }
            return ProtectedData.Unprotect(File.ReadAllBytes(LicensePath),
                null, DataProtectionScope.CurrentUser);
        });
    }

    internal static void SaveLicenseToken(byte[] token)
    {
        // The bool result is ignored; it only fits the Func<T> that Locked takes.
        Locked<bool>(delegate
        {
            byte[] encrypted = ProtectedData.Protect(token, null, DataProtectionScope.CurrentUser);
            WriteAtomic(LicensePath, delegate(FileStream file) { file.Write(encrypted, 0, encrypted.Length); });
            return true;
        });
    }

    internal static void RemoveLicenseToken()
    {
        Locked<bool>(delegate
        {
            // File.Delete does not throw when the file is already absent, so removing twice is
            // harmless.
            File.Delete(LicensePath);
            return true;
        });
    }

    /// <summary>
    /// Each call replaces the previous report at the same fixed path. The path is returned so it
    /// can be shown to the user.
    /// </summary>
    internal static string SaveBrokerFailure(string report)
    {
        return Locked(delegate
        {
            string path = Path.Combine(DirectoryPath, "broker-failure.log");
            byte[] bytes = Encoding.UTF8.GetBytes(report);
            WriteAtomic(path, delegate(FileStream file) { file.Write(bytes, 0, bytes.Length); });
            return path;
        });
    }

    /// <summary>
    /// Pins each code to the fingerprint first stored for it and moves the entry to the front. For
    /// example, with history [B, A], remembering A with the same fingerprint writes and returns [A,
    /// B].
    /// </summary>
    internal static List<RecentConnection> Remember(RecentConnection entry)
    {
        return Locked(delegate
        {
            List<RecentConnection> history = ReadHistoryFile();
            RecentConnection existing = history.Find(delegate(RecentConnection item) { return item.Code == entry.Code; });
            // The check runs before anything is written, so a mismatch leaves the stored
            // fingerprint and order unchanged.
            if (existing != null && existing.Fingerprint != entry.Fingerprint)
            {
                throw new AuthenticationException("The saved device identity changed.");
            }
            history.RemoveAll(delegate(RecentConnection item) { return item.Code == entry.Code; });
            history.Insert(0, entry);
            WriteHistoryFile(history);
            return history;
        });
    }

    internal static List<RecentConnection> Forget(string code)
    {
        return Locked(delegate
        {
            List<RecentConnection> history = ReadHistoryFile();
            // The file is rewritten only when an entry was actually removed. The list is returned
            // either way.
            if (history.RemoveAll(delegate(RecentConnection item) { return item.Code == code; }) > 0)
            {
                WriteHistoryFile(history);
            }
            return history;
        });
    }

    static void WriteHistoryFile(List<RecentConnection> history)
    {
        WriteAtomic(HistoryPath, delegate(FileStream file)
        {
            new DataContractJsonSerializer(typeof(List<RecentConnection>)).WriteObject(file, history);
        });
    }

    /// <summary>
    /// Must run under Locked; it reads the file without taking the mutex itself. A single invalid
    /// entry makes the whole read throw instead of being skipped.
    /// </summary>
    static List<RecentConnection> ReadHistoryFile()
    {
        if (!File.Exists(HistoryPath))
        {
            return new List<RecentConnection>();
        }
        using (FileStream file = File.OpenRead(HistoryPath))
        {
            List<RecentConnection> history = (List<RecentConnection>)new DataContractJsonSerializer(
                typeof(List<RecentConnection>)).ReadObject(file);
            foreach (RecentConnection item in history)
            {
                // An entry is accepted only if its code is already in the form ParseCode returns,
                // its fingerprint has 64 characters (32 parsed bytes), and the device code
                // computed from that fingerprint equals the stored code.
                if (Transport.ParseCode(item.Code) != item.Code || item.Fingerprint.Length != 64 ||
                    Transport.DeviceCode(Transport.ParseHex(item.Fingerprint)) != item.Code)
                {
                    throw new InvalidDataException("The connection history contains an invalid device.");
                }
                // Names are local presentation data. Strip the older wire-compatible trailer
                // once so it does not show up in the human name.
                string suffix = Transport.StreamingNameTrailer(item.Code);
                // Only one trailing copy is removed. The stripped name reaches the file on the
                // next write.
                if (item.Name != null && item.Name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    item.Name = item.Name.Substring(0, item.Name.Length - suffix.Length);
                }
            }
            return history;
        }
    }

    // Identity-scoped mutex. Identity and recent-connection writes
    // are rare, so two small files and atomic replacement are simpler than a single locked
    // multi-value store while still preserving “all A or all B” across a crash.
    static T Locked<T>(Func<T> action)
    {
        // The Local namespace scopes the mutex to the session, and the SID scopes it to the user,
        // so only that user's processes in that session contend.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        using (Mutex mutex = new Mutex(false, @"Local\ZenroNia.Data." + Platform.Sid(identity)))
        {
            try
            {
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException still hands ownership to this thread, so it is released
                // before rethrowing. The action does not run after another holder died mid-write.
                mutex.ReleaseMutex();
                throw;
            }
            try
            {
                return action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }

    static void WriteAtomic(string path, Action<FileStream> write)
    {
        Directory.CreateDirectory(DirectoryPath);
        // A random suffix keeps concurrent temporaries apart, and CreateNew fails rather than
        // reuse an existing file.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream file = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(file);
                // Flushes through to disk before the rename, so the replaced file never points at
                // unwritten data after a crash.
                file.Flush(true);
            }
            // Flag 1 (MOVEFILE_REPLACE_EXISTING) overwrites the target and flag 8
            // (MOVEFILE_WRITE_THROUGH) returns only after the move is on disk.
            if (!MoveFileEx(temporaryPath, path, 1 | 8))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // After a successful move the temporary name no longer exists. After a failure the
            // leftover is removed before the exception continues.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}

/// <summary>
/// Entries beyond MaxPresenceQuery get no result, and RecentConnectionList shows them as Unknown.
/// </summary>
static class PresenceProbe
{
    // One authenticated round trip per list refresh, for at most 32 devices, sent as route IDs
    // and fingerprints; the reply holds one state byte per device.
    internal static Dictionary<string, PeerPresence> Query(IList<RecentConnection> entries,
        CancellationToken cancellation)
    {
        Dictionary<string, PeerPresence> result = new Dictionary<string, PeerPresence>();
        int count = Math.Min(entries.Count, Transport.MaxPresenceQuery);
        if (count == 0)
        {
            return result;
        }
        const int PairLength = 32 + 32;
        // Header of four bytes, then 64 bytes per device: route ID then fingerprint. Three entries
        // give 4 + 3 × 64 = 196 bytes.
        byte[] request = new byte[4 + count * PairLength];
        request[0] = 65;
        request[1] = 2;
        request[2] = Transport.Presence;
        // The count must fit in one byte, which holds as long as MaxPresenceQuery stays at or
        // below 255.
        request[3] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            Buffer.BlockCopy(Transport.RouteId(entries[i].Code), 0, request, 4 + i * PairLength, 32);
            Buffer.BlockCopy(Transport.ParseHex(entries[i].Fingerprint), 0,
                request, 4 + i * PairLength + 32, 32);
        }
        // Cancellation stops the session, which is expected to end a pending connect or read with
        // an exception rather than a result.
        using (Session session = new Session())
        using (cancellation.Register(session.Stop))
        using (var tls = session.Connect())
        {
            tls.Write(request, 0, request.Length);
            tls.Flush();
            // The reply is read as exactly count bytes, one per device in request order, so
            // reply[i] belongs to entries[i].
            byte[] reply = Transport.Read(tls, count);
            for (int i = 0; i < count; i++)
            {
                // Any state byte other than available or busy is shown as offline.
                result[entries[i].Code] =
                    reply[i] == Transport.PresenceAvailable ? PeerPresence.Available :
                    reply[i] == Transport.PresenceBusy ? PeerPresence.Busy :
                    PeerPresence.Offline;
            }
        }
        return result;
    }
}

/// <summary>
/// Serialized by DataContractJsonSerializer into the history file. Code and Fingerprint are
/// validated whenever the file is read.
/// </summary>
[DataContract]
sealed class RecentConnection
{
    [DataMember] public string Code { get; set; }
    [DataMember] public string Name { get; set; }
    [DataMember] public string Fingerprint { get; set; }
    /// <summary>
    /// Omitted from the JSON when zero, and it reads back as zero.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public long LastConnected { get; set; }

    public override string ToString()
    {
        // The name is shown alongside the code in the form DisplayCode gives.
        return Name + "  ·  " + Transport.DisplayCode(Code);
    }
}

// Collapsed: the four most recent + a reveal. Expanded: all, scrolling inside the capped
// history panel. Never a detached window — a floating popup looks like a malware prompt.
sealed class RecentConnectionList : TableLayoutPanel
{
    const int CollapsedCount = 4;
    bool expanded;
    readonly List<RecentConnection> entries = new List<RecentConnection>();
    readonly Dictionary<string, PeerPresence> presence = new Dictionary<string, PeerPresence>();
    /// <summary>
    /// Kept for the list's lifetime. Rebuild re-adds this link but never disposes it.
    /// </summary>
    readonly LinkLabel more = new LinkLabel
    {
        AutoSize = true,
        LinkBehavior = LinkBehavior.HoverUnderline,
        LinkColor = AppTheme.Accent,
        ActiveLinkColor = AppTheme.Ink,
        DisabledLinkColor = AppTheme.Muted,
        Margin = new Padding(2, 2, 0, 0)
    };

    internal RecentConnectionList()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 1;
        RowCount = 0;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Toggling rebuilds all rows, and the current presence states are reapplied from the
        // stored map.
        more.LinkClicked += delegate
        {
            expanded = !expanded;
            Rebuild();
        };
    }

    internal int Count { get { return entries.Count; } }
    internal event Action<RecentConnection> ConnectRequested;
    internal event Action<RecentConnection> RemoveRequested;

    // Last known state for the entries in this list.
    internal void SetPresence(Dictionary<string, PeerPresence> states)
    {
        // Replaces the stored map. A null map clears it, so every row becomes Unknown.
        presence.Clear();
        if (states != null)
        {
            foreach (KeyValuePair<string, PeerPresence> observed in states)
            {
                presence[observed.Key] = observed.Value;
            }
        }
        // Updates existing rows in place without a rebuild. Codes missing from the new states fall
        // back to Unknown.
        foreach (Control control in Controls)
        {
            RecentConnectionRow row = control as RecentConnectionRow;
            if (row != null)
            {
                row.Presence = PresenceOf(row.Code);
            }
        }
    }

    PeerPresence PresenceOf(string code)
    {
        PeerPresence state;
        return presence.TryGetValue(code, out state) ? state : PeerPresence.Unknown;
    }

    /// <summary>
    /// Returns a copy, so changes by the caller do not reach the shown rows.
    /// </summary>
    internal List<RecentConnection> Entries { get { return new List<RecentConnection>(entries); } }

    /// <summary>
    /// Keeps the given order, which Remember produces newest first. It rebuilds immediately.
    /// </summary>
    internal void SetEntries(IEnumerable<RecentConnection> recent)
    {
        entries.Clear();
        entries.AddRange(recent);
        Rebuild();
    }

    // Rebuild disposes the rows it hands back. A destroyed row must not survive in the host
    // panel: painting or hit-testing it (mouse move, the expand link's hover cursor) throws a
    // synchronous ObjectDisposedException through window-message dispatch, which crashed the broker.
    void Rebuild()
    {
        SuspendLayout();
        try
        {
            // The expand link is left out so it is not disposed with the rows.
            List<Control> old = new List<Control>();
            foreach (Control control in Controls)
            {
                if (control != more)
                {
                    old.Add(control);
                }
            }
            // Rows are detached before disposal so no disposed control ever remains among the
            // children.
            Controls.Clear();
            foreach (Control control in old)
            {
                control.Dispose();
            }
            RowStyles.Clear();
            RowCount = 0;

            // With six entries and the list collapsed, four rows are built and the link reads
            // "Show all (6)".
            int shown = expanded ? entries.Count : Math.Min(entries.Count, CollapsedCount);
            for (int i = 0; i < shown; i++)
            {
                RecentConnectionRow row = new RecentConnectionRow(entries[i])
                {
                    Presence = PresenceOf(entries[i].Code),
                    Margin = new Padding(0, 0, 0, i == shown - 1 ? 0 : 8),
                    Anchor = AnchorStyles.Left | AnchorStyles.Right
                };
                // Each row forwards its request through this list's event, so handlers survive
                // rebuilds and are only attached to the list.
                row.ConnectRequested += delegate(RecentConnection entry)
                {
                    if (ConnectRequested != null) ConnectRequested(entry);
                };
                row.RemoveRequested += delegate(RecentConnection entry)
                {
                    if (RemoveRequested != null) RemoveRequested(entry);
                };
                RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Controls.Add(row, 0, RowCount++);
            }
            // With exactly four entries or fewer no link is added, since nothing is hidden.
            if (entries.Count > CollapsedCount)
            {
                more.Text = expanded ? "Show fewer" : "Show all (" + entries.Count + ")";
                RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Controls.Add(more, 0, RowCount++);
                // The link gets an 8-pixel top gap to match the spacing between rows, because the
                // last row has no bottom margin.
                more.Margin = new Padding(2, 8, 0, 0);
            }
        }
        finally
        {
            ResumeLayout();
        }
    }
}
