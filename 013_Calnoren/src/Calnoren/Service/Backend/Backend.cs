namespace Calnoren.Service.Backend
{
    using System;
    using System.Threading.Tasks;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence.Registry;
    using Foundation.Composition;
    using Foundation.Tracking;
    using Calnoren.Common.Rpc;
    using Calnoren.Service.Backend.Purchase;

    /// <summary>The product backend's clients: event tracking, purchases and metrics.</summary>
    public sealed class BackendFactory : IDisposable
    {
        private readonly IServiceRegistry _serviceRegistry;
        private readonly IRegistryDataContainerFactory _dataContainerFactory;
        private readonly IValueProviderCatalog _catalog;

        public BackendFactory(IServiceRegistry serviceRegistry, IRegistryDataContainerFactory dataContainerFactory, IValueProviderCatalog catalog)
        {
            _serviceRegistry = serviceRegistry;
            _dataContainerFactory = dataContainerFactory;
            _catalog = catalog;
            MetricsClient = new MetricsClient();
        }

        public MetricsClient MetricsClient { get; }

        public IEventTracker CreateEventTracker() => throw new NotImplementedException("The backend's event tracker is written with the backend jobs.");

        public void InitializeTracker()
        {
        }

        public PurchaseFacade CreatePurchaseFacade() => new PurchaseFacade();

        public void Dispose()
        {
        }
    }

    /// <summary>The backend's traffic metrics for the user.</summary>
    public sealed class MetricsClient
    {
        public Task<UserTrafficStatisticsCollection> QueryUserTraffic() => throw new NotImplementedException("Traffic metrics are written with the backend jobs.");
    }

    public sealed class UserTrafficStatisticsCollection : System.Collections.Generic.List<UserTrafficRow>
    {
    }

    public sealed class UserTrafficRow
    {
        public string Country { get; set; }
        public string Service { get; set; }
        public Foundation.Vpn.BandwidthLimit.NetworkProtocol Protocol { get; set; }
        public long Quantity { get; set; }
        public DateTime Date { get; set; }
    }
}
