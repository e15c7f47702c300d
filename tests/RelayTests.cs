using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The relay stand-in on loopback, reached through the program's own Session.Connect.
public sealed class RelayFixture : IDisposable
{
    internal readonly RelayStandIn Relay = new RelayStandIn();
    public RelayFixture()
    {
        RelayConfig.Host = "127.0.0.1"; RelayConfig.Port = Relay.Port; RelayConfig.Pin = Relay.Pin;
        // Host, viewer and relay share this process, and Mono adds pool threads too slowly for
        // their blocking waits: a direct link's connect would run out of time before it is served.
        ThreadPool.SetMinThreads(16, 16);
    }
    public void Dispose() { Relay.Dispose(); }
}

[CollectionDefinition("relay")]
public class RelayCollection : ICollectionFixture<RelayFixture> { }

[Collection("relay")]
public class RelayTests
{
    internal static X509Certificate2 Identity = Transport.CreateIdentity("Test device", TimeSpan.FromDays(1));
    internal static string Code = Transport.DeviceCode(Transport.Fingerprint(Identity));

    internal static SslStream RegisterHost(Session session, X509Certificate2 identity)
    {
        SslStream relay = session.Connect();
        byte[] fingerprint = Transport.Fingerprint(identity);
        Transport.Route(relay, Transport.Host, Transport.DeviceCode(fingerprint), fingerprint);
        Assert.Equal(Transport.Ready, Transport.ReadByte(relay));
        return relay;
    }

    [Fact]
    public void ViewerIsPairedWithTheRegisteredHostAndBytesFlowBothWays()
    {
        using (Session host = new Session())
        using (Session viewer = new Session())
        using (SslStream hostRelay = RegisterHost(host, Identity))
        using (SslStream viewerRelay = viewer.Connect())
        {
            Transport.Route(viewerRelay, Transport.Viewer, Code);
            Assert.Equal(Transport.Paired, Transport.ReadByte(viewerRelay));
            Assert.Equal(Transport.Fingerprint(Identity), Transport.Read(viewerRelay, 32));
            Assert.Equal(Transport.Paired, Transport.ReadByte(hostRelay));
            viewerRelay.Write(new byte[] { 1, 2, 3 }, 0, 3); viewerRelay.Flush();
            Assert.Equal(new byte[] { 1, 2, 3 }, Transport.Read(hostRelay, 3));
            hostRelay.WriteByte(22); hostRelay.Flush();
            Assert.Equal(22, Transport.ReadByte(viewerRelay));
        }
    }

    [Fact]
    public void PresenceReportsRegisteredHostsAvailableAndOthersOffline()
    {
        using (X509Certificate2 other = Transport.CreateIdentity("Other", TimeSpan.FromDays(1)))
        using (Session host = new Session())
        using (SslStream hostRelay = RegisterHost(host, other))
        {
            string code = Transport.DeviceCode(Transport.Fingerprint(other));
            var entries = new List<RecentConnection> {
                new RecentConnection { Code = code, Fingerprint = Transport.Hex(Transport.Fingerprint(other)) },
                new RecentConnection { Code = "000000042", Fingerprint = new string('0', 64) }
            };
            Dictionary<string, PeerPresence> presence = PresenceProbe.Query(entries, CancellationToken.None);
            Assert.Equal(PeerPresence.Available, presence[code]);
            Assert.Equal(PeerPresence.Offline, presence["000000042"]);
        }
    }

    [Fact]
    public void RoutingRefusesUnknownCodesForeignRegistrationsAndLicenceRequests()
    {
        using (Session viewer = new Session())
        using (SslStream relay = viewer.Connect())
        {
            Transport.Route(relay, Transport.Viewer, "123456789");
            Assert.Equal(Transport.Unavailable, Transport.ReadByte(relay));
        }
        // A host may register only under the code its own fingerprint gives.
        using (Session host = new Session())
        using (SslStream relay = host.Connect())
        {
            Transport.Route(relay, Transport.Host, "123456789", Transport.Fingerprint(Identity));
            Assert.Equal(Transport.Unavailable, Transport.ReadByte(relay));
        }
        using (Session session = new Session())
        using (SslStream relay = session.Connect())
            Assert.Null(Transport.ReadOperatorLicense(relay, new byte[Transport.LicenseTokenBytes]));
        using (Session session = new Session())
        using (SslStream relay = session.Connect())
            Assert.Same(OperatorLicense.UnverifiedFree, Transport.ReadFreeLicense(relay, Identity));
    }

    [Fact]
    public void RouteNegotiationEndsOnTheRelayOrOnTheDirectLink()
    {
        var original = DirectLink.Networks;
        try
        {
            DirectLink.Networks = () => new List<Tuple<IPAddress, int>>();
            Assert.Null(Negotiate(false));
            DirectLink.Networks = () => new List<Tuple<IPAddress, int>> { Tuple.Create(IPAddress.Loopback, 8) };
            Assert.True(Negotiate(true));
        }
        finally { DirectLink.Networks = original; }
    }

    // Returns whether both sides ended on a direct LAN link, or null when both stayed on the relay.
    static bool? Negotiate(bool direct)
    {
        using (Session host = new Session())
        using (Session viewer = new Session())
        using (SslStream hostRelay = RegisterHost(host, Identity))
        using (SslStream viewerRelay = viewer.Connect())
        {
            Transport.Route(viewerRelay, Transport.Viewer, Code);
            Transport.ReadByte(viewerRelay); Transport.Read(viewerRelay, 32); Transport.ReadByte(hostRelay);
            var viewerSide = Task.Run(() => viewer.NegotiateDirect(viewerRelay, true));
            DirectConnection hostLink = host.NegotiateDirect(hostRelay, false, Identity);
            DirectConnection viewerLink = viewerSide.GetAwaiter().GetResult();
            try
            {
                if (hostLink == null && viewerLink == null)
                {
                    // Both sides still read each other on the relay stream.
                    hostRelay.WriteByte(7); hostRelay.Flush();
                    Assert.Equal(7, Transport.ReadByte(viewerRelay));
                    return null;
                }
                Assert.True(hostLink.IsDirectLan && viewerLink.IsDirectLan);
                hostLink.Stream.WriteByte(9); hostLink.Stream.Flush();
                Assert.Equal(9, Transport.ReadByte(viewerLink.Stream));
                return direct;
            }
            finally { if (hostLink != null) hostLink.Dispose(); if (viewerLink != null) viewerLink.Dispose(); }
        }
    }
}
