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
    /// "IsTrafficDiverted"), INetworkEvents, IEventBus and IMetaEventTracker.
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
        }

        private sealed class ReportFactory : IServiceDiscoveryReportFactory
        {
            public ServiceDiscoveryReport Create() => new ServiceDiscoveryReport();
        }
    }
}
