using Foundation.Annotations;
using Foundation.Composition;
using Foundation.ServiceDiscovery.Internal;
using Foundation.ServiceDiscovery.Internal.Providers.Cache;
using Foundation.ServiceDiscovery.Internal.Providers.Web;

namespace Foundation.ServiceDiscovery
{
    /// <summary>
    /// Registers IServiceDiscoverySource as the web API source behind the caching source, with the
    /// cache, the scheduler of failed queries and the report factory. The host registers what they
    /// take: IProductInstance, IUserStatus, IDataContainer, IValueProviderCatalog (with
    /// "IsTrafficDiverted"), INetworkEvents, IEventBus and IMetaEventTracker. Settings served for
    /// every location come as IServiceConfigurationDiscoverer&lt;T&gt; (e.g. ExperimentsData).
    /// </summary>
    public sealed class ServiceDiscoveryModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<IServiceDiscoveryReportFactory, ReportFactory>();
            registrar.RegisterSingleton<IServiceDiscoveryCache, ServiceDiscoveryCache>();
            registrar.RegisterSingleton<IDiscoveryScheduler, DiscoveryScheduler>();
            registrar.RegisterSingleton<IServiceDiscoverySource, WebApiDiscoverySource>();
            registrar.RegisterSingletonDecorator<IServiceDiscoverySource, CachingDiscoverySource>();
            registrar.RegisterSingleton(typeof(IServiceConfigurationDiscoverer<>), typeof(ServiceConfigurationDiscoverer<>));
        }

        private sealed class ReportFactory : IServiceDiscoveryReportFactory
        {
            public ServiceDiscoveryReport Create() => new ServiceDiscoveryReport();
        }
    }
}
