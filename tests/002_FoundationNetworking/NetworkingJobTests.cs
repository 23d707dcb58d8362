using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Networking;
using Foundation.Common.Networking.Wireless;
using Foundation.Common.Networking.Wireless.Notification.AutoConfiguration;
using Foundation.Common.Networking.Wireless.Notification.HostedNetwork;
using Foundation.Networking;
using Foundation.Networking.DomainName;
using Foundation.Networking.Internet;
using Foundation.Networking.IPInterface;
using Foundation.Networking.Routing;
using Foundation.Networking.UnicastIPAddress;
using Foundation.Networking.Web;
using Foundation.Networking.Wireless;
using NETWORKLIST;
using static NETWORKLIST.NLM_CONNECTIVITY;
using Stubs.IPInfo;
using Xunit;

namespace Tests.Networking002
{
    /// <summary>
    /// Part 002's jobs through NetworkingModule's services. The route table, NLM and WLAN stand-ins are
    /// process-wide and one test sets Quirks: these run one at a time, in the "Quirks" collection.
    /// </summary>
    [Collection("Quirks")]
    public sealed class NetworkingJobTests
    {
        private static readonly TimeSpan Wait = Rig.Wait;
        private static readonly NetworkInterfaceIndex Lo = NetworkInterfaceIndex.Loopback;

        [Fact]
        public void EveryServiceOfTheModuleResolvesToOneSharedInstance()
        {
            using (var rig = new Rig())
            {
                var types = new[]
                {
                    typeof(INetworkInterfaceCatalog), typeof(INetworkConnectivityProvider), typeof(IWlanService), typeof(INetworkSecurityService),
                    typeof(IAutoConfigurationEvents), typeof(IHostedNetworkEvents), typeof(IMediaSpecificEvents), typeof(IOneXEvents),
                    typeof(IDeviceServiceEvents), typeof(IIhvEvents), typeof(IWiFiDirectEvents), typeof(IIPInterfaceNotificationSource),
                    typeof(IIPInterfaceEvents), typeof(IRoutingTableNotificationSource), typeof(IRoutingTableEvents),
                    typeof(IUnicastIPAddressNotificationSource), typeof(IUnicastIPAddressEvents), typeof(INetworkEvents),
                    typeof(IPrimaryNetworkInterfaceProvider), typeof(IInternetConnectionCheckingStrategy), typeof(IDnsPacketParser),
                    typeof(IDnsCacheService), typeof(IStaticRouteService), typeof(IAutoConnectPropertiesProvider), typeof(IIPInformationService),
                };
                foreach (var type in types)
                {
                    Assert.Same(rig.Services.GetInstance(type), rig.Services.GetInstance(type));
                }

                Assert.IsType<PruneStaticRouteServiceDecorator>(rig.Get<IStaticRouteService>());
                var autoConnect = rig.Get<IAutoConnectPropertiesProvider>();
                Assert.False(autoConnect.IsEnabled || autoConnect.TurnOnForSafeHotspots || autoConnect.TurnOnForUnsafeHotspots || autoConnect.TurnOnForOtherNetworks);
                autoConnect.TurnOnForUnsafeHotspots = true;
                Assert.True(rig.Get<IAutoConnectPropertiesProvider>().TurnOnForUnsafeHotspots);
            }
        }

        [Fact]
        public void AdaptersAreTheMachinesWithThePrimaryOneAndItsEnabledAddresses()
        {
            using (var rig = new Rig())
            {
                var catalog = rig.Get<INetworkInterfaceCatalog>();
                var all = catalog.GetAllNetworkInterfaces().ToList();
                Assert.Contains(all, i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);

                Assert.True(NetworkExtension.TryGetPrimaryNetworkInterfaceIndex(out var index));
                Assert.True(catalog.TryGetCurrentPrimaryNetworkInterface(out var primary));
                Assert.True(primary.Match(index) && primary.IsUp() && catalog.HasPrimaryNetworkInterface());
                Assert.True(catalog.TryGetNetworkInterface(index, out var byIndex) && byIndex.Name == primary.Name);

                var enabled = catalog.GetAllEnabledInterfaceIpAddresses().Select(a => a.Address).ToList();
                Assert.NotEmpty(primary.GetIpAddresses());
                Assert.All(primary.GetIpAddresses(), a => Assert.Contains(a.Address, enabled));
            }
        }

        [Fact]
        public async Task ConnectivityFollowsTheOSAndWaitingEndsWhenTheInternetIsBack()
        {
            NetworkListManagerClass.SimulateConnectivity(NLM_CONNECTIVITY_IPV4_SUBNET | NLM_CONNECTIVITY_IPV4_INTERNET);
            try
            {
                using (var rig = new Rig())
                {
                    // Not Windows 7, so the module keeps the NLM strategy without the DNS probe.
                    Assert.IsType<NetworkAwarenessServiceInternetConnectionCheckingStrategy>(rig.Get<IInternetConnectionCheckingStrategy>());
                    var provider = rig.Get<INetworkConnectivityProvider>();
                    var osChanges = 0;
                    rig.Get<INetworkEvents>().ConnectivityChanged += (s, e) => Interlocked.Increment(ref osChanges);
                    var connected = new BlockingCollection<bool>();
                    var internet = new BlockingCollection<bool>();
                    provider.IsConnectedChanged += (s, e) => connected.Add(e.Value);
                    provider.IsConnectedToInternetChanged += (s, e) => internet.Add(e.Value);
                    Assert.True(provider.IsConnected && provider.IsConnectedToInternet);

                    NetworkListManagerClass.SimulateConnectivity(NLM_CONNECTIVITY_DISCONNECTED);
                    Assert.Equal(1, osChanges);
                    Assert.False(provider.IsConnected || provider.IsConnectedToInternet);
                    Assert.True(connected.TryTake(out var isConnected, Wait) && !isConnected);
                    Assert.True(internet.TryTake(out var isOnline, Wait) && !isOnline);
                    Assert.False(await provider.WaitForInternetConnection(TimeSpan.FromMilliseconds(300), CancellationToken.None));

                    using (var cancel = new CancellationTokenSource(Wait))
                    {
                        var waiting = provider.WaitForInternetConnection(cancel.Token);
                        NetworkListManagerClass.SimulateConnectivity(NLM_CONNECTIVITY_IPV6_SUBNET | NLM_CONNECTIVITY_IPV6_INTERNET);
                        Assert.True(await waiting);
                    }

                    Assert.Equal(2, osChanges);
                    Assert.True(provider.IsConnectedToInternet);
                    Assert.True(internet.TryTake(out isOnline, Wait) && isOnline);
                }
            }
            finally
            {
                NetworkListManagerClass.SimulateConnectivity(null);
            }
        }

        [Fact]
        public void OSNotificationsBecomeAddedChangedAndRemovedEvents()
        {
            var prefix = IPNetworkPrefix.Parse("10.93.0.0/16");
            var address = IPAddress.Parse("127.0.0.1");
            var gone = new IPInterfaceRow(AddressFamily.InterNetwork, (NetworkInterfaceIndex) 4242, true);
            using (var rig = new Rig())
            {
                var seen = new List<string>();
                void See(bool ours, string what) { if (ours) lock (seen) seen.Add(what); }
                void SeeInterface(IPInterfaceRow r, string kind) => See(r.InterfaceIndex == Lo || r.InterfaceIndex == gone.InterfaceIndex, $"{kind} {(int) r.InterfaceIndex} {r.Connected}");
                var interfaces = rig.Get<IIPInterfaceEvents>();
                interfaces.RowAdded += (s, e) => SeeInterface(e.Value, "interface+");
                interfaces.RowChanged += (s, e) => SeeInterface(e.Value, "interface~");
                interfaces.RowRemoved += (s, e) => SeeInterface(e.Value, "interface-");
                var routes = rig.Get<IRoutingTableEvents>();
                routes.RowAdded += (s, e) => See(e.Value.DestinationPrefix.Equals(prefix), "route+ " + e.Value.Metric);
                routes.RowRemoved += (s, e) => See(e.Value.DestinationPrefix.Equals(prefix), "route-");
                var addresses = rig.Get<IUnicastIPAddressEvents>();
                addresses.RowAdded += (s, e) => See(e.Value.Address.Equals(address), "address+");
                addresses.RowRemoved += (s, e) => See(e.Value.Address.Equals(address), "address-");

                // Rows other than deleted ones are read back from the OS; an interface gone meanwhile is passed on as notified.
                var up = IPInterface.GetInterface(new IPInterfaceRow(AddressFamily.InterNetwork, Lo, false)).Connected;
                var stale = new IPInterfaceRow(AddressFamily.InterNetwork, Lo, !up);
                foreach (var type in new[] {MibNotificationType.Initial, MibNotificationType.Add, MibNotificationType.Parameter, MibNotificationType.Delete})
                {
                    IPInterface.RaiseInterfaceChange(stale, type);
                }

                IPInterface.RaiseInterfaceChange(gone, MibNotificationType.Parameter);
                RoutingTable.AddRoute(prefix, null, Lo, 7);
                RoutingTable.DeleteRoute(prefix, null, Lo);
                var row = new UnicastIPAddressRow(address, 8, Lo);
                UnicastIPAddress.RaiseAddressChange(row, MibNotificationType.Add);
                UnicastIPAddress.RaiseAddressChange(row, MibNotificationType.Delete);

                Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Count >= 8; }, Wait));
                Assert.Equal(new[] {$"interface+ 1 {up}", $"interface~ 1 {up}", $"interface- 1 {!up}", "interface~ 4242 True", "route+ 7", "route-", "address+", "address-"}, seen);
            }
        }

        [Fact]
        public void StaticRoutesAreStoredAndThoseLeftAtStopArePruned()
        {
            var kept = IPNetworkPrefix.Parse("10.97.0.0/16");
            var removed = IPNetworkPrefix.Parse("10.96.0.0/16");
            var gateway = IPAddress.Parse("127.0.0.2");
            using (var rig = new Rig())
            try
            {
                var routes = rig.Get<IStaticRouteService>();
                Assert.True(routes.AddRoute(kept, gateway, Lo, 5));
                Assert.True(routes.AddRoute(removed, null, Lo, 5));
                Assert.True(routes.DeleteRoute(removed, null, Lo));
                // What the OS refuses is not remembered: no such interface, a route there already, one not there.
                Assert.False(routes.AddRoute(removed, null, (NetworkInterfaceIndex) 4242, 5));
                Assert.False(routes.AddRoute(kept, gateway, Lo, 5));
                Assert.False(routes.DeleteRoute(removed, null, Lo));
                Assert.True(Rig.HasRoute(kept, gateway) && !Rig.HasRoute(removed));
                Assert.True(SpinWait.SpinUntil(() => Stored(rig.Data).Any(e => e.DestinationNetwork.Equals(kept) && gateway.Equals(e.Gateway)), Wait));

                rig.Stop();
                Assert.False(Rig.HasRoute(kept, gateway));
                Assert.Equal(new[] {kept}, Stored(rig.Data).Select(e => e.DestinationNetwork));
            }
            finally
            {
                Rig.DropRoute(kept, gateway);
            }
        }

        [Fact]
        public void RoutesLeftByACrashedRunArePrunedAtStart()
        {
            var left = new[] {new StaticRouteEntry(IPNetworkPrefix.Parse("10.95.0.0/16"), null, Lo),
                              new StaticRouteEntry(IPNetworkPrefix.Parse("10.94.0.0/16"), IPAddress.Parse("127.0.0.3"), Lo)};
            try
            {
                foreach (var entry in left) RoutingTable.AddRoute(entry.DestinationNetwork, entry.Gateway, entry.InterfaceIndex, 1);
                using (new Rig(data => data.Open("Network").TryWriteAny("StaticRoutes", left)))
                {
                    Assert.True(SpinWait.SpinUntil(() => !left.Any(e => Rig.HasRoute(e.DestinationNetwork, e.Gateway)), Wait));
                }
            }
            finally
            {
                foreach (var entry in left) Rig.DropRoute(entry.DestinationNetwork, entry.Gateway);
            }
        }

        [Fact]
        public void DnsCacheIsFlushedAndAResponseWithCompressedNamesIsParsed()
        {
            using (var rig = new Rig())
            {
                var flushes = DnsCache.FlushCount;
                rig.Get<IDnsCacheService>().ClearCache();
                Assert.Equal(flushes + 1, DnsCache.FlushCount);

                var response = rig.Get<IDnsPacketParser>().ParseResponse(DnsPackets.Response);
                Assert.Equal(new[] {"www.example.com"}, response.Questions);
                // The CNAME answer is skipped; the address records name the CNAME's target.
                Assert.Equal(new[] {"example.com 192.0.2.10", "example.com 2001:db8::10"}, response.Answers.Select(a => a.Domain + " " + a.Address));
            }
        }

        [Fact]
        public void PrimaryInterfaceFollowsTheBestRouteToEverywhere()
        {
            var half = IPNetworkPrefix.Parse("0.0.0.0/1");
            using (var rig = new Rig())
            {
                var provider = rig.Get<IPrimaryNetworkInterfaceProvider>();
                Assert.True(NetworkExtension.TryGetPrimaryNetworkInterfaceIndex(out var before));
                Assert.Equal(before, provider.PrimaryIPv4NetworkInterface);
                var changes = new List<string>();
                provider.PrimaryIPv4NetworkInterfaceChanged += (s, e) => changes.Add($"{(int) e.OldValue}>{(int) e.NewValue} {e.Sleeping}");
                provider.PrimaryIPv4HardwareNetworkInterfaceChanged += (s, e) => changes.Add($"hw {(int) e.OldValue}>{(int) e.NewValue}");
                try
                {
                    RoutingTable.AddRoute(half, null, Lo, 1);
                    Assert.Equal(Lo, provider.PrimaryIPv4NetworkInterface);
                    // A primary interface on Lo counts as none for the adapter catalog.
                    var catalog = rig.Get<INetworkInterfaceCatalog>();
                    Assert.False(catalog.HasPrimaryNetworkInterface());
                    Assert.True(catalog.TryGetNetworkInterface(Lo, out _));
                }
                finally
                {
                    Rig.DropRoute(half);
                }

                Assert.Equal(before, provider.PrimaryIPv4HardwareNetworkInterface);
                var (b, l) = ((int) before, (int) Lo);
                Assert.Equal(new[] {$"{b}>{l} False", $"hw {b}>{l}", $"{l}>{b} False", $"hw {l}>{b}"}, changes);
            }
        }

        [Fact]
        public void WlanServiceReportsTheConnectedNetworkAndSplitsNotificationsByKind()
        {
            var id = Guid.NewGuid();
            using (var rig = new Rig())
            try
            {
                var wlan = rig.Get<IWlanService>();
                var (completed, hosted) = (0, 0);
                rig.Get<IAutoConfigurationEvents>().ConnectionCompleted += (s, e) => completed++;
                rig.Get<IHostedNetworkEvents>().StateChanged += (s, e) => hosted++;
                Wlan.SetConnection(id, new WlanConnectionInfo(true, "Cafe", true));
                Wlan.RaiseNotification(new ConnectionCompletedNotification());
                Wlan.RaiseNotification(new HostedNetworkStateChangedNotification());
                Assert.Equal((1, 1), (completed, hosted));

                var active = wlan.GetActiveWlanAdapterInfo();
                Assert.Equal(("Cafe", true), (active.Name, active.IsSafeNetwork));
                Assert.True(wlan.TryQueryWirelessConnectionInfo(id, out var info) && info.IsSecure);
                // Safe only for a wireless adapter of this machine: neither an unknown one nor a wired one is.
                var security = rig.Get<INetworkSecurityService>();
                Assert.False(security.IsWirelessNetworkSafe(id));
                Assert.True(NetworkExtension.TryGetPrimaryNetworkInterfaceIndex(out var wired));
                Assert.False(security.IsWirelessNetworkSafe(wired.GetNetworkInterfaceGuid()));

                Wlan.RemoveConnection(id);
                Assert.Null(wlan.GetWlanAdapterInfo(id));
                Assert.False(wlan.TryQueryWirelessConnectionInfo(id, out _));
            }
            finally
            {
                Wlan.RemoveConnection(id);
            }
        }

        [Fact]
        public void WlanRegistrationIsSharedUntilTheLastDisable()
        {
            using (var wlan = new WlanService())
            {
                var arrived = 0;
                wlan.NotificationArrived += (s, e) => arrived++;
                wlan.Enable();
                wlan.Enable();
                wlan.Disable();
                Wlan.RaiseNotification(new ScanCompletedNotification());
                wlan.Disable();
                Wlan.RaiseNotification(new ScanCompletedNotification());
                Assert.Equal(1, arrived);

                // An events object disposed twice gives its subscription back once: the next Enable registers.
                var events = new OneXEvents(wlan);
                events.Dispose();
                events.Dispose();
                wlan.Enable();
                Wlan.RaiseNotification(new ScanCompletedNotification());
                Assert.Equal(2, arrived);
            }
        }

        [Fact]
        public async Task PublicAddressIspAndCountryComeFromTheInformationServer()
        {
            using (var server = IPInfoServer.Start())
            using (QuirksFile.Set(InformationUrl(server.BaseAddress)))
            using (var rig = new Rig())
            {
                var info = await rig.Get<IIPInformationService>().GetIPInformationAsync(CancellationToken.None);
                Assert.Equal((IPAddress.Loopback, "Loopback Networks", "ZZ"), (info.Address, info.InternetServiceProvider, info.CountryCode));
                Assert.Equal(1, server.RequestCount);
            }
        }

        [Fact]
        public void FallbackAsksTheDnsProbeOnlyWhenTheBaseIsOffline()
        {
            // The probe's host and expected address come from the NLA configuration; localhost keeps it on this machine.
            var localhost = Dns.GetHostEntry("localhost").AddressList[0];
            var matching = NlaConfig.Probe("localhost", localhost.ToString());
            var other = NlaConfig.Probe("localhost", "192.0.2.123");

            Assert.True(new FallbackInternetConnectionCheckingStrategy(new Fixed(true), other).IsConnectedToInternet);
            Assert.False(new FallbackInternetConnectionCheckingStrategy(new Fixed(false), other).IsConnectedToInternet);
            Assert.True(new FallbackInternetConnectionCheckingStrategy(new Fixed(false), matching).IsConnectedToInternet);
        }

        private static string InformationUrl(Uri url) => "{\"networking\":{\"ip-information\":{\"url\":\"" + url + "\"}}}";

        private static List<StaticRouteEntry> Stored(IDataContainer data) =>
            data.Open("Network").TryReadAny("StaticRoutes", out List<StaticRouteEntry> entries) ? entries : new List<StaticRouteEntry>();

        private sealed class Fixed : IInternetConnectionCheckingStrategy
        {
            public Fixed(bool value) => IsConnectedToInternet = value;

            public bool IsConnectedToInternet { get; }
        }

        /// <summary>Writes the Network Location Awareness probe settings the DNS probe reads, for its constructor only.</summary>
        private static class NlaConfig
        {
            private const string Path = @"SYSTEM\CurrentControlSet\services\NlaSvc\Parameters\Internet";

            public static DnsProbeInternetConnectionCheckingStrategy Probe(string host, string content)
            {
                var machine = Microsoft.Win32.Registry.LocalMachine;
                // The first key of the path missing now is deleted afterwards, with what is under it.
                var parts = Path.Split('\\');
                var created = Enumerable.Range(1, parts.Length).Select(n => string.Join(@"\", parts.Take(n)))
                                        .FirstOrDefault(k => { using (var key = machine.OpenSubKey(k)) return key == null; });
                using (var key = machine.CreateSubKey(Path))
                {
                    key.SetValue("ActiveDnsProbeHost", host);
                    key.SetValue("ActiveDnsprobeContent", content);
                    try
                    {
                        return new DnsProbeInternetConnectionCheckingStrategy();
                    }
                    finally
                    {
                        key.DeleteValue("ActiveDnsProbeHost", false);
                        key.DeleteValue("ActiveDnsprobeContent", false);
                        if (created != null) machine.DeleteSubKeyTree(created, false);
                    }
                }
            }
        }
    }
}
