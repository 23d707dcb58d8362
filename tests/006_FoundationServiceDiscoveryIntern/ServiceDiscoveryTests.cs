using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Events;
using Foundation.Common.Vpn;
using Foundation.Composition;
using Foundation.Networking;
using Foundation.Premium;
using Foundation.Sdk;
using Foundation.ServiceDiscovery;
using Foundation.ServiceDiscovery.Internal;
using Foundation.ServiceDiscovery.Internal.Embedded;
using Foundation.Tracking;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Stubs.ServiceDiscovery;
using Xunit;

namespace Tests.ServiceDiscovery
{
    [Collection("Quirks")]
    public sealed class ServiceDiscoveryTests : IDisposable
    {
        private static readonly VpnLocation NL = new VpnLocation("NL");
        private readonly string _dataKey = @"Software\Tests006-" + Guid.NewGuid().ToString("N");

        public void Dispose() => Registry.LocalMachine.DeleteSubKeyTree(_dataKey, false);

        [Fact]
        public void FreshQueryReturnsTheServersSectionsAndStoresThemSoASecondWithTheServerDownAnswersFromTheCache()
        {
            using (var server = ServiceDiscoveryServer.Start())
            using (var rig = new Rig(_dataKey, server.BaseAddress))
            {
                server.TimeToLive = TimeSpan.Zero; // the next query asks the server again
                var sections = rig.Query(NL, "routes", "template");
                Assert.Equal(new[] {"NL"}, sections.Select(x => (string) x.ExtractObject()["location"]).Distinct());
                Assert.Equal("NL", rig.Cached(NL, "template")?.ExtractObject()["location"]);
                Assert.Equal(2, Assert.IsType<SectionsArrivedEvent>(Assert.Single(rig.Published)).Sections.Length);
                Assert.Null(Assert.IsType<ServiceDiscoveryReport>(Assert.Single(rig.Tracked)).ErrorCategory);
            }

            using (var rig = new Rig(_dataKey, Rig.ClosedEndpoint()))
            {
                var routes = rig.Query(NL, "routes").Find("routes");
                Assert.Equal("NL", routes.ExtractObject()["location"]);
                Assert.Equal(ReportErrorCategory.Request, Assert.IsType<ServiceDiscoveryReport>(Assert.Single(rig.Tracked)).ErrorCategory);
            }
        }

        [Fact]
        public void WithNoCacheAndNoServerTheEmbeddedSectionsComeBack()
        {
            using (var rig = new Rig(_dataKey, Rig.ClosedEndpoint()))
            {
                Assert.Equal("update.upd", rig.Query(VpnLocation.Any, "update").Find("update").ExtractObject()["update-filename"]);
                Assert.Equal(Body(ServiceDiscoveryResource.LU.Routes), rig.Query(new VpnLocation("LU"), "routes").Find("routes").ExtractObject());
                // A location's own section, else the shared one: every location gets the shared sections.
                var sections = rig.Query(new VpnLocation("USNYC"), "template", "ipsec_servers");
                Assert.Equal(Body(ServiceDiscoveryResource.NL.Template), sections.Find("template").ExtractObject());
                Assert.Equal("ipsec-1.example", sections.Find("ipsec_servers").ExtractObject()["domains"][0]);
                Assert.Equal("update.upd", rig.Query(NL, "update").Find("update").ExtractObject()["update-filename"]);
            }
        }

        [Fact]
        public void AnUnchangedAnswerKeepsTheCachedBody()
        {
            using (var server = ServiceDiscoveryServer.Start())
            using (var rig = new Rig(_dataKey, server.BaseAddress))
            {
                server.TimeToLive = TimeSpan.Zero;
                server.Publish("NL", "ssl", new JObject {["ciphers"] = "A:B"});
                Assert.Equal("A:B", rig.Query(NL, "ssl").Find("ssl").ExtractObject()["ciphers"]);
                Assert.Equal("A:B", rig.Query(NL, "ssl").Find("ssl").ExtractObject()["ciphers"]);
                Assert.Equal(1, server.UnchangedCount);
                Assert.Equal("A:B", rig.Cached(NL, "ssl").ExtractObject()["ciphers"]);
            }
        }

        [Fact]
        public void AFailingEndpointRotatesToTheNext()
        {
            using (var first = ServiceDiscoveryServer.Start())
            using (var second = ServiceDiscoveryServer.Start())
            using (var rig = new Rig(_dataKey, first.BaseAddress, second.BaseAddress))
            {
                first.Failing = second.Failing = true;
                var embedded = rig.Query(NL, "routes").Find("routes");
                Assert.Equal(Body(ServiceDiscoveryResource.NL.Routes), embedded.ExtractObject());
                var (failed, next) = first.RequestCount == 1 ? (first, second) : (second, first);
                Assert.Equal(0, next.RequestCount);

                next.Failing = false;
                Assert.Equal("NL", rig.Query(NL, "routes").Find("routes").ExtractObject()["location"]);
                Assert.Equal((1, 1), (failed.RequestCount, next.RequestCount));
            }
        }

        [Fact]
        public void AFailedQueryIsReplayedWhenTrafficBecomesDiverted()
        {
            using (var server = ServiceDiscoveryServer.Start())
            using (var rig = new Rig(_dataKey, server.BaseAddress))
            {
                server.Failing = true;
                rig.Query(NL, "routes");
                Assert.Null(rig.Cached(NL, "routes"));

                server.Failing = false;
                rig.Diverted.Set(true);
                Assert.True(SpinWait.SpinUntil(() => rig.Cached(NL, "routes") != null, TimeSpan.FromSeconds(10)));
                Assert.Equal("NL", rig.Cached(NL, "routes").ExtractObject()["location"]);
                Assert.Equal(2, server.RequestCount);
            }
        }

        [Fact]
        public void AReplayThatFailsStaysQueuedForTheNextDiversion()
        {
            using (var server = ServiceDiscoveryServer.Start())
            using (var rig = new Rig(_dataKey, server.BaseAddress))
            {
                server.Failing = true;
                rig.Query(NL, "routes");
                rig.Diverted.Set(true);
                Assert.True(SpinWait.SpinUntil(() => rig.Tracked.Count == 2, TimeSpan.FromSeconds(10)));
                Thread.Sleep(200); // the caching source schedules the failed replay again

                rig.Diverted.Set(false);
                server.Failing = false;
                rig.Diverted.Set(true);
                Assert.True(SpinWait.SpinUntil(() => rig.Cached(NL, "routes") != null, TimeSpan.FromSeconds(10)));
                Assert.Equal(3, server.RequestCount);
            }
        }

        [Fact]
        public void DisposingRightAfterTrafficIsDivertedStopsTheReplayFirst()
        {
            using (var server = ServiceDiscoveryServer.Start())
            {
                server.Failing = true;
                for (var i = 0; i < 20; i++)
                {
                    var rig = new Rig(_dataKey, server.BaseAddress);
                    rig.Query(NL, "routes");
                    rig.Diverted.Set(true);
                    rig.Dispose();
                }

                Thread.Sleep(500); // a replay on the disposed composition would end the process here
            }
        }

        private static JToken Body(RawSection section) => section.ToSection().ExtractObject();

        /// <summary>ServiceDiscoveryModule composed as the service composes it, on a registry key of the test's own.</summary>
        private sealed class Rig : IDisposable, IProductInstance, IUserStatus, IEventBus, IMetaEventTracker
        {
            private readonly IDisposable _quirks;
            private readonly IRegistryDataContainer _data;
            private readonly IServiceRegistry _registry;

            public Rig(string dataKey, params Uri[] endpoints)
            {
                _quirks = QuirksFile.Set(new JObject {["service-discovery"] = new JObject {["endpoints"] = new JArray(endpoints.Select(x => x.ToString()))}}.ToString());
                _data = new RegistryDataContainerFactory().Open(dataKey);
                var catalog = new ValueProviderCatalog();
                catalog.Register("IsTrafficDiverted", Diverted);
                _registry = Compositor.Create(nameof(ServiceDiscoveryTests))
                                      .AddModule(ServiceModule.Create(r =>
                                      {
                                          r.RegisterInstance<IValueProviderCatalog>(catalog);
                                          r.RegisterInstance<IDataContainer>(_data);
                                          r.RegisterInstance<IProductInstance>(this);
                                          r.RegisterInstance<IUserStatus>(this);
                                          r.RegisterInstance<IEventBus>(this);
                                          r.RegisterInstance<IMetaEventTracker>(this);
                                      }))
                                      .AddModule(new ServiceDiscoveryModule())
                                      .AddModule(new NetworkingModule())
                                      .Build();
            }

            public DivertedValue Diverted { get; } = new DivertedValue();
            public ConcurrentQueue<object> Published { get; } = new ConcurrentQueue<object>();
            public ConcurrentQueue<object> Tracked { get; } = new ConcurrentQueue<object>();

            public string Brand => "Calnoren";
            public string PrimaryCanonicalName => "calnoren";
            public Version Version => new Version(8, 3, 1, 7);
            public IValueProvider<string> DeviceHash => ValueProvider.Create("device-hash");
            public IValueProvider<string> ServiceDiscoveryChannel => null;
            public bool IsPremium => false;

            /// <summary>A closed port on this machine: nothing answers there.</summary>
            public static Uri ClosedEndpoint()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint) probe.LocalEndpoint).Port;
                probe.Stop();
                return new Uri($"http://127.0.0.1:{port}/v1/sdapi");
            }

            public ICollection<Section> Query(VpnLocation location, params string[] keys)
            {
                var source = _registry.GetInstance<IServiceDiscoverySource>();
                return source.QuerySections(location, keys.Select(x => SectionMetadata.Create(x)).ToList(), CancellationToken.None).GetAwaiter().GetResult();
            }

            public Section Cached(VpnLocation location, string key)
            {
                Assert.True(_registry.GetInstance<IServiceDiscoveryCache>().TryGetForLocation(location, out var cache));
                return cache.TryGetObject<Section>("[" + key + ":free]", out var section) ? section : null;
            }

            public Task PublishAsync(object message, CancellationToken cancellationToken)
            {
                Published.Enqueue(message);
                return Task.CompletedTask;
            }

            public void Track(object metaEvent) => Tracked.Enqueue(metaEvent);

            public void Dispose()
            {
                ((IDisposable) _registry).Dispose();
                _data.Dispose();
                _quirks.Dispose();
            }
        }

        private sealed class DivertedValue : IValueProvider<Bool>, IValueChangedProvider<Bool>
        {
            public event EventHandler<ValueEventArgs<Bool>> ValueChanged;

            public Bool Value { get; private set; } = Bool.False;

            public void Set(bool value)
            {
                Value = value;
                ValueChanged.Emit(this, Value);
            }
        }
    }
}
