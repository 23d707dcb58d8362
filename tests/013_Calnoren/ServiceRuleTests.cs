extern alias service;

using System;
using System.Collections.Generic;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Composition;
using Foundation.Sdk;
using Foundation.Sdk.Features;
using Foundation.Sdk.Features.Toggling;
using Microsoft.Win32;
using service::Calnoren.Service.Common;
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

        private static IFirstRunService NewFirstRun(Foundation.Common.Data.Persistence.IDataContainer container, Version version)
        {
            return (IFirstRunService) Activator.CreateInstance(typeof(IFirstRunService).Assembly.GetType("Calnoren.Service.Common.FirstRunService"), container, new Product(version));
        }

        private static SubscriptionPackage Package(int days) => new SubscriptionPackage {Id = PackageId.Premium, ExpiresUtc = DateTime.UtcNow.AddDays(days)};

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
