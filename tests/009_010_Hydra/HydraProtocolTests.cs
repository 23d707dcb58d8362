using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Events;
using Foundation.Common.Extensions;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.ExtProc.Hydra;
using Foundation.ExtProc.Hydra.ComTypes;
using Foundation.Firewall;
using Foundation.Firewall.Modules;
using Foundation.Networking;
using Foundation.Premium;
using Foundation.Sdk;
using Foundation.Sdk.Features;
using Foundation.ServiceDiscovery;
using Foundation.Tracking;
using Foundation.Vpn;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Firewall.PreventIPLeak;
using Foundation.Vpn.Hydra;
using Foundation.Vpn.Ipsec;
using Foundation.Vpn.Ipsec.Ras.Internal;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Stubs.ServiceDiscovery;
using Xunit;

namespace Tests.Hydra
{
    /// <summary>HydraModule beside IpsecModule, composed with VpnModule, FirewallModule, networking and service discovery.</summary>
    [Collection("Quirks")]
    public sealed class HydraProtocolTests : IDisposable
    {
        private static readonly JObject Template = JObject.Parse(@"{""modules"":{""tranceport"":{""hash"":""$device_hash"",""version"":""$app_version"",
            ""auth_string"":""$auth_string"",""ssl"":""#ssl""},""viper"":{""dns-proxy"":{""proxy-rules"":[{""type"":""proxy_peer""}]}}},""sd"":{""routes"":""#routes""}}");
        private static readonly JObject Routes = JObject.Parse(@"{""default"":{""sections"":[{""servers"":[{""ips"":[""203.0.113.1""],""sni_tag"":[""default""]},{""domain"":""r.example"",""sni_tag"":[""a""]}]}]}}");

        private readonly ServiceDiscoveryServer _server = ServiceDiscoveryServer.Start();
        private readonly IkeResponder _responder = IkeResponder.Start();
        private readonly string _dataKey = @"Software\Tests009-" + Guid.NewGuid().ToString("N");

        public HydraProtocolTests()
        {
            foreach (var location in new[] {"NL", "DE", "FR"})
            {
                _server.Publish(location, "template", Template);
                _server.Publish(location, "routes", Routes);
            }
        }

        public void Dispose()
        {
            _responder.Dispose();
            _server.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(_dataKey, false);
        }

        [Fact]
        public async Task TheConfigurationFillsTheTemplateFromServiceDiscoveryAndIsValidated()
        {
            using (var rig = new Rig(this))
            {
                var configuration = await rig.Registry.GetInstance<IHydraConfigurationFactory>().Create(new VpnLocation("DE"), CancellationToken.None);
                configuration.AuthorizationString = "identity";
                configuration.Validate();

                var json = JObject.Parse(configuration.ToString(false));
                var transport = json["modules"]["tranceport"];
                Assert.Equal(("device-hash", new Version(8, 3, 1, 7).ToAppVersionInt32(), "identity"), ((string) transport["hash"], (int) transport["version"], (string) transport["auth_string"]));
                Assert.Equal(("DE", "ssl"), ((string) transport["ssl"]["location"], (string) transport["ssl"]["section"])); // the server's ssl section
                Assert.True(JToken.DeepEquals(Routes, json["sd"]["routes"]));
                Assert.Equal(new[] {"routes", "ssl", "template"}, configuration.CreateServiceDiscoveryContent().Keys.OrderBy(x => x));
                Assert.Equal(TimeSpan.FromMinutes(1), configuration.RpcTimeout); // the server's "experiments"

                // A server's sni_tag may be a single string as well as a list.
                _server.Publish("IT", "template", Template);
                _server.Publish("IT", "routes", JObject.Parse(@"{""default"":{""sections"":[{""servers"":[{""domain"":""r.example"",""sni_tag"":""a""}]}]}}"));
                (await rig.Registry.GetInstance<IHydraConfigurationFactory>().Create(new VpnLocation("IT"), CancellationToken.None)).Validate();

                _server.Publish("FR", "routes", JObject.Parse(@"{""default"":{""sections"":[{""servers"":[{""ips"":[""203.0.113.1""]}]}]}}"));
                var invalid = await Assert.ThrowsAsync<VpnConfigurationException>(() => rig.Connect("FR"));
                Assert.Equal("Invalid SD configuration section:routes", invalid.Message);
                _server.Publish("FR", "template", new JObject {["modules"] = new JObject {["tranceport"] = "#no_such_section"}});
                await Assert.ThrowsAsync<VpnConfigurationException>(() => rig.Connect("FR"));
            }
        }

        [Fact]
        public async Task AConnectGrantsTheHelpersFirewallPermitsAndADisconnectWithdrawsThem()
        {
            using (var helper = new FakeHelper())
            using (var rig = new Rig(this, helper))
            {
                Assert.Equal(new[] {"Hydra", "IPSec"}, rig.Manager.Protocols.OrderBy(x => x));
                await rig.Connect("NL");

                Assert.Equal(VpnState.Connected, rig.Manager.State);
                Assert.True(rig.Registry.GetInstance<Foundation.Vpn.Networking.INetworkStateAwareness>().IsTrafficDiverted);
                var configuration = JObject.Parse(helper.Calls.First(x => x.StartsWith("AssignConfiguration ")).Substring(20));
                var identity = JObject.Parse((string) configuration["modules"]["tranceport"]["auth_string"]);
                Assert.Equal(("hydra", "NL"), ((string) identity["protocol"], (string) identity["location"]));
                Assert.Equal("x.example", (string) configuration["modules"]["viper"]["dns-proxy"]["proxy-rules"].Last["bypass"]); // the user's bypass domains
                Assert.True(rig.Registry.GetInstance<IPreventIPLeakFirewallModuleProperties>().Enabled);
                Assert.Equal(new[] {"InitNetworkDevice aftap0901,tap0901", "EnableIPLeakPrevention True", "EnableAuditOutstandingSockets True", "EnableAuditTraffic True", "Start"},
                             helper.Calls.SkipWhile(x => !x.StartsWith("InitNetworkDevice")));
                var hydraRules = rig.Registry.GetInstance<IEnumerable<IFirewallModule>>().OfType<HydraFirewallModule>().Single().FilteringRules.Select(x => x.Name);
                Assert.Subset(new HashSet<string>(hydraRules), new HashSet<string> {"Permit VPN adapter 127.0.0.1", "Permit process /bin/sh"});

                helper.Controller.AuditSocketCreate(FakeHelper.SockAddrV4, (byte) ProtocolType.Tcp);
                var socket = rig.Engine.FilteringRules.First(x => x.Name.StartsWith("Permit VPN socket"));
                Assert.Equal(("Permit VPN socket Tcp 10.0.0.1:8443 --> 0.0.0.0:0", ProtocolType.Tcp, 8443), (socket.Name, socket.Protocol, socket.LocalPort));
                helper.Controller.AuditSocketClose(FakeHelper.SockAddrV4, (byte) ProtocolType.Tcp);
                Assert.DoesNotContain(RuleNames(rig), x => x.StartsWith("Permit VPN socket"));

                helper.Controller.AuditSocketCreate(FakeHelper.SockAddrV4, (byte) ProtocolType.Tcp); // left open until the end
                helper.Controller.AuditTraffic(new TRAFFIC_COUNTERS {RxLo = 10, TxLo = 20});
                var statistics = rig.Registry.GetInstance<IVpnSessionStatistics>();
                Assert.True(SpinWait.SpinUntil(() => statistics.Counters.Equals(new VpnConnectionCounters(10, 20)), TimeSpan.FromSeconds(5)));

                await rig.Manager.DisconnectAsync();
                Assert.Contains("Quit 0", helper.Calls);
                Assert.Empty(rig.Engine.FilteringRules);
                Assert.False(rig.Registry.GetInstance<IPreventIPLeakFirewallModuleProperties>().Enabled);
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);
                Assert.Equal(VpnState.Disconnected, rig.Manager.State);
            }
        }

        [Fact]
        public async Task WithoutTheHelperAConnectFailsWithTheCodesErrorAndIpsecStillConnects()
        {
            using (var rig = new Rig(this))
            {
                var failure = await Assert.ThrowsAsync<HydraException>(() => rig.Connect("SE")); // the server's own template and routes
                Assert.Equal("Failed to launch hydra.", failure.Message);
                Assert.Equal("Hydra executable file doesn't exist.", Assert.IsType<FileNotFoundException>(failure.InnerException).Message);
                Assert.Equal(VpnState.Disconnected, rig.Manager.State);
                Assert.True(rig.Manager.LastConnectionLog.IsComplete);
                Assert.Empty(rig.Engine.FilteringRules);

                await rig.Connect("NL", "IPSec");
                Assert.Equal(VpnState.Connected, rig.Manager.State);
                await rig.Manager.DisconnectAsync();
            }
        }

        private static IEnumerable<string> RuleNames(Rig rig) => rig.Engine.FilteringRules.Select(x => x.Name).ToList();

        private sealed class Rig : IDisposable, IProductInstance, IUserStatus, IEventBus, IMetaEventTracker, IFeatureManager, IPathCatalog, IBypassDomainsSettings
        {
            private readonly IDisposable _quirks;
            private readonly IRegistryDataContainer _data;
            private readonly ValueProviderCatalog _catalog = new ValueProviderCatalog();

            public Rig(HydraProtocolTests test, IHydraLauncher launcher = null)
            {
                _quirks = QuirksFile.Set(new JObject
                {
                    ["service-discovery"] = new JObject {["endpoints"] = new JArray(test._server.BaseAddress.ToString())},
                    ["ipsec"] = new JObject {["ike-port"] = test._responder.Port},
                    ["ext-proc"] = new JObject {["hydra"] = new JObject {["tools"] = Path.GetTempPath()}} // no hydra.exe there
                }.ToString());
                _data = new RegistryDataContainerFactory().Open(test._dataKey);
                Registry = Compositor.Create(nameof(HydraProtocolTests))
                                     .AddModule(ServiceModule.Create(r =>
                                     {
                                         r.RegisterInstance<IValueProviderCatalog>(_catalog);
                                         r.RegisterInstance<IDataContainer>(_data);
                                         r.RegisterInstance<IProductInstance>(this);
                                         r.RegisterInstance<IUserStatus>(this);
                                         r.RegisterInstance<IEventBus>(this);
                                         r.RegisterInstance<IMetaEventTracker>(this);
                                         r.RegisterInstance<IFeatureManager>(this);
                                         r.RegisterInstance<IPathCatalog>(this);
                                         r.RegisterInstance<IBypassDomainsSettings>(this);
                                     }))
                                     .AddModule(new ServiceDiscoveryModule())
                                     .AddModule(new VpnModule(_catalog))
                                     .AddModule(new VpnFirewallModule(_catalog))
                                     .AddModule(new NetworkingModule())
                                     .AddModule(new IpsecModule())
                                     .AddModule(new HydraModule())
                                     .AddModule(ServiceModule.Create(r => { if (launcher != null) r.RegisterInstance(launcher); })) // the helper played here
                                     .AddModule(new FirewallModule())
                                     .AddModule(new FirewallEngineModule())
                                     .Build();
                Manager = Registry.GetInstance<IVpnConnectionManager>();
                Engine = (FirewallEngine) Registry.GetInstance<IFirewallEngine>();
            }

            public event EventHandler<FeatureChangedEventArgs> FeatureChanged;
            public event EventHandler DomainsToBypassChanged;

            public IServiceRegistry Registry { get; }
            public IVpnConnectionManager Manager { get; }
            public FirewallEngine Engine { get; }
            public string Brand => "Calnoren";
            public string PrimaryCanonicalName => "calnoren-tests-hydra";
            public Version Version => new Version(8, 3, 1, 7);
            public IValueProvider<string> DeviceHash => ValueProvider.Create("device-hash");
            public IValueProvider<string> ServiceDiscoveryChannel => null;
            public IEnumerable<string> DomainsToBypass => new[] {"x.example"};
            public bool IsPremium => false;
            public string ApplicationCommonDataPath => Path.GetTempPath();
            public string WriteRootCommonDataPath => Path.GetTempPath();
            public bool IsFeatureEnabled(FeatureKey featureKey) => featureKey.Equals(HydraFeature.HydraPreventIPLeak);
            public Task PublishAsync(object message, CancellationToken cancellationToken) => Task.CompletedTask;
            public void Track(object metaEvent) => Assert.NotNull(metaEvent);

            public Task Connect(string location, string protocol = HydraProtocol.ProtocolName) =>
                Manager.ConnectAsync(protocol, new VpnOptions(new VpnLocation(location)), new ConnectionReportProperties("test"), CancellationToken.None);

            public void Dispose()
            {
                ((IDisposable) Registry).Dispose();
                _data.Dispose();
                _quirks.Dispose();
            }
        }
    }
}
