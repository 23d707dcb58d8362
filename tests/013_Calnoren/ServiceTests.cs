extern alias service;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using service::Calnoren.Common.Rpc;
using service::Calnoren.Common.Rpc.Imc;
using service::Calnoren.Service.Management;
using Foundation.Common;
using Foundation.Common.Networking;
using service::Foundation.Common.Rpc.Subscription;
using Foundation.Rpc;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using service::ServiceHost;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service as mono-service starts it (ManagementHost.Start), called by a WCF client over its
    /// net.tcp endpoint. Each test starts from an empty service key in the emulated HKLM.
    /// </summary>
    [Collection("Quirks")]
    public sealed class ServiceTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\Calnoren";
        private readonly IDisposable _quirks;
        private readonly string _address;
        private readonly List<ICommunicationObject> _clients = new List<ICommunicationObject>();

        public ServiceTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            _address = ManagementClient.FreeAddress();
            _quirks = QuirksFile.Set(new JObject
            {
                ["service"] = new JObject {["address"] = _address},
                ["service-discovery"] = new JObject {["endpoints"] = new JArray("http://127.0.0.1:9/v1/sdapi")}
            }.ToString());
        }

        public void Dispose()
        {
            // An open duplex client keeps a thread of the pool receiving under Mono.
            _clients.ForEach(x => x.Abort());
            _quirks.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        [Fact]
        public void TheStartedServiceAnswersOverWcfUntilStopped()
        {
            using (var host = ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal(host.Channel.GetVersion(), channel.GetVersion());
                Assert.True(channel.CheckHeartbeat(true).Result);
                Assert.True(channel.CheckHeartbeat(false).Result); // the full check as well
                Assert.False(string.IsNullOrEmpty(channel.GetDeviceHash()));
            }

            // Mono's net.tcp client reports the refused connection as it is.
            var refused = Record.Exception(() => Connect(new Events()).GetVersion());
            Assert.True(refused is CommunicationException || refused is SocketException, refused?.ToString());
        }

        [Fact]
        public void SettingsAreKeptAcrossStarts()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                var general = channel.GetGeneralSettings();
                general.BypassDomains = true;
                general.BypassDomainsList = new[] {new BypassDomain {Domain = "example.org", IsActive = true}};
                channel.SetGeneralSettings(general);
                channel.SetNetworkSettings(new NetworkSettingsData {AutoOn = new NetworkTrigger {UnsafeWifiHotspots = true}});
            }

            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal("example.org", channel.GetGeneralSettings().BypassDomainsList.Single(x => x.IsActive).Domain);
                Assert.True(channel.GetNetworkSettings().AutoOn.UnsafeWifiHotspots);
                Assert.False(channel.GetNetworkSettings().AutoOn.Other);
            }
        }

        [Fact]
        public async Task AcceptingThePrivacyPolicyIsStoredAndReachesTheSubscribedClient()
        {
            using (ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                Assert.False(await channel.GetGdprPolicyAccepted());
                Assert.True((await channel.GetFirstRunState()).ShowPrivacyPolicy);

                await channel.AcceptGdprPolicy(true);

                Assert.True(await Task.WhenAny(events.GdprAccepted.Task, Task.Delay(5000)) == events.GdprAccepted.Task && events.GdprAccepted.Task.Result);
                Assert.True(await channel.GetGdprPolicyAccepted());
                Assert.True((await channel.GetClientState()).GdprPolicyAccepted);
                Assert.False((await channel.GetFirstRunState()).ShowPrivacyPolicy);
            }
        }

        [Fact]
        public async Task AClientSubscribedTwiceGetsAnEventOnceAndNoneAfterUnsubscribing()
        {
            using (ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                channel.SubscribeToEvents();

                await channel.AcceptGdprPolicy(true);
                Assert.Same(events.GdprAccepted.Task, await Task.WhenAny(events.GdprAccepted.Task, Task.Delay(30000)));
                await Task.Delay(1000);
                Assert.Equal(new[] {true}, events.Gdpr);

                channel.UnsubscribeFromEvents();
                await channel.AcceptGdprPolicy(false);
                await Task.Delay(1000);
                Assert.Equal(new[] {true}, events.Gdpr);
            }
        }

        [Fact]
        public void UserSettingsAndServiceStatesAreAnsweredByKey()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                var warn = channel.QueryUserSettings(new[] {NetworkSecurityManager.WarnOnUnsafeNetworkKey}).Single();
                Assert.True((bool) warn.Value);

                channel.UpdateUserSettings(new[] {new KeyedValueMetadata {Key = NetworkSecurityManager.WarnOnUnsafeNetworkKey, Value = false}});

                Assert.False((bool) channel.QueryUserSettings(new Guid[0]).Single(x => x.Key == NetworkSecurityManager.WarnOnUnsafeNetworkKey).Value);
                Assert.Empty((string[]) channel.QueryServiceState(new[] {KeyedValues.QUICK_LOCATION}).Single().Value);
            }
        }

        [Fact]
        public void AnUnknownUserSettingIsRefusedWithTheOperationsFault()
        {
            // Under Mono a duplex net.tcp caller gets only the generic fault: the detail is read in-process.
            using (var host = ManagementHost.Start())
            {
                var fault = Assert.Throws<FaultException<GenericOperationFault>>(
                    () => host.Channel.UpdateUserSettings(new[] {new KeyedValueMetadata {Key = Guid.NewGuid(), Value = true}}));
                Assert.Equal(nameof(IManagementChannel.UpdateUserSettings), fault.Detail.Operation);
            }
        }

        [Fact]
        public void FeaturesFollowTheProductsToggles()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                // The NetFilter SDK is not available here: WFP is the firewall, and Hydra prevents IP leaks itself.
                Assert.True(channel.IsFeatureEnabled((FeatureKey) "WfpFirewall"));
                Assert.False(channel.IsFeatureEnabled((FeatureKey) "NetFilterFirewall"));
                Assert.True(channel.IsFeatureEnabled((FeatureKey) "HydraPreventIPLeak"));
                Assert.True(channel.IsFeatureEnabled((FeatureKey) "BlueOnboarding"));
                Assert.False(channel.IsFeatureEnabled((FeatureKey) "NoSuchFeature"));
            }
        }

        private IManagementChannel Connect(IManagementEvents events) => ManagementClient.Connect(_address, events, _clients.Add);

        private sealed class Events : ManagementEvents
        {
            public TaskCompletionSource<bool> GdprAccepted { get; } = new TaskCompletionSource<bool>();

            public ConcurrentQueue<bool> Gdpr { get; } = new ConcurrentQueue<bool>();

            public override void OnGdprPolicyAcceptedChanged(bool accepted)
            {
                Gdpr.Enqueue(accepted);
                GdprAccepted.TrySetResult(accepted);
            }
        }
    }
}
