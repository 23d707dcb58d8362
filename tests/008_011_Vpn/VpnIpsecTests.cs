using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Events;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.Firewall;
using Foundation.Networking;
using Foundation.Networking.Vpn;
using Foundation.Premium;
using Foundation.Sdk;
using Foundation.ServiceDiscovery;
using Foundation.Tracking;
using Foundation.Vpn;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Ipsec;
using Foundation.Vpn.Ipsec.Ras;
using Foundation.Vpn.Ipsec.Ras.Internal;
using Foundation.Vpn.Networking;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Stubs.ServiceDiscovery;
using Xunit;

namespace Tests.Vpn
{
    /// <summary>
    /// VpnModule, FirewallModule and IpsecModule with the networking and service-discovery modules,
    /// composed as the service composes them, over the stand-ins: service discovery's web API, the
    /// Remote Access dialer with an IKE responder for the servers, and the firewall engine.
    /// </summary>
    [Collection("Quirks")]
    public sealed class VpnIpsecTests : IDisposable
    {
        private static readonly VpnLocation NL = new VpnLocation("NL");
        private readonly ServiceDiscoveryServer _server = ServiceDiscoveryServer.Start();
        private readonly IkeResponder _responder = IkeResponder.Start();

        public void Dispose()
        {
            _responder.Dispose();
            _server.Dispose();
        }

        [Fact]
        public async Task AConnectReachesConnectedWithTheIpsecRulesAndTrafficDivertedAndADisconnectReversesThem()
        {
            using (var rig = new Rig(_server, _responder))
            {
                await rig.Manager.ConnectAsync("IPSec", new VpnOptions(NL), new ConnectionReportProperties("test"), CancellationToken.None);

                Assert.Equal(new[] {VpnState.Connecting, VpnState.Connected}, rig.States.ToArray());
                Assert.Contains(rig.Applied, x => x.Contains("Permit DNS for IPSec")); // while dialling
                var ikev2 = Assert.Single(rig.Engine.FilteringRules);
                Assert.Equal("Permit IKEv2 ports", ikev2.Name);
                Assert.Equal(new[] {500, 4500}, ikev2.RemotePorts);
                Assert.True(rig.Diverted.IsTrafficDiverted);
                Assert.True(rig.Catalog.Get<Bool>(VpnModule.IsTrafficDivertedKey).Value.Value);

                var info = rig.Manager.ConnectionInfo;
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 500), info.ServerEndPoint);
                Assert.Equal(LoopbackIndex(), rig.Registry.GetInstance<INetworkAdapterInfoService>().PrimaryAdapterInterfaceIndex);
                var entry = Assert.Single(rig.Manager.LastConnectionLog.Entries);
                Assert.Equal((VpnProtocol.IPSec, 0), (entry.Protocol, entry.State));
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);
                Assert.Equal(1, _responder.SessionCount);
                var identity = JObject.Parse(_responder.LastIdentity);
                Assert.Equal(("ipsec", "NL"), ((string) identity["protocol"], (string) identity["location"]));
                Assert.Contains((string) identity["server_domain"], new[] {"localhost", "127.0.0.1"});

                rig.Statistics.CountersChanged += (s, e) => rig.Counters.Enqueue(e.Value);
                Assert.True(SpinWait.SpinUntil(() => rig.Counters.Count > 0, TimeSpan.FromSeconds(5)));
                Assert.True(rig.Statistics.Counters.Rx > 0 && rig.Statistics.Counters.Tx > 0);

                await rig.Manager.DisconnectAsync();

                Assert.Equal(new[] {VpnState.Connecting, VpnState.Connected, VpnState.Disconnecting, VpnState.Disconnected}, rig.States.ToArray());
                Assert.Empty(rig.Engine.FilteringRules);
                Assert.False(rig.Diverted.IsTrafficDiverted);
                Assert.False(rig.Catalog.Get<Bool>(VpnModule.IsTrafficDivertedKey).Value.Value);
                Assert.Null(rig.Manager.ConnectionInfo);
                Assert.Empty(RasApi.EnumConnections());
                Assert.NotEqual(RasApi.Success, RasApi.GetEntryProperties(Rig.ProductName, out _));
                Assert.True(SpinWait.SpinUntil(() => _responder.SessionCount == 0, TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public async Task DialErrorsMapToTheExceptionsTheCodeIntends()
        {
            using (var rig = new Rig(_server, _responder))
            {
                _responder.Accepts = _ => false;
                var refused = await Assert.ThrowsAsync<VpnException>(() => rig.Connect("NL"));
                Assert.Equal(RasApi.ErrorAuthenticationFailure, Assert.IsType<RasException>(refused.InnerException).ErrorCode);
                Assert.Equal(1, Assert.Single(rig.Manager.LastConnectionLog.Entries).State);
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);

                _server.Publish("SE", "ipsec_servers", new JObject {["domains"] = new JArray("nowhere.invalid")});
                var unresolved = await Assert.ThrowsAsync<VpnException>(() => rig.Connect("SE"));
                Assert.Equal(RasApi.ErrorNameNotResolved, Assert.IsType<RasException>(unresolved.InnerException).ErrorCode);
                _responder.Dispose(); // nothing answers at the server's IKE port
                var silent = await Assert.ThrowsAsync<VpnException>(() => rig.Connect("NL"));
                Assert.Equal(RasApi.ErrorServerNotResponding, Assert.IsType<RasException>(silent.InnerException).ErrorCode);

                Assert.Equal(VpnState.Disconnected, rig.Manager.State);
                Assert.Equal(new[] {VpnState.Connecting, VpnState.Disconnected}, rig.States.Distinct().ToArray());
                Assert.Empty(rig.Engine.FilteringRules);
                Assert.False(rig.Diverted.IsTrafficDiverted);
                Assert.Empty(RasApi.EnumConnections());
                Assert.NotEqual(RasApi.Success, RasApi.GetEntryProperties(Rig.ProductName, out _));
            }
        }

        [Fact]
        public async Task AnEntryThatCannotBeWrittenFailsTheConnectAndCompletesItsLog()
        {
            using (var rig = new Rig(_server, _responder, "calnoren:bad"))
            {
                var failure = await Assert.ThrowsAsync<VpnAdapterException>(() => rig.Connect("NL"));
                Assert.Equal((NetworkAdapterStatus) (-1), failure.AdapterStatus);
                Assert.Equal(RasApi.ErrorInvalidName, ((RasException) failure.InnerException).ErrorCode);
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);
                Assert.Equal(1, Assert.Single(rig.Manager.LastConnectionLog.Entries).State);
                Assert.Equal(VpnState.Disconnected, rig.Manager.State);
            }
        }

        [Fact]
        public void RasErrorsMapByCode()
        {
            Assert.Equal(NetworkAdapterStatus.Conflict, Assert.IsType<VpnAdapterException>(new RasException(817).ToVpnException()).AdapterStatus);
            var other = Assert.IsType<VpnAdapterException>(new RasException(633).ToVpnException());
            Assert.Equal(((NetworkAdapterStatus) (-1), "ErrorCode=633."), (other.AdapterStatus, other.Message));
        }

        [Fact]
        public async Task TheServerCatalogKeepsThreeShuffledDomainsAndRotatesThemUntilTheSectionChanges()
        {
            using (var rig = new Rig(_server, _responder))
            {
                _server.TimeToLive = TimeSpan.Zero; // every query asks the server again
                var location = new VpnLocation("SE");
                var domains = new[] {"a.example", "b.example", "c.example", "d.example"};
                _server.Publish("SE", "ipsec_servers", new JObject {["domains"] = new JArray(domains.Cast<object>().ToArray())});
                var catalog = rig.Registry.GetInstance<IpsecServerCatalog>();

                var drawn = new List<string>();
                for (var i = 0; i < 6; i++)
                {
                    drawn.Add((await catalog.GetServerDomains(location, CancellationToken.None)).GetNextDomain());
                }

                Assert.Equal(3, drawn.Take(3).Distinct().Count());
                Assert.Subset(new HashSet<string>(domains), new HashSet<string>(drawn));
                Assert.Equal(drawn.Take(3), drawn.Skip(3));
                var config = (await catalog.GetServerDomains(location, CancellationToken.None)).ConfigData;
                Assert.Equal(4, ((JToken) config["ipsec_servers"])["domains"].Count());

                _server.Publish("SE", "ipsec_servers", new JObject {["domains"] = new JArray("e.example")});
                Assert.Equal("e.example", (await catalog.GetServerDomains(location, CancellationToken.None)).GetNextDomain());
                _server.Publish("SE", "ipsec_servers", new JObject {["domains"] = new JArray()});
                // A location with no servers fails the connect before the dial, and its log completes.
                await Assert.ThrowsAsync<VpnException>(() => rig.Connect("SE"));
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);
            }
        }

        [Fact]
        public async Task AnUnexpectedHangUpRaisesTheBrokenConnection()
        {
            using (var rig = new Rig(_server, _responder))
            {
                await rig.Connect("NL");
                var broken = new TaskCompletionSource<ConnectionBrokenEventArgs>();
                rig.Registry.GetInstance<IVpnSessionEvents>().ConnectionBroken += (s, e) => broken.TrySetResult(e);

                _responder.DeleteSessions(); // the server drops its clients

                Assert.Same(broken.Task, await Task.WhenAny(broken.Task, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.Equal((false, "Unexpected connection interruption"), (broken.Task.Result.ShouldReconnect, broken.Task.Result.Info));
                Assert.Equal(VpnState.Disconnected, rig.Manager.State);
                Assert.False(rig.Diverted.IsTrafficDiverted);
                Assert.Empty(rig.Engine.FilteringRules);
                Assert.NotEqual(RasApi.Success, RasApi.GetEntryProperties(Rig.ProductName, out _));

                await rig.Connect("NL"); // and connects again
                Assert.Equal(VpnState.Connected, rig.Manager.State);
            }
        }

        private static NetworkInterfaceIndex LoopbackIndex() =>
            (NetworkInterfaceIndex) System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                                          .First(x => x.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                                          .GetIPProperties().GetIPv4Properties().Index;

        /// <summary>The service's VPN composition, VpnFirewallModule's split tunnelling with it, the user's bypass domains in the test's hands.</summary>
        internal sealed class Rig : IDisposable, IProductInstance, IUserStatus, IEventBus, IMetaEventTracker
        {
            public const string ProductName = "calnoren-tests";
            private readonly string _dataKey = @"Software\Tests008-" + Guid.NewGuid().ToString("N");
            private readonly IDisposable _quirks;
            private readonly IRegistryDataContainer _data;
            private readonly string _productName;

            public Rig(ServiceDiscoveryServer server, IkeResponder responder, string productName = ProductName, params string[] domains)
            {
                _productName = productName;
                Domains = new Domains(domains);
                _quirks = QuirksFile.Set(new JObject
                {
                    ["service-discovery"] = new JObject {["endpoints"] = new JArray(server.BaseAddress.ToString())},
                    ["ipsec"] = new JObject {["ike-port"] = responder.Port}
                }.ToString());
                _data = new RegistryDataContainerFactory().Open(_dataKey);
                Registry = Compositor.Create(nameof(VpnIpsecTests))
                                     .AddModule(ServiceModule.Create(r =>
                                     {
                                         r.RegisterInstance<IValueProviderCatalog>(Catalog);
                                         r.RegisterInstance<IDataContainer>(_data);
                                         r.RegisterInstance<IProductInstance>(this);
                                         r.RegisterInstance<IUserStatus>(this);
                                         r.RegisterInstance<IEventBus>(this);
                                         r.RegisterInstance<IMetaEventTracker>(this);
                                         r.RegisterInstance<IBypassDomainsSettings>(Domains);
                                     }))
                                     .AddModule(new ServiceDiscoveryModule())
                                     .AddModule(new VpnModule(Catalog))
                                     .AddModule(new VpnFirewallModule(Catalog))
                                     .AddModule(new NetworkingModule())
                                     .AddModule(new IpsecModule())
                                     .AddModule(new FirewallModule())
                                     .AddModule(new FirewallEngineModule())
                                     .Build();
                Manager = Registry.GetInstance<IVpnConnectionManager>();
                Engine = (FirewallEngine) Registry.GetInstance<IFirewallEngine>();
                Registry.GetInstance<IVpnStateInfo>().StateChanged += (s, e) => States.Enqueue(e.Value);
                Engine.Applied += (s, e) => Applied.Enqueue(e.Value);
            }

            public ValueProviderCatalog Catalog { get; } = new ValueProviderCatalog();
            public Domains Domains { get; }
            public IServiceRegistry Registry { get; }
            public IVpnConnectionManager Manager { get; }
            public FirewallEngine Engine { get; }
            public INetworkStateAwareness Diverted => Registry.GetInstance<INetworkStateAwareness>();
            public IVpnSessionStatistics Statistics => Registry.GetInstance<IVpnSessionStatistics>();
            public ConcurrentQueue<VpnState> States { get; } = new ConcurrentQueue<VpnState>();
            public ConcurrentQueue<IReadOnlyList<string>> Applied { get; } = new ConcurrentQueue<IReadOnlyList<string>>();
            public ConcurrentQueue<VpnConnectionCounters> Counters { get; } = new ConcurrentQueue<VpnConnectionCounters>();

            public string Brand => "Calnoren";
            public string PrimaryCanonicalName => _productName;
            public Version Version => new Version(8, 3, 1, 7);
            public IValueProvider<string> DeviceHash => ValueProvider.Create("device-hash");
            public IValueProvider<string> ServiceDiscoveryChannel => null;
            public bool IsPremium => false;

            public Task Connect(string location) =>
                Manager.ConnectAsync("IPSec", new VpnOptions(new VpnLocation(location)), new ConnectionReportProperties("test"), CancellationToken.None);

            public Task PublishAsync(object message, CancellationToken cancellationToken) => Task.CompletedTask;

            public void Track(object metaEvent)
            {
            }

            public void Dispose()
            {
                ((IDisposable) Registry).Dispose();
                _data.Dispose();
                _quirks.Dispose();
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(_dataKey, false);
            }
        }

        internal sealed class Domains : IBypassDomainsSettings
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
    }
}
