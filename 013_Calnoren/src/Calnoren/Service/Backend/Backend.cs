namespace Calnoren.Service.Backend
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.IO;
    using Newtonsoft.Json;
    using Foundation.Sdk;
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

        /// <summary>The events wait in the pending events, with the global properties added, until the backend's client sends them.</summary>
        public IEventTracker CreateEventTracker()
        {
            return new StoredEventTracker(Path.Combine(_serviceRegistry.GetInstance<IPathCatalog>().ApplicationCommonDataPath, "PendingEvents", "Events"),
                                          _serviceRegistry.GetInstance<Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder>());
        }

        public void InitializeTracker()
        {
        }

        public PurchaseFacade CreatePurchaseFacade() => new PurchaseFacade();

        public void Dispose()
        {
        }
    }

    internal sealed class StoredEventTracker : IEventTracker
    {
        private readonly string _path;
        private readonly Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder _globalProperties;

        public StoredEventTracker(string path, Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder globalProperties)
        {
            _path = path;
            _globalProperties = globalProperties;
        }

        /// <summary>Appends the event as a JSON line.</summary>
        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null)
        {
            var line = JsonConvert.SerializeObject(new TrackMetadata(eventName, _globalProperties.UpdateProperties(properties).ToDictionary(x => x.Key, x => x.Value)));
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }

        /// <summary>Each event is stored as it is tracked; nothing waits to be flushed.</summary>
        public void Flush()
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
