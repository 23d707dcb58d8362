extern alias service;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.Firewall;
using Foundation.Rpc;
using Foundation.Vpn;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Ipsec.Ras.Internal;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using service::Calnoren.Common.Rpc;
using service::Calnoren.Common.Rpc.Imc;
using service::Calnoren.Common.Support;
using service::Calnoren.Service.Common;
using service::Foundation.Common.Rpc.Subscription;
using service::ServiceHost;
using ProtocolType = service::Calnoren.Common.Rpc.ProtocolType;
using Stubs.IPInfo;
using Stubs.ServiceDiscovery;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service's VPN jobs through a WCF client on the started service, with the service-discovery,
    /// IP-information and Remote Access stand-ins running. Faults are checked in-process (see ServiceTests).
    /// </summary>
    [Collection("Quirks")]
    public sealed class VpnJobTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\Calnoren";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly ServiceDiscoveryServer _discovery = ServiceDiscoveryServer.Start();
        private readonly IPInfoServer _ipInfo = IPInfoServer.Start();
        private readonly IkeResponder _responder = IkeResponder.Start();
        private readonly TcpListener _pinged = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<ICommunicationObject> _clients = new ConcurrentQueue<ICommunicationObject>();
        private readonly IDisposable _quirks;
        private readonly string _address;

        public VpnJobTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            _pinged.Start();
            _address = ManagementClient.FreeAddress();
            _quirks = QuirksFile.Set(new JObject
            {
                ["service"] = new JObject {["address"] = _address},
                ["service-discovery"] = new JObject {["endpoints"] = new JArray(_discovery.BaseAddress.ToString())},
                ["networking"] = new JObject {["ip-information"] = new JObject {["url"] = _ipInfo.BaseAddress.ToString()}},
                ["ipsec"] = new JObject {["ike-port"] = _responder.Port},
                ["ext-proc"] = new JObject {["hydra"] = new JObject {["tools"] = Path.GetTempPath()}}, // no hydra.exe there
                ["vpn"] = new JObject {["latency"] = new JObject {["port"] = ((IPEndPoint) _pinged.LocalEndpoint).Port}}
            }.ToString());
        }

        public void Dispose()
        {
            // An open duplex client keeps a pool thread receiving under Mono.
            foreach (var client in _clients)
            {
                client.Abort();
            }

            _quirks.Dispose();
            _pinged.Stop();
            _responder.Dispose();
            _ipInfo.Dispose();
            _discovery.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        [Fact]
        public async Task ConnectConnectToAndDisconnectOverIpsecReachTheClient()
        {
            using (ManagementHost.Start())
            {
                var (channel, events) = ConnectIpsecClient();
                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
                await channel.SetVirtualLocation("NL");

                await channel.Connect(ConnectionReason.MainScreen);

                Assert.Equal(ConnectionState.Connected, channel.GetConnectionState());
                Assert.Equal("NL", Identity()["location"]);
                events.WaitFor(ConnectionState.Connected);
                Assert.Contains(ConnectionState.Connecting, events.States);

                await channel.ConnectTo("US-NYC", ConnectionReason.Shortcut);
                Assert.Equal("US-NYC", Identity()["location"]);
                await channel.Disconnect(ConnectionReason.MainScreen);

                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
                events.WaitFor(ConnectionState.Disconnected);
                Assert.True(SpinWait.SpinUntil(() => _responder.SessionCount == 0, Wait));
                Assert.Equal("NL", await channel.GetVirtualLocation());
            }
        }

        [Fact]
        public async Task TheAsyncFormsConnectAndTheSessionsTimeTrafficAndLatencyAreAnswered()
        {
            using (ManagementHost.Start())
            {
                var (channel, events) = ConnectIpsecClient();
                Assert.Equal(TimeSpan.Zero, channel.GetCurrentConnectedTime());

                await channel.ConnectAsync(ConnectionReason.MainScreen);
                events.WaitFor(ConnectionState.Connected);
                await channel.ConnectToAsync("SE", ConnectionReason.DesktopIcon);
                Assert.Equal("SE", Identity()["location"]);

                Assert.True(SpinWait.SpinUntil(() => channel.GetBandwidthData().Result.RX > 0, Wait));
                var statistics = Assert.Single(await channel.GetUserTrafficStatistics());
                Assert.True(statistics.Received > 0 && statistics.Sent > 0);
                Assert.True(channel.GetCurrentConnectedTime() > TimeSpan.Zero);
                Assert.Equal(TimeSpan.Zero, channel.GetCurrentLatency());
                await channel.UpdateLatency();
                Assert.True(channel.GetCurrentLatency() > TimeSpan.Zero); // a TCP ping of the server
                Assert.Equal(0.0, await channel.GetServerLoad());

                await channel.DisconnectAsync(ConnectionReason.MainScreen);

                events.WaitFor(ConnectionState.Disconnected);
                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
                Assert.Equal(TimeSpan.Zero, channel.GetCurrentConnectedTime());
            }
        }

        [Fact]
        public async Task AHydraConnectFailsCleanlyAndIpsecStillConnects()
        {
            using (var host = ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                Assert.Equal(new[] {"Hydra", "IPSec"}, await channel.GetVpnProtocolOptionsAsync());
                Assert.Contains("IPSec", await channel.GetSupportedDNNSServiceProtocolsAsync());
                Assert.Equal(ProtocolType.Hydra, channel.GetGeneralSettings().VpnProtocol); // the default

                var failure = await Assert.ThrowsAnyAsync<Exception>(() => host.Channel.Connect(ConnectionReason.MainScreen));

                Assert.Equal("Failed to launch hydra.", failure.Message);
                Assert.IsType<FileNotFoundException>(failure.InnerException);
                Assert.Equal(NetworkEvent.UnexpectedError, events.NextNetworkEvent().Event);
                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
                channel.SetGeneralSettings(new GeneralSettingsData {VpnProtocol = "ipsec"});
                await channel.Connect(ConnectionReason.MainScreen);
                Assert.Equal(ConnectionState.Connected, channel.GetConnectionState());
                await channel.Disconnect(ConnectionReason.MainScreen);
            }
        }

        [Fact]
        public async Task ADialFailureReachesTheClientAsANetworkEventAndTheCallerAsAFault()
        {
            using (var host = ManagementHost.Start())
            {
                var (_, events) = ConnectIpsecClient();
                _responder.Accepts = _ => false;

                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.ConnectToAsync("NL", ConnectionReason.MainScreen));

                Assert.Equal(nameof(IManagementChannel.ConnectToAsync), fault.Detail.Operation);
                var error = events.NextNetworkEvent();
                Assert.Equal((NetworkEvent.UnexpectedError, ConnectionFailedState.Undefined), (error.Event, error.FailedState));
                Assert.Equal(ConnectionState.Disconnected, host.Channel.GetConnectionState());
            }
        }

        [Fact]
        public async Task ADroppedConnectionReachesTheClientAsANetworkEvent()
        {
            using (ManagementHost.Start())
            {
                var (channel, events) = ConnectIpsecClient();
                await channel.Connect(ConnectionReason.MainScreen);

                _responder.DeleteSessions(); // the server drops its clients

                Assert.Equal(NetworkEvent.ConnectionBroken, events.NextNetworkEvent().Event);
                events.WaitFor(ConnectionState.Disconnected);
                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
            }
        }

        [Fact]
        public async Task VirtualLocationsComeFromServiceDiscoveryAndAnUnknownOneIsRefused()
        {
            using (ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                var codes = new[] {"US", "US-NYC", "US-LAX", "DE", "NL", "SE", "GB", "GB-LON"};
                Assert.Equal(codes, await channel.GetAvailableVirtualLocations());
                Assert.Equal(codes, await channel.QueryVirtualLocationCodes());

                await channel.SetVirtualLocation("US-NYC");
                await channel.SetVirtualLocation("XX");
                await channel.PreselectVirtualLocation("GB");

                Assert.Equal("US-NYC", await channel.GetVirtualLocation());
                Assert.True(SpinWait.SpinUntil(() => events.Locations.Contains("US-NYC"), Wait));
                Assert.DoesNotContain("XX", events.Locations);
            }
        }

        [Fact]
        public async Task QuickLocationsToggleAndAFifthPushesOutTheOldest()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Empty(await channel.GetQuickLocations());
                foreach (var code in new[] {"US", "DE", "NL", "SE", "GB"})
                {
                    Assert.True(await channel.UpdateQuickLocations(code));
                }

                Assert.Equal(new[] {"DE", "NL", "SE", "GB"}, await channel.GetQuickLocations());
                Assert.True(await channel.UpdateQuickLocations("NL"));
                Assert.Equal(new[] {"DE", "SE", "GB"}, await channel.GetQuickLocations());
            }
        }

        [Fact]
        public async Task TheNetworkInformationIsAnswered()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal("127.0.0.1", await channel.GetIPv4Address());
                Assert.Equal("127.0.0.1", await channel.GetIPAddressAsync());
                Assert.Equal("Loopback Networks", await channel.GetISPName());
                Assert.Equal("Loopback Networks", await channel.GetInternetServiceProviderAsync());
                Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(), await channel.GetIsInternetConnected());
                Assert.Null(await channel.GetActiveWlanAdapterInfo()); // this machine has no wireless adapter
                Assert.Null(channel.GetWlanAdapterInfoForPrimaryInterface());
            }
        }

        [Fact]
        public async Task ASuspendDisconnectsAndTheResumeReconnectsOnlyWhatWasConnected()
        {
            using (var host = ManagementHost.Start())
            {
                var (channel, events) = ConnectIpsecClient();
                await channel.Connect(ConnectionReason.MainScreen);

                host.Channel.HandlePowerEvent(PowerBroadcastStatus.Suspend);
                events.WaitFor(ConnectionState.Disconnected);
                host.Channel.HandlePowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                Assert.True(SpinWait.SpinUntil(() => channel.GetConnectionState() == ConnectionState.Connected, Wait));

                await channel.Disconnect(ConnectionReason.MainScreen);
                host.Channel.HandlePowerEvent(PowerBroadcastStatus.Suspend);
                host.Channel.HandlePowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                Thread.Sleep(500);
                Assert.Equal(ConnectionState.Disconnected, channel.GetConnectionState());
                Assert.Equal(0, _responder.SessionCount);
            }
        }

        [Fact]
        public async Task TheBypassDomainsOfTheGeneralSettingsReachTheFirewallsDomainBypassWithHydra()
        {
            using (var host = ManagementHost.Start())
            {
                var channel = Connect(new Events());
                channel.SetGeneralSettings(new GeneralSettingsData {VpnProtocol = ProtocolType.Hydra, BypassDomains = true, BypassDomainsList = new[] {new BypassDomain {Domain = "example.org", IsActive = true}}});
                var registry = (IServiceRegistry) typeof(service::Calnoren.Service.Application.ManagementChannelImpl)
                                                  .GetField("_serviceRegistry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Channel);
                Assert.Equal(new[] {"example.org"}, registry.GetInstance<IBypassDomainsSettings>().DomainsToBypass);
                var engine = (FirewallEngine) registry.GetInstance<IFirewallEngine>();
                var manager = registry.GetInstance<IVpnConnectionManager>();
                // The tunnel up (IPsec, Hydra's helper not running here): the bypass inspects the DNS replies.
                await manager.ConnectAsync("IPSec", new VpnOptions(new VpnLocation("NL")), new ConnectionReportProperties("test"), CancellationToken.None);
                Assert.Contains(engine.FilteringRules, x => x.Name == "Domain bypass Filter DNS");

                channel.SetGeneralSettings(new GeneralSettingsData {VpnProtocol = "IPSec", BypassDomains = true, BypassDomainsList = new[] {new BypassDomain {Domain = "example.org", IsActive = true}}});

                Assert.Empty(registry.GetInstance<IBypassDomainsSettings>().DomainsToBypass);
                Assert.DoesNotContain(engine.FilteringRules, x => x.Name == "Domain bypass Filter DNS");
                await manager.DisconnectAsync();
            }
        }

        private JObject Identity() => JObject.Parse(_responder.LastIdentity);

        private (IManagementChannel, Events) ConnectIpsecClient()
        {
            var events = new Events();
            var channel = Connect(events);
            channel.SubscribeToEvents();
            channel.SetGeneralSettings(new GeneralSettingsData {VpnProtocol = "IPSec"});
            return (channel, events);
        }

        private IManagementChannel Connect(IManagementEvents events) => ManagementClient.Connect(_address, events, _clients.Enqueue, 20);

        private sealed class Events : ManagementEvents
        {
            private readonly BlockingCollection<NetworkEventArgs> _networkEvents = new BlockingCollection<NetworkEventArgs>();

            public ConcurrentQueue<ConnectionState> States { get; } = new ConcurrentQueue<ConnectionState>();
            public ConcurrentQueue<string> Locations { get; } = new ConcurrentQueue<string>();

            public void WaitFor(ConnectionState state) => Assert.True(SpinWait.SpinUntil(() => States.LastOrDefault() == state, Wait), string.Join(",", States));

            public NetworkEventArgs NextNetworkEvent()
            {
                Assert.True(_networkEvents.TryTake(out var args, Wait));
                return args;
            }

            public override void OnConnectionStateChanged(ConnectionState state) => States.Enqueue(state);
            public override void OnVirtualLocationChanged(string location) => Locations.Enqueue(location);
            public override void OnNetworkEvent(NetworkEventArgs args) => _networkEvents.Add(args);
        }
    }
}
