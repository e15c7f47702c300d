// Stand-in for the relay server (and its licence server) that host and viewer meet through.
// It listens with TLS on 127.0.0.1 and routes as the program's relay client code expects:
// a host registers its device code with its certificate fingerprint as proof (role 1, or 16
// for a clipboard host), a viewer asking for that code (role 2 or 17) is paired with it and told
// the fingerprint, and from then on the two connections are piped both ways. Presence (role 3)
// answers from the hosts registered here. TURN grants and every licence request are refused,
// as a licence server that always refuses answers them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

sealed class RelayStandIn : IDisposable
{
    sealed class Waiting
    {
        internal TcpClient Client;
        internal SslStream Stream;
        internal byte[] Fingerprint;
        internal bool Paired;
    }

    readonly TcpListener listener;
    readonly X509Certificate2 identity = Transport.CreateIdentity("Relay stand-in", TimeSpan.FromDays(30));
    readonly Dictionary<string, Waiting> hosts = new Dictionary<string, Waiting>();
    readonly TimeSpan lifetime;

    internal RelayStandIn(int port = 0, TimeSpan? invitationLifetime = null)
    {
        lifetime = invitationLifetime ?? Transport.InvitationLifetime;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // Each connection blocks a thread of its own: on the thread pool, Mono starts new threads
        // too slowly for the waits of a session.
        Dedicated(Accept);
    }

    internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    internal string Pin { get { return Transport.Hex(Transport.Fingerprint(identity)); } }

    static void Main(string[] args)
    {
        using (RelayStandIn relay = new RelayStandIn(args.Length > 0 ? int.Parse(args[0]) : 8447))
        {
            Console.WriteLine("ALMETIA_RELAY_HOST=127.0.0.1 ALMETIA_RELAY_PORT=" + relay.Port + " ALMETIA_RELAY_PIN=" + relay.Pin);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    static Task Dedicated(Action action) { return Task.Factory.StartNew(action, TaskCreationOptions.LongRunning); }

    void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            Dedicated(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        SslStream stream = null;
        try
        {
            stream = Transport.OpenServer(client.GetStream(), identity);
            byte[] hello = Transport.Read(stream, 3);
            if (hello[0] != 0x41 || hello[1] != 2) throw new InvalidDataException("Not a relay request.");
            byte role = hello[2];
            if (role == Transport.Host || role == Transport.ClipboardHost) { if (Register(client, stream, role)) return; }
            else if (role == Transport.Viewer || role == Transport.ClipboardViewer) { if (Pair(stream, role)) return; }
            else if (role == Transport.Presence) Presence(stream);
            else Refuse(stream, role);
        }
        catch (Exception error) { Trace.TraceInformation("Relay stand-in: " + error.Message); }
        if (stream != null) stream.Dispose();
        client.Close();
    }

    // Role 1 carries the route id and the host's fingerprint; a clipboard host (16) with a
    // licence ticket is a licence request and refused.
    bool Register(TcpClient client, SslStream stream, byte role)
    {
        byte[] route = Transport.Read(stream, 32), proof = Transport.Read(stream, 32);
        // The code must be the one the fingerprint gives, so nobody registers under another's code.
        if (role != Transport.Host || !Transport.Matches(route, Transport.RouteId(Transport.DeviceCode(proof))))
        {
            stream.WriteByte(Transport.Unavailable);
            return false;
        }
        Waiting host = new Waiting { Client = client, Stream = stream, Fingerprint = proof };
        string key = Transport.Hex(route);
        Waiting replaced;
        lock (hosts)
        {
            hosts.TryGetValue(key, out replaced);
            hosts[key] = host;
        }
        if (replaced != null && !replaced.Paired) { replaced.Stream.Dispose(); replaced.Client.Close(); }
        stream.WriteByte(Transport.Ready);
        stream.Flush();
        // An invitation nobody answers expires.
        Task.Delay(lifetime).ContinueWith(delegate
        {
            lock (hosts)
            {
                if (host.Paired || !hosts.TryGetValue(key, out replaced) || replaced != host) return;
                hosts.Remove(key);
            }
            try { stream.WriteByte(Transport.Expired); stream.Flush(); } catch (IOException) { }
            stream.Dispose(); client.Close();
        });
        return true;
    }

    bool Pair(SslStream viewer, byte role)
    {
        byte[] route = Transport.Read(viewer, 32);
        string key = Transport.Hex(route);
        Waiting host;
        lock (hosts)
        {
            if (role != Transport.Viewer || !hosts.TryGetValue(key, out host) || host.Paired) host = null;
            else host.Paired = true;
        }
        if (host == null)
        {
            viewer.WriteByte(Transport.Unavailable);
            return false;
        }
        try
        {
            host.Stream.WriteByte(Transport.Paired); host.Stream.Flush();
            viewer.WriteByte(Transport.Paired); viewer.Write(host.Fingerprint, 0, 32); viewer.Flush();
        }
        catch (IOException) { host.Stream.Dispose(); host.Client.Close(); throw; }
        // Either side closing ends both.
        Task.WhenAny(Dedicated(() => Pipe(viewer, host.Stream)), Dedicated(() => Pipe(host.Stream, viewer)))
            .ContinueWith(delegate
            {
                lock (hosts) { Waiting current; if (hosts.TryGetValue(key, out current) && current == host) hosts.Remove(key); }
                host.Stream.Dispose(); host.Client.Close(); viewer.Dispose();
            });
        return true;
    }

    static void Pipe(Stream from, Stream to)
    {
        byte[] buffer = new byte[65536];
        try
        {
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0) { to.Write(buffer, 0, read); to.Flush(); }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    // One byte per queried device: 1 registered and waiting, 2 in a session, 0 otherwise.
    void Presence(SslStream stream)
    {
        int count = Transport.ReadByte(stream);
        if (count < 1 || count > Transport.MaxPresenceQuery) throw new InvalidDataException("Invalid presence query.");
        byte[] query = Transport.Read(stream, count * 64), reply = new byte[count];
        lock (hosts)
            for (int i = 0; i < count; i++)
            {
                byte[] route = new byte[32], fingerprint = new byte[32];
                Buffer.BlockCopy(query, i * 64, route, 0, 32); Buffer.BlockCopy(query, i * 64 + 32, fingerprint, 0, 32);
                Waiting host;
                if (hosts.TryGetValue(Transport.Hex(route), out host) && Transport.Matches(host.Fingerprint, fingerprint))
                    reply[i] = host.Paired ? Transport.PresenceBusy : Transport.PresenceAvailable;
            }
        stream.Write(reply, 0, count);
        stream.Flush();
    }

    // TURN grants and licence requests: the first status byte already refuses, so the client
    // never gets to a challenge or a grant.
    static void Refuse(SslStream stream, byte role)
    {
        bool licence = role == Transport.LicenseStatus || role == Transport.SessionViewer || role == 18 || role == 19;
        // A Free request, for the status or for a session, learns only that this profile is not
        // enrolled, so the client offers e-mail verification, which is refused in turn; an
        // activation code, for the status or for a session, is not recognized.
        bool free = role == Transport.FreeStatus || role == Transport.FreeSessionViewer;
        stream.WriteByte(free ? Transport.FreeEnrollmentRequired : licence ? Transport.LicenseUnknown : Transport.Unavailable);
        stream.Flush();
        // The rest of the request is read and dropped, so closing does not reset the connection
        // before the client has read the answer.
        stream.ReadTimeout = 2000;
        try { while (stream.Read(new byte[4096], 0, 4096) > 0) { } } catch (IOException) { }
    }

    public void Dispose()
    {
        listener.Stop();
        lock (hosts)
        {
            foreach (Waiting host in hosts.Values) { host.Stream.Dispose(); host.Client.Close(); }
            hosts.Clear();
        }
        identity.Dispose();
    }
}
