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
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.VpnFirewall
{
    /// <summary>
    /// VpnFirewallModule with VpnModule, FirewallModule and NetworkingModule over the firewall engine and
    /// routing table stand-ins. The tunnel is a test protocol's: over the machine's first IPv4 adapter
    /// (non-loopback if any), with loopback as its own adapter.
    /// </summary>
    [Collection("Quirks")]
    public sealed class VpnFirewallTests
    {
        private static readonly NetworkInterface PrimaryAdapter = NetworkInterface.GetAllNetworkInterfaces()
            .OrderBy(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .First(x => x.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
        private static readonly NetworkInterfaceIndex Primary = (NetworkInterfaceIndex) PrimaryAdapter.GetIPProperties().GetIPv4Properties().Index;
        private static readonly IPEndPoint Dns = new IPEndPoint(IPAddress.Parse("198.51.100.53"), 53);
        private static readonly IPEndPoint Local = new IPEndPoint(IPAddress.Parse("192.0.2.200"), 40000);

        [Fact]
        public async Task ADnsReplyForAListedDomainRoutesItsAddressesOutsideTheTunnelWhileItIsUp()
        {
            using (var rig = new Rig("example.com"))
            {
                Assert.False(rig.Reply("www.example.com", "203.0.113.10")); // down: no rule selects replies
                await rig.Connect();
                Assert.Equal("Domain bypass Filter DNS", Assert.Single(rig.Engine.FilteringRules).Name);

                Assert.True(rig.Reply("www.example.com", "203.0.113.10", "2001:db8::10"));
                Assert.True(rig.Reply("Example.COM", "203.0.113.12"));
                rig.Reply("badexample.com", "203.0.113.11");
                Assert.True(HasRoute("203.0.113.10") && HasRoute("203.0.113.12") && !HasRoute("203.0.113.11"));
                var hasIPv6 = PrimaryAdapter.GetIPProperties().UnicastAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6);
                Assert.Equal(hasIPv6, HasRoute("2001:db8::10"));

                var flushes = DnsCache.FlushCount;
                rig.Domains.Set("example.org"); // example.com leaves: its routes and its subdomains' go
                Assert.Equal(flushes + 1, DnsCache.FlushCount);
                Assert.False(HasRoute("203.0.113.10") || HasRoute("203.0.113.12") || HasRoute("2001:db8::10"));

                rig.Domains.Set("example.org", "example.com");
                rig.Reply("cdn.example.org", "203.0.113.13");
                rig.Reply("example.com", "203.0.113.13"); // one address, two names
                rig.Domains.Set("example.com");
                Assert.True(HasRoute("203.0.113.13"));

                await rig.Manager.DisconnectAsync(); // the tunnel drops
                Assert.False(HasRoute("203.0.113.13"));
                Assert.Empty(rig.Engine.FilteringRules);
                rig.Domains.Set("example.net");
                Assert.Equal(flushes + 3, DnsCache.FlushCount); // none while down

                await rig.Connect();
                rig.Reply("example.net", "203.0.113.14");
                Assert.True(HasRoute("203.0.113.14"));
            }

            Assert.False(HasRoute("203.0.113.14")); // cleanup
        }

        [Fact]
        public async Task WithLeakPreventionOnlyRepliesToTheTunnelsAddressesAreInspected()
        {
            using (var rig = new Rig("example.com"))
            {
                rig.Registry.GetInstance<DefaultPreventIPLeakFirewallModuleProperties>().Enabled = true;
                await rig.Connect();

                Assert.NotEmpty(rig.Engine.FilteringRules);
                Assert.All(rig.Engine.FilteringRules, x => Assert.True(IPAddress.IsLoopback(x.LocalIPAddress)));
                Assert.False(rig.Reply("example.com", "203.0.113.20"));
                Assert.True(rig.Reply("example.com", new IPEndPoint(IPAddress.Loopback, 40000), "203.0.113.20"));
                Assert.True(HasRoute("203.0.113.20"));
            }
        }

        [Fact]
        public async Task ListedProcessesGetAFilteringRuleEachAndWhileUpAndEnabledBindToThePrimaryAdapter()
        {
            using (var rig = new Rig())
            {
                var settings = rig.Registry.GetInstance<DefaultBypassProcessesFirewallModuleProperties>();
                var processes = new[] {"chrome.exe", "steam.exe"};
                settings.BypassProcesses = processes;
                settings.Enabled = true;
                Assert.Equal(processes, rig.Engine.FilteringRules.Select(x => x.ProcessName));
                Assert.Empty(rig.Engine.BindingRules); // down

                await rig.Connect();
                var addresses = PrimaryAdapter.GetIPProperties().UnicastAddresses.Select(x => x.Address).ToArray();
                var expected = new[] {AddressFamily.InterNetwork, AddressFamily.InterNetworkV6}
                    .Select(family => addresses.FirstOrDefault(x => x.AddressFamily == family)).Where(x => x != null)
                    .SelectMany(address => processes.Select(process => $"Bind {process} {address.AddressFamily} to {address}"));
                Assert.Equal(expected, rig.Engine.BindingRules.Select(x => x.ToString()));
                Assert.All(rig.Engine.BindingRules, x => Assert.Equal(FilteringFlags.RejectOnBindingFailure, x.FilteringFlags));

                settings.Enabled = false;
                Assert.Empty(rig.Engine.BindingRules);
                Assert.Equal(2, rig.Engine.FilteringRules.Count);

                var quirks = new JObject {["BypassProcesses"] = new JObject {["Enabled"] = true, ["Processes"] = new JArray("quirk.exe")}};
                using (QuirksFile.Set(quirks.ToString()))
                {
                    Assert.True(settings.Enabled);
                    Assert.Equal(new[] {"quirk.exe"}, settings.BypassProcesses);
                    await rig.Manager.DisconnectAsync();
                    await rig.Connect();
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

        private sealed class Domains : IBypassDomainsSettings
        {
            private volatile string[] _domains;

            public Domains(string[] domains) => _domains = domains;

            public IEnumerable<string> DomainsToBypass => _domains;
            public event EventHandler DomainsToBypassChanged;

            public void Set(params string[] domains)
            {
                _domains = domains;
                DomainsToBypassChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private sealed class Rig : IDisposable
        {
            private readonly string _dataKey = @"Software\Tests008-" + Guid.NewGuid().ToString("N");
            private readonly IRegistryDataContainer _data;

            public Rig(params string[] domains)
            {
                Domains = new Domains(domains);
                _data = new RegistryDataContainerFactory(Microsoft.Win32.Registry.CurrentUser).Open(_dataKey);
                var catalog = new ValueProviderCatalog();
                Registry = Compositor.Create(nameof(VpnFirewallTests))
                    .AddModule(ServiceModule.Create(r =>
                    {
                        r.RegisterInstance<IDataContainer>(_data);
                        r.RegisterInstance<IBypassDomainsSettings>(Domains);
                        r.AppendToSingletonCollection<IVpnProtocol, TestProtocol>();
                    }))
                    .AddModule(new VpnModule(catalog)).AddModule(new NetworkingModule())
                    .AddModule(new FirewallModule()).AddModule(new FirewallEngineModule())
                    .AddModule(new VpnFirewallModule(catalog))
                    .Build();
                Manager = Registry.GetInstance<IVpnConnectionManager>();
                Engine = (FirewallEngine) Registry.GetInstance<IFirewallEngine>();
            }

            public Domains Domains { get; }
            public IServiceRegistry Registry { get; }
            public IVpnConnectionManager Manager { get; }
            public FirewallEngine Engine { get; }

            public Task Connect() =>
                Manager.ConnectAsync("Test", new VpnOptions(new VpnLocation("NL")), new ConnectionReportProperties("test"), CancellationToken.None);

            public bool Reply(string name, params string[] addresses) => Reply(name, Local, addresses);

            public bool Reply(string name, IPEndPoint local, params string[] addresses) =>
                Engine.Deliver(Dns, local, DnsReply(name, addresses.Select(IPAddress.Parse).ToArray()));

            public void Dispose()
            {
                ((IDisposable) Registry).Dispose();
                _data.Dispose();
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(_dataKey, false);
            }
        }

        /// <summary>Connects at once; the connection is itself, and stays up until disconnected.</summary>
        private sealed class TestProtocol : IVpnProtocol, IVpnConnectionAttemptInfo, IVpnConnection, IVpnConnectionInfo
        {
            public string Name => "Test";
            public VpnOptions Options => null;
            public string Protocol => Name;
            public VpnConnectionProperties Properties { get; } = new VpnConnectionProperties();
            public DynamicBag Configuration { get; } = new DynamicBag();
            public bool UnifiedSd => false;
            public IReadOnlyCollection<NetworkAdapter> NetworkAdapters { get; } = new NetworkAdapter[0];
            public IVpnConnectionInfo Info => this;
            public Version VersionInfo { get; } = new Version(1, 0);
            public Guid SessionId { get; } = Guid.NewGuid();
            public NetworkInterfaceIndex PrimaryNetworkAdapterId => Primary;
            public NetworkInterfaceIndex VirtualNetworkAdapterId => (NetworkInterfaceIndex) NetworkInterface.LoopbackInterfaceIndex;
            public IPEndPoint ServerEndPoint { get; } = new IPEndPoint(IPAddress.Parse("198.51.100.1"), 443);
            public event EventHandler<ConnectionBrokenEventArgs> Broken;

            public Task<IReadOnlyCollection<NetworkAdapter>> GetSupportedNetworkAdaptersAsync() => Task.FromResult(NetworkAdapters);

            public Task<IVpnConnectionAttemptInfo> CreateConnectionAttemptAsync(VpnOptions options, ConnectionReportProperties properties, IEnumerable<NetworkAdapter> adapters) =>
                Task.FromResult<IVpnConnectionAttemptInfo>(this);

            public Task<IVpnConnection> ConnectAsync(IVpnConnectionAttemptInfo attempt, IVpnConnectionLogConsumer log, CancellationToken cancellationToken) =>
                Task.FromResult<IVpnConnection>(this);

            public Task DisconnectAsync() => Task.CompletedTask;
            public VpnConnectionCounters? GetStatistics() => null;
            public ValueTask DisposeAsync() => default;

            public void Dispose()
            {
            }
        }
    }
}
