using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Networking;
using Foundation.Networking.DomainName.Internal;
using Xunit;

namespace Tests.Networking002
{
    internal static class DnsPackets
    {
        /// <summary>Bytes of the message: an int is a byte, a string a name's labels (without the closing 0).</summary>
        public static byte[] Build(params object[] parts) =>
            parts.SelectMany(p => p is string name
                ? name.Split('.').SelectMany(l => new[] {(byte) l.Length}.Concat(l.Select(c => (byte) c)))
                : new[] {(byte) (int) p}).ToArray();

        /// <summary>www.example.com: a CNAME to example.com, then its A and AAAA records, names compressed.</summary>
        public static readonly byte[] Response = Build(
            0xAB, 0xCD, 0x81, 0x80, 0, 1, 0, 3, 0, 0, 0, 0,
            "www.example.com", 0, 0, 1, 0, 1, // at 12; "example.com" at 16
            0xC0, 12, 0, 5, 0, 1, 0, 0, 0x0E, 0x10, 0, 2, 0xC0, 16,
            0xC0, 16, 0, 1, 0, 1, 0, 0, 0x0E, 0x10, 0, 4, 192, 0, 2, 10,
            0xC0, 16, 0, 28, 0, 1, 0, 0, 0x0E, 0x10, 0, 16, 0x20, 0x01, 0x0D, 0xB8, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0x10);
    }

    public sealed class NetworkingRuleTests
    {
        private static readonly TimeSpan Wait = Rig.Wait;

        [Fact]
        public void MalformedDnsResponsesAreInvalidData()
        {
            var query = (byte[]) DnsPackets.Response.Clone();
            query[2] = 0x01;
            var header = new object[] {0, 1, 0x81, 0x80, 0, 1, 0, 0, 0, 0, 0, 0};
            var cases = new[]
            {
                DnsPackets.Response.Take(11).ToArray(), // shorter than a header
                query, // not a response
                DnsPackets.Response.Take(DnsPackets.Response.Length - 3).ToArray(), // ends inside a record
                DnsPackets.Build(header.Concat(new object[] {1, 0x61, 0xC0, 12, 0, 1, 0, 1}).ToArray()), // a pointer loop
                DnsPackets.Build(header.Concat(new object[] {0xC0, 14, 0, 0, 1, 0, 1}).ToArray()), // a pointer forwards
                DnsPackets.Build(0, 1, 0x81, 0x80, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 60, 0, 3, 10, 0, 0), // a 3-byte A record
            };
            var parser = new DnsPacketParser();
            foreach (var packet in cases)
            {
                Assert.Throws<InvalidDataException>(() => parser.ParseResponse(packet));
            }
        }

        [Fact]
        public async Task TcpPingReachesAListeningPortSyncAndAsync()
        {
            // The kernel completes connections to a listening port before anyone accepts them.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint) listener.LocalEndpoint).Port;
                var ping = new TcpPing();
                Assert.InRange(ping.Send("127.0.0.1", port), TimeSpan.Zero, Wait);
                Assert.InRange(await ping.SendAsync(IPAddress.Loopback, port, Wait), TimeSpan.Zero, Wait);
                Assert.True(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task TcpPingFailuresAreTcpPingExceptionsButATimeoutIsATimeoutException()
        {
            var ping = new TcpPing();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closed = (IPEndPoint) probe.LocalEndpoint;
            probe.Stop();
            Assert.IsType<SocketException>(Assert.Throws<TcpPingException>(() => ping.Send(closed)).InnerException);
            await Assert.ThrowsAsync<TcpPingException>(() => ping.SendAsync(closed, Wait));

            // A listener that accepts nothing and whose one backlog place is taken leaves the next connect hanging.
            var full = new TcpListener(IPAddress.Loopback, 0);
            full.Start(0);
            try
            {
                using (var first = new TcpClient())
                {
                    first.Connect((IPEndPoint) full.LocalEndpoint);
                    var stopwatch = Stopwatch.StartNew();
                    await Assert.ThrowsAsync<TimeoutException>(() => ping.SendAsync((IPEndPoint) full.LocalEndpoint, TimeSpan.FromMilliseconds(300)));
                    Assert.InRange(stopwatch.Elapsed, TimeSpan.FromMilliseconds(250), Wait);
                }
            }
            finally
            {
                full.Stop();
            }

            Assert.Throws<ArgumentOutOfRangeException>(() => ping.Send(IPAddress.Loopback, 70000));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ping.SendAsync("127.0.0.1", -1));
        }

        [Fact]
        public void FreeLocalAddressWidensTheNetworkWhenFullAndTheComparerOrdersByBytes()
        {
            var taken = new HashSet<IPAddress> {IPAddress.Parse("10.0.0.1")};
            // 10.0.0.0/30 has .1 (taken) and .2 (its last usable address, never handed out): /29 gives .2.
            Assert.True(IPAddressManager.TryGetFirstAvailableLocalAddress(IPAddress.Parse("10.0.0.0"), 30, taken, out var result));
            Assert.Equal(("10.0.0.2", "10.0.0.6", "255.255.255.248"), (result.Address.ToString(), result.BroadcastAddress.ToString(), result.Netmask.ToString()));

            Assert.True(IPAddressManager.TryGetFirstAvailableLocalAddress(IPAddress.Parse("10.0.0.0"), IPAddress.Parse("255.255.255.0"), new HashSet<IPAddress>(), out result));
            Assert.Equal(("10.0.0.1", "10.0.0.254"), (result.Address.ToString(), result.BroadcastAddress.ToString()));

            Assert.False(IPAddressManager.TryGetFirstAvailableLocalAddress(IPAddress.Parse("10.0.0.0"), IPAddress.Parse("255.0.255.0"), taken, out result));
            Assert.True(result.Address == null && result.BroadcastAddress == null && result.Netmask == null);

            var addresses = new[] {"10.0.0.10", null, "9.255.255.255", "10.0.0.2"}.Select(a => a == null ? null : IPAddress.Parse(a)).ToList();
            addresses.Sort(IPAddressManager.IPAddressComparer);
            Assert.Equal(new[] {null, "9.255.255.255", "10.0.0.2", "10.0.0.10"}, addresses.Select(a => a?.ToString()));
            Assert.Throws<ArgumentException>(() => IPAddressManager.IPAddressComparer.Compare(IPAddress.Loopback, IPAddress.IPv6Loopback));
            Assert.Throws<ArgumentException>(() => ((System.Collections.IComparer) IPAddressManager.IPAddressComparer).Compare(IPAddress.Loopback, "127.0.0.1"));
        }

        [Fact]
        public void OnlyTunnelsThatAreUpCountAsActive()
        {
            Assert.False(new Catalog(new Nic(NetworkInterfaceType.Ethernet, OperationalStatus.Up), new Nic(NetworkInterfaceType.Ppp, OperationalStatus.Down),
                                     new Nic(NetworkInterfaceType.Tunnel, OperationalStatus.Dormant)).HasActiveTunnelConnections());
            Assert.True(new Catalog(new Nic(NetworkInterfaceType.Ppp, OperationalStatus.Up)).HasActiveTunnelConnections());
            Assert.True(new Catalog(new Nic(NetworkInterfaceType.Tunnel, OperationalStatus.Up)).HasActiveTunnelConnections());
        }

        private sealed class Catalog : INetworkInterfaceCatalog
        {
            private readonly NetworkInterface[] _interfaces;

            public Catalog(params NetworkInterface[] interfaces) => _interfaces = interfaces;

            public IEnumerable<NetworkInterface> GetAllNetworkInterfaces() => _interfaces;
        }

        private sealed class Nic : NetworkInterface
        {
            public Nic(NetworkInterfaceType type, OperationalStatus status) => (NetworkInterfaceType, OperationalStatus) = (type, status);

            public override NetworkInterfaceType NetworkInterfaceType { get; }

            public override OperationalStatus OperationalStatus { get; }
        }
    }
}
