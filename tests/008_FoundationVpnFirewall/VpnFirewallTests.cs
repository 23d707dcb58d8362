using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.Firewall;
using Foundation.Firewall.Rules;
using Foundation.Networking;
using Foundation.Vpn;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Firewall.BypassProcesses;
using Foundation.Vpn.Firewall.PreventIPLeak;
using Foundation.Vpn.Ipsec.Ras.Internal;
using Newtonsoft.Json.Linq;
using Stubs.ServiceDiscovery;
using Tests.Vpn;
using Xunit;

namespace Tests.VpnFirewall
{
    /// <summary>
    /// VpnFirewallModule in the service's VPN composition over the stand-ins (VpnIpsecTests.Rig): the
    /// tunnel is an IPsec connection to this machine, whose primary adapter is the loopback and
    /// whose tunnel adapter is unknown here.
    /// </summary>
    [Collection("Quirks")]
    public sealed class VpnFirewallTests : IDisposable
    {
        private static readonly NetworkInterface PrimaryAdapter = NetworkInterface.GetAllNetworkInterfaces().First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        private static readonly NetworkInterfaceIndex Primary = (NetworkInterfaceIndex) PrimaryAdapter.GetIPProperties().GetIPv4Properties().Index;
        private static readonly IPEndPoint Dns = new IPEndPoint(IPAddress.Parse("198.51.100.53"), 53);
        private static readonly IPEndPoint Local = new IPEndPoint(IPAddress.Parse("192.0.2.200"), 40000);
        private readonly ServiceDiscoveryServer _server = ServiceDiscoveryServer.Start();
        private readonly IkeResponder _responder = IkeResponder.Start();

        public void Dispose()
        {
            _responder.Dispose();
            _server.Dispose();
        }

        [Fact]
        public async Task ADnsReplyForAListedDomainRoutesItsAddressesOutsideTheTunnelWhileItIsUp()
        {
            using (var rig = Rig("example.com"))
            {
                Assert.False(Reply(rig, "www.example.com", "203.0.113.10")); // down: no rule selects replies
                await rig.Connect("NL");
                Assert.Contains("Domain bypass Filter DNS", rig.Engine.FilteringRules.Select(x => x.Name));

                Assert.True(Reply(rig, "www.example.com", "203.0.113.10", "2001:db8::10"));
                Assert.True(Reply(rig, "Example.COM", "203.0.113.12"));
                Reply(rig, "badexample.com", "203.0.113.11");
                Assert.True(HasRoute("203.0.113.10") && HasRoute("203.0.113.12") && !HasRoute("203.0.113.11"));
                var hasIPv6 = PrimaryAdapter.GetIPProperties().UnicastAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6);
                Assert.Equal(hasIPv6, HasRoute("2001:db8::10"));

                var flushes = DnsCache.FlushCount;
                rig.Domains.Set("example.org"); // example.com leaves: its routes and its subdomains' go
                Assert.Equal(flushes + 1, DnsCache.FlushCount);
                Assert.False(HasRoute("203.0.113.10") || HasRoute("203.0.113.12") || HasRoute("2001:db8::10"));

                rig.Domains.Set("example.org", "example.com");
                Reply(rig, "cdn.example.org", "203.0.113.13");
                Reply(rig, "example.com", "203.0.113.13"); // one address, two names
                rig.Domains.Set("example.com");
                Assert.True(HasRoute("203.0.113.13"));

                await rig.Manager.DisconnectAsync(); // the tunnel drops
                Assert.False(HasRoute("203.0.113.13"));
                Assert.Empty(rig.Engine.FilteringRules);
                rig.Domains.Set("example.net");
                Assert.Equal(flushes + 3, DnsCache.FlushCount); // none while down

                await rig.Connect("NL");
                Reply(rig, "example.net", "203.0.113.14");
                Assert.True(HasRoute("203.0.113.14"));
            }

            Assert.False(HasRoute("203.0.113.14")); // cleanup
        }

        [Fact]
        public async Task WithLeakPreventionOnlyRepliesToTheTunnelsAddressesAreInspected()
        {
            using (var rig = Rig("example.com"))
            {
                rig.Registry.GetInstance<IPreventIPLeakFirewallModuleProperties>().Enabled = true;
                await rig.Connect("NL");

                // The IPsec tunnel has no adapter here, so no reply is inspected.
                Assert.DoesNotContain(rig.Engine.FilteringRules, x => x.Name.Contains("Domain bypass"));
                Assert.False(Reply(rig, "example.com", "203.0.113.20"));
                Assert.False(Reply(rig, "example.com", new IPEndPoint(IPAddress.Loopback, 40000), "203.0.113.20"));
                Assert.False(HasRoute("203.0.113.20"));
            }
        }

        [Fact]
        public async Task ListedProcessesGetAFilteringRuleEachAndWhileUpAndEnabledBindToThePrimaryAdapter()
        {
            using (var rig = Rig())
            {
                var settings = rig.Registry.GetInstance<DefaultBypassProcessesFirewallModuleProperties>();
                var processes = new[] {"chrome.exe", "steam.exe"};
                settings.BypassProcesses = processes;
                settings.Enabled = true;
                Assert.Equal(processes, rig.Engine.FilteringRules.Select(x => x.ProcessName));
                Assert.Empty(rig.Engine.BindingRules); // down

                await rig.Connect("NL");
                var addresses = PrimaryAdapter.GetIPProperties().UnicastAddresses.Select(x => x.Address).ToArray();
                var expected = new[] {AddressFamily.InterNetwork, AddressFamily.InterNetworkV6}
                    .Select(family => addresses.FirstOrDefault(x => x.AddressFamily == family)).Where(x => x != null)
                    .SelectMany(address => processes.Select(process => $"Bind {process} {address.AddressFamily} to {address}"));
                Assert.Equal(expected, rig.Engine.BindingRules.Select(x => x.ToString()));
                Assert.All(rig.Engine.BindingRules, x => Assert.Equal(FilteringFlags.RejectOnBindingFailure, x.FilteringFlags));

                settings.Enabled = false;
                Assert.Empty(rig.Engine.BindingRules);
                Assert.Equal(2, rig.Engine.FilteringRules.Count(x => x.ProcessName != null));

                var quirks = new JObject
                {
                    ["BypassProcesses"] = new JObject {["Enabled"] = true, ["Processes"] = new JArray("quirk.exe")},
                    ["service-discovery"] = new JObject {["endpoints"] = new JArray(_server.BaseAddress.ToString())},
                    ["ipsec"] = new JObject {["ike-port"] = _responder.Port}
                };
                using (QuirksFile.Set(quirks.ToString()))
                {
                    Assert.True(settings.Enabled);
                    Assert.Equal(new[] {"quirk.exe"}, settings.BypassProcesses);
                    await rig.Manager.DisconnectAsync();
                    await rig.Connect("NL");
                    Assert.NotEmpty(rig.Engine.BindingRules);
                    Assert.All(rig.Engine.BindingRules, x => Assert.Equal("quirk.exe", x.ProcessName));
                    await rig.Manager.DisconnectAsync();
                    Assert.Empty(rig.Engine.BindingRules);
                }
            }
        }

        private static bool HasRoute(string address)
        {
            var ip = IPAddress.Parse(address);
            var prefix = new IPNetworkPrefix(ip, ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
            return RoutingTable.GetRows().Any(x => x.DestinationPrefix.Equals(prefix) && x.InterfaceIndex == Primary);
        }

        /// <summary>A DNS response answering the name with A/AAAA records.</summary>
        private static byte[] DnsReply(string name, IPAddress[] addresses)
        {
            var stream = new MemoryStream();
            void U16(int x) => stream.Write(new[] {(byte) (x >> 8), (byte) x}, 0, 2);
            void Write(IEnumerable<byte> bytes) => stream.Write(bytes.ToArray(), 0, bytes.Count());
            void Name() => Write(name.Split('.').SelectMany(x => new[] {(byte) x.Length}.Concat(x.Select(c => (byte) c))).Concat(new byte[1]));
            U16(0x1234); U16(0x8180); U16(1); U16(addresses.Length); U16(0); U16(0);
            Name(); U16(1); U16(1);
            foreach (var bytes in addresses.Select(x => x.GetAddressBytes()))
            {
                Name(); U16(bytes.Length == 4 ? 1 : 28); U16(1); U16(0); U16(60); U16(bytes.Length);
                Write(bytes);
            }

            return stream.ToArray();
        }

        private VpnIpsecTests.Rig Rig(params string[] domains) => new VpnIpsecTests.Rig(_server, _responder, VpnIpsecTests.Rig.ProductName, domains);

        private static bool Reply(VpnIpsecTests.Rig rig, string name, params string[] addresses) => Reply(rig, name, Local, addresses);

        private static bool Reply(VpnIpsecTests.Rig rig, string name, IPEndPoint local, params string[] addresses) =>
            rig.Engine.Deliver(Dns, local, DnsReply(name, addresses.Select(IPAddress.Parse).ToArray()));
    }
}
