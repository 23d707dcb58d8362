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
    using Foundation.Common.Debugging;
    using Foundation.Common.Rpc.Subscription;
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
            MetricsClient = new MetricsClient(serviceRegistry.GetInstance<BackendClient>());
        }

        public MetricsClient MetricsClient { get; }

        /// <summary>The events wait in the pending events, with the global properties added, until the backend has them.</summary>
        public IEventTracker CreateEventTracker()
        {
            return new StoredEventTracker(Path.Combine(_serviceRegistry.GetInstance<IPathCatalog>().ApplicationCommonDataPath, "PendingEvents", "Events"),
                                          _serviceRegistry.GetInstance<Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder>(),
                                          _serviceRegistry.GetInstance<BackendClient>());
        }

        /// <summary>Sends the events left pending by an earlier run.</summary>
        public void InitializeTracker() => CreateEventTracker().Flush();

        public PurchaseFacade CreatePurchaseFacade() => new PurchaseFacade(_serviceRegistry.GetInstance<BackendClient>(), (IValuable<SubscriptionConfiguration>) _catalog.Get<SubscriptionConfiguration>("ConfigProvider"));

        public void Dispose()
        {
        }
    }

    internal sealed class StoredEventTracker : IEventTracker
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object Sync = new object();
        private readonly string _path;
        private readonly Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder _globalProperties;
        private readonly BackendClient _backend;

        public StoredEventTracker(string path, Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder globalProperties, BackendClient backend)
        {
            _path = path;
            _globalProperties = globalProperties;
            _backend = backend;
        }

        /// <summary>Appends the event as a JSON line, then sends the pending events in the background.</summary>
        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null)
        {
            var line = JsonConvert.SerializeObject(new TrackMetadata(eventName, _globalProperties.UpdateProperties(properties).ToDictionary(x => x.Key, x => x.Value)));
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, line + Environment.NewLine);
            }

            Flush();
        }

        /// <summary>Starts sending the pending events; the caller does not wait for the backend.</summary>
        public void Flush() => Task.Run(SendPendingAsync);

        /// <summary>Sends the pending events to the backend; they stay pending while it cannot be reached.</summary>
        private async Task SendPendingAsync()
        {
            string[] lines;
            lock (Sync)
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                lines = File.ReadAllLines(_path);
                File.Delete(_path);
            }

            try
            {
                await _backend.Post<object>("events", new {events = lines.Select(Newtonsoft.Json.Linq.JObject.Parse)}).ConfigureAwait(false);
            }
            catch (Exception e) when (e is System.Net.WebException || e is InvalidOperationException)
            {
                Logger.Warn(e, "The events stay pending.");
                lock (Sync)
                {
                    File.AppendAllLines(_path, lines);
                }
            }
        }
    }

    /// <summary>The backend's traffic metrics for the user.</summary>
    public sealed class MetricsClient
    {
        private readonly BackendClient _backend;

        public MetricsClient(BackendClient backend)
        {
            _backend = backend;
        }

        /// <summary>The signed-in user's traffic of the last 24 hours.</summary>
        public Task<UserTrafficStatisticsCollection> QueryUserTraffic() => _backend.Post<UserTrafficStatisticsCollection>("traffic");
    }

    /// <summary>
    /// The backend's HTTP/JSON API (POST base URL + "v1/" + operation, JSON both ways; an error answers
    /// {"error": message}), at the quirk backend / url. Holds the signed-in user's token and stores
    /// every subscription the backend reports in the service's "SubscriptionStatus".
    /// </summary>
    public sealed class BackendClient
    {
        private const string DefaultUrl = "https://api.backend.example/";
        private readonly IValuable<SubscriptionStatus> _subscription;
        private readonly IProductInstance _product;
        private bool _hasQueried;

        public BackendClient(IValueProviderCatalog catalog, IProductInstance product)
        {
            _subscription = (IValuable<SubscriptionStatus>) catalog.Get<SubscriptionStatus>("SubscriptionStatus");
            _product = product;
        }

        public string Token { get; set; }

        /// <summary>The backend's answer; a WebException without an answer, an InvalidOperationException with the backend's error.</summary>
        public async Task<T> Post<T>(string operation, object body = null)
        {
            using (var client = new System.Net.WebClient())
            {
                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                client.Headers["X-Device-Id"] = _product.DeviceHash.Value;
                if (Token != null)
                {
                    client.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + Token;
                }

                var url = new Uri(new Uri(Quirks.Instance["backend"].Get<string>("url").Value ?? DefaultUrl), "v1/" + operation);
                try
                {
                    return JsonConvert.DeserializeObject<T>(await client.UploadStringTaskAsync(url, "POST", JsonConvert.SerializeObject(body ?? new object())).ConfigureAwait(false));
                }
                catch (System.Net.WebException e) when (e.Response != null)
                {
                    using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        throw new InvalidOperationException((string) Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd())["error"]);
                    }
                }
            }
        }

        /// <summary>The stored subscription, asked of the backend on the first query or when invalidated.</summary>
        public async Task<SubscriptionStatus> QuerySubscription(bool invalidate, System.Net.IPAddress vpnServerAddress)
        {
            if (!invalidate && _hasQueried)
            {
                return _subscription.Value;
            }

            var token = Token;
            var status = await Post<SubscriptionStatus>("subscription", new {vpnServer = vpnServerAddress?.ToString()});
            _hasQueried = true;
            // The answer for a session signed in or out meanwhile is not stored over that session's.
            return token == Token ? Store(status) : _subscription.Value;
        }

        /// <summary>Stores the status in the service's subscription, whose change raises the subscription events.</summary>
        public SubscriptionStatus Store(SubscriptionStatus status)
        {
            _subscription.Value = status;
            return status;
        }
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
