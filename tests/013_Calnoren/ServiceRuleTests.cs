extern alias service;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Composition;
using Foundation.Sdk;
using Foundation.Sdk.Features;
using Foundation.Sdk.Features.Toggling;
using Microsoft.Win32;
using service::Calnoren.Common.Wcf;
using service::Calnoren.Service.Common;
using service::Calnoren.Service.Management;
using service::Foundation.Common.Rpc.Subscription;
using Xunit;

namespace Tests.Service
{
    public sealed class ServiceRuleTests
    {
        [Fact]
        public void AFeatureIsEnabledByTheConditionsOfItsToggles()
        {
            var registry = Compositor.Create(nameof(ServiceRuleTests))
                                     .AddModule(new FeaturesModule())
                                     .AddModule(ServiceModule.Create(r => r.AppendToSingletonCollection<IFeatureToggleCatalog, Catalog>()))
                                     .Build();
            var features = registry.GetInstance<IFeatureManager>();

            Assert.True(features.IsFeatureEnabled((FeatureKey) "A"));
            Assert.False(features.IsFeatureEnabled((FeatureKey) "B"));
            Assert.True(features.IsFeatureEnabled((FeatureKey) "C"));
            Assert.False(features.IsFeatureEnabled((FeatureKey) "Untoggled"));
            Assert.Throws<NotSupportedException>(() => features.IsFeatureEnabled((FeatureKey) "Unresolved"));
        }

        [Fact]
        public void TheFirstRunIsAnInstallWithNoVersionStoredAndAnUpdateWithAnotherUntilReset()
        {
            const string key = @"SOFTWARE\CalnorenTests\FirstRun";
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            try
            {
                using (var container = new RegistryDataContainerFactory().Open(key))
                {
                    var install = NewFirstRun(container, new Version(1, 0));
                    Assert.True(install.IsFirstInstall);
                    Assert.False(install.IsFirstUpdate);

                    Assert.False(NewFirstRun(container, new Version(1, 0)).IsFirstUpdate);

                    var update = NewFirstRun(container, new Version(1, 1));
                    Assert.False(update.IsFirstInstall);
                    Assert.True(update.IsFirstUpdate);
                    update.Reset();
                    Assert.False(update.IsFirstUpdate);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void ASubscriptionChangeIsSeenByEnablementsOnlyWhenAccessOrPackagesDiffer()
        {
            var subscription = Valuable.Create(new SubscriptionStatus {AccessType = AccessType.Paid, Packages = new[] {Package(10)}});
            var changes = new List<SubscriptionStatus>();
            subscription.CreateProxy(SubscriptionStatus.EnablementsComparer).ValueChanged += (s, e) => changes.Add(e.Value);

            subscription.Value = new SubscriptionStatus {AccessType = AccessType.Paid, Packages = new[] {Package(20)}};
            Assert.Empty(changes);

            subscription.Value = new SubscriptionStatus {AccessType = AccessType.Free};
            Assert.Single(changes);
        }

        [Fact]
        public async Task ATargetGetsTheBroadcastEventsInTheOrderRaisedAndAFailedSendIsReported()
        {
            var broadcaster = new ManagementEventAsyncBroadcaster();
            var target = new SpeedEvents();
            var failure = new TaskCompletionSource<DispatchExceptionEventArgs>();
            broadcaster.DispatchException += (s, e) => failure.TrySetResult(e);
            Assert.True(broadcaster.AddTarget(target));
            Assert.False(broadcaster.AddTarget(target));

            for (var i = 0; i < 200; i++)
            {
                broadcaster.OnSpeedChanged(i);
            }

            Assert.Same(failure.Task, await Task.WhenAny(failure.Task, Task.Delay(30000)));
            Assert.Same(target, failure.Task.Result.Source);
            Assert.True(SpinWait.SpinUntil(() => target.Speeds.Count == 199, 30000));
            Assert.Equal(Enumerable.Range(0, 200).Where(x => x != SpeedEvents.Failing).Select(x => (double) x), target.Speeds);
        }

        private static IFirstRunService NewFirstRun(Foundation.Common.Data.Persistence.IDataContainer container, Version version)
        {
            return (IFirstRunService) Activator.CreateInstance(typeof(IFirstRunService).Assembly.GetType("Calnoren.Service.Common.FirstRunService"), container, new Product(version));
        }

        private static SubscriptionPackage Package(int days) => new SubscriptionPackage {Id = PackageId.Premium, ExpiresUtc = DateTime.UtcNow.AddDays(days)};

        private sealed class SpeedEvents : ManagementEvents
        {
            public const int Failing = 100;

            public ConcurrentQueue<double> Speeds { get; } = new ConcurrentQueue<double>();

            public override void OnSpeedChanged(double speed)
            {
                if (speed == Failing)
                {
                    throw new InvalidOperationException();
                }

                // A send that takes a while, as one over the network does.
                Thread.Sleep(1);
                Speeds.Enqueue(speed);
            }
        }

        private sealed class Catalog : IFeatureToggleCatalog
        {
            public IEnumerable<IFeatureToggle> GetFeatureToggles()
            {
                yield return FeatureToggle.Enable((FeatureKey) "A").When(ConditionFactory.Always());
                yield return FeatureToggle.Enable((FeatureKey) "B").When(!ConditionFactory.FeatureAvailable((FeatureKey) "A"));
                yield return FeatureToggle.Enable((FeatureKey) "C").When(ConditionFactory.FeatureAvailable((FeatureKey) "A") & !ConditionFactory.FeatureAvailable((FeatureKey) "B"));
                yield return FeatureToggle.Enable((FeatureKey) "Unresolved").When(ConditionFactory.ChannelIs("beta"));
            }
        }

        private sealed class Product : IProductInstance
        {
            public Product(Version version)
            {
                Version = version;
            }

            public string Brand => "Calnoren";
            public string PrimaryCanonicalName => "calnoren-tests";
            public Version Version { get; }
            public IValueProvider<string> DeviceHash => null;
            public IValueProvider<string> ServiceDiscoveryChannel => null;
        }
    }
}
