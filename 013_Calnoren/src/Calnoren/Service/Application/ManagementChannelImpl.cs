/*
 * Connects the service's UI clients to its management layer as a single WCF service instance that
 * may serve several calls at once. This part builds a 24-hour bandwidth report from backend
 * traffic metrics and relays the bandwidth service's events to connected clients through
 * _eventsBroadcaster. It also records analytics: events sent by the UI, events sent by the
 * installer as JSON, and one app-start event. When the broadcaster cannot deliver to a client
 * whose channel has ended, that client is dropped. The event handlers and the dispatch-failure
 * handler all use _eventsBroadcaster, so it must be set before any of these events are raised.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Foundation.Composition;
    using Foundation.Networking;
    using Foundation.Networking.Web;
    using Foundation.Networking.Wireless;
    using Foundation.Rpc;
    using Foundation.Sdk;
    using Foundation.Sdk.Features;
    using Foundation.Vpn;
    using Foundation.Vpn.BandwidthLimit;
    using Calnoren.Common;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Common.Wcf;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Management;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using NLog;
    using Foundation.ServiceDiscovery;
    using Foundation.ServiceDiscovery.VirtualLocations;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Backend.Purchase;
    using Calnoren.Service.Backend.VpnConnection;
    using Foundation.Premium;
    using Foundation.Tracking;
    using Foundation.Promotions;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;
    using Foundation.Common.Data.Persistence.Registry;
    using Foundation.Common.Rpc;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Serialization;
    using Foundation.Common.Runtime;
    using Foundation.Common.Security;
    using Foundation.Common.Security.Instance;
    using Foundation.Common.Threading;
    using DictionaryFromJsonConverter = Foundation.Installer.Common.Tracking.DictionaryFromJsonConverter;
    using GlobalPropertiesEventBuilder = Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder;

    /// <summary>
    /// Implements a channel between a user interface and management layer of service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [ErrorHandlerBehavior]
    public partial class ManagementChannelImpl : IManagementChannel, IChannel, IAsyncDisposable, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan NetworkAvailabilityTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// A single task that has already finished, reporting that no update is available. A
        /// finished task's result never changes, so the same object can be handed out again and
        /// again without allocating a new one.
        /// </summary>
        private static readonly Task<ApplicationUpdateStatus> DefaultApplicationUpdateStatusTask = Task.FromResult(new ApplicationUpdateStatus { IsAvailable = false });
        private static readonly TimeSpan UiClientConnectTimeout = TimeSpan.FromSeconds(5);
        private readonly IBandwidthInfoConfigurationProvider _bandwidthSettingsProvider;
        private readonly IBandwidthService _bandwidthService;
        private readonly GlobalPropertiesEventBuilder _globalPropertiesEventBuilder;
        private readonly IEventTracker _eventTracker;
        private readonly IMetaEventTracker _metaEventTracker;
        private readonly IPathCatalog _pathCatalog;
        private readonly ManagementEventAsyncBroadcaster _eventsBroadcaster;
        private readonly IDiagnostics _diagnostics;
        private readonly IRegistryDataContainerFactory _registryDataContainerFactory;
        private readonly IDictionary<string, Type> _typeCache;
        private readonly IDataContainerCatalog _dataContainerCatalog;
        private readonly IDataContainer _registryDataContainer;
        private readonly Valuable<GeneralSettingsData> _generalSettings;
        private readonly Valuable<NetworkSettingsData> _networkSettings;
        private readonly IServiceRegistry _serviceRegistry;
        private readonly IConfigurationManager _configurationManager;
        private readonly IServiceStateAggregatorInternal _serviceStateAggregator;
        private readonly UserSettingsManager _userSettingsManager;
        private readonly PurchaseFacade _purchaseFacade;
        private readonly IUpsellRequestsManager _upsellRequestsManager;
        private readonly IReviewService _reviewService;
        private readonly IHelpService _helpService;
        private readonly ITicketService _ticketService;
        private readonly IServiceConfigurationDiscoverer<VirtualLocationsSettings> _virtualLocationsDiscoverer;
        private readonly Valuable<string> _virtualLocation;
        private string _preselectedVirtualLocation;
        private readonly Valuable<Bool> _gdprPolicyAcceptedHolder;
        private readonly Valuable<string> _languageCodeIso2;
        private readonly Valuable<SubscriptionConfiguration> _configProvider;
        private readonly Valuable<TrafficStatisticsData> _trafficStatisticsProvider;
        private readonly Valuable<SubscriptionStatus> _subscriptionProvider;
        private readonly IValueProvider<string> _timeZone;
        private readonly IValueProvider<Bool> _isPaidOnly;
        private readonly IValueProvider<Bool> _skipPostInstallOptIn;
        private readonly IValueProvider<BundleState> _bundleState;
        private readonly IValueProvider<ClientState> _clientState;
        private readonly IProductInstance _productInstance;
        private readonly IProductSettings _productSettings;
        private readonly IIPInformationService _networkInformationService;
        private readonly IAppConfigService _appConfigService;
        private readonly IVpnSessionStatistics _vpnSessionStatistics;
        private readonly IAutoConnectPropertiesProvider _autoConnectPropertiesProvider;
        private readonly INetworkConnectivityProvider _networkConnectivityProvider;
        private readonly IUserStatus _userStatus;
        private readonly IGracefulChecker _gracefulChecker;
        /// <summary>
        /// Each instance gets its own lock. The service runs as one instance with
        /// ConcurrencyMode.Multiple, so calls can overlap, and work on shared state has to be
        /// serialized through locks like these.
        /// </summary>
        private readonly AsyncLock _servicePowerEventsLock = new AsyncLock();
        private readonly AsyncLock _uiConnectedLock = new AsyncLock();
        private readonly BackendFactory _backendFactory;
        private readonly ILatencyService _latencyService;
        private readonly IConnectedTimeService _connectedTimeService;
        private readonly IServerLoadService _serverLoadService;
        private readonly IFeatureManager _featureManager;
        private readonly IWlanService _wlanService;
        private readonly IPromotionsConfiguration _promotionsConfiguration;
        private readonly IFrameworkUpdateService _frameworkUpdateService;
        private readonly IPrimaryNetworkInterfaceProvider _primaryNetworkInterfaceProvider;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        
        private bool _wasConnectedBeforeSuspend;
        private long _disposeCounter;

        private readonly IFirstRunService _firstRunService;
        private readonly Calnoren.Service.Native.IPowerChangedProvider _powerChangedProvider;
        /// <summary>
        /// Returns this instance typed as its IChannel interface, which lets the class call
        /// IChannel members even when they are implemented explicitly.
        /// </summary>
        private IChannel _channel => this;
        private PrimaryInterface _cachedPrimaryInterface;

        private IFeatureManager FeatureManager => _featureManager;

        // The hidden operation names of the members in ManagementChannelImpl.SubscriptionAndStates.cs.
        private static string TrId(int id) => OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(id);

        /// <summary>Marks text for translation; the text is used as it is.</summary>
        private static class Tr
        {
            public static string _(string text) => text;
        }

        /// <summary>
        /// Looks the service up in the registry on every access instead of keeping it in a field,
        /// so each use gets whatever instance the registry holds at that moment.
        /// </summary>
        private Foundation.Promotions.IPromotionsService _promotionsService => _serviceRegistry.GetInstance<Foundation.Promotions.IPromotionsService>();

        /// <summary>
        /// Like the promotions service, this is resolved again from _serviceRegistry on every
        /// access.
        /// </summary>
        private Calnoren.Service.Backend.Purchase.ILoginService _referrersService => Calnoren.Service.Backend.Purchase.PurchaseServiceExtensions.GetLoginService(_serviceRegistry);

        /// <summary>
        /// CallerMemberName makes the compiler supply the name of the calling member, so that name
        /// reaches Try without the call site having to write it.
        /// </summary>
        private static Task<TResult> DoChangableOperationTryGet<TResult>(Func<Task<TResult>> operation, [System.Runtime.CompilerServices.CallerMemberName] string caller = null) => Try(operation, caller);

        /// <summary>
        /// Formats the code with the invariant culture, so its text, including any negative sign,
        /// does not depend on the thread's culture.
        /// </summary>
        private static FaultException<Foundation.Rpc.GenericOperationFault> CreateFaultException(int code, string problem) => CreateFaultException(code.ToString(CultureInfo.InvariantCulture), problem);

        private static KeyedValueMetadata CreateKeyedValueMetadata(Guid key, object value) => new KeyedValueMetadata { Key = key, Value = value };

        /// <summary>
        /// Reads the settings again on each call and returns only their trial status.
        /// </summary>
        private static TrialwareStatus CreateTrialStatus() => SettingsAccessor.Instance.Read().TrialStatus;

        /// <summary>
        /// Builds the preferences from the current value of _virtualLocation each time and always
        /// gives "Resume" as the connection reason.
        /// </summary>
        private VpnConnectionPreferences GetVpnConnectionPreferences() => new VpnConnectionPreferences { ServerLocation = _virtualLocation.Value, ConnectionReason = "Resume" };

        /// <summary>
        /// Reads the session counters at the moment of the call and wraps them in a task that has
        /// already finished, so no asynchronous work takes place.
        /// </summary>
        private Task<UserTrafficStatistics> GetUserTrafficStatisticsAsync() => Task.FromResult(new UserTrafficStatistics { Received = _vpnSessionStatistics.Counters.Rx, Sent = _vpnSessionStatistics.Counters.Tx });

        private void HandleFeatureChanged(object sender, FeatureChangedEventArgs args)
        {
            // The UI reads the features through IsFeatureEnabled; there is no event of them to send.
            Logger.Info("The features' conditions changed.");
        }

        private void HandleLanguageCodeIso2Changed(object sender, ValueEventArgs<string> args)
        {
            Logger.Info(CultureInfo.InvariantCulture, "The UI's language is now {0}.", args.Value);
        }

        private void StartUpdateService()
        {
            // No updater is part of this service: GetUpdateStatus reports none available.
            Logger.Info(CultureInfo.InvariantCulture, "Automatic update: {0}.", _featureManager.IsFeatureEnabled(Calnoren.Common.Feature.AutomaticUpdate));
        }

        private static void StartNativeCrashMonitoring(IServiceRegistry serviceRegistry)
        {
            // Resolves the crash-report installer from the registry and installs it immediately.
            // Any failure in Install reaches the caller.
            serviceRegistry.GetInstance<Calnoren.Service.Native.CrashReporterLive.ICrashReportInstaller>().Install();
        }

        /// <summary>The primary network interface as last seen.</summary>
        private sealed class PrimaryInterface
        {
            public System.Net.IPAddress IpAddress { get; set; }
        }
        private readonly IAuthenticationService _authenticationService;
        private int _isSigningIn;
        private int _isSigningOut;
        private readonly IVpnConnectionService _vpnConnectionService;
        private readonly Valuable<Bool> _isTrafficDiverted;
        private readonly Valuable<VpnInterfaceConfiguration> _vpnInterfaceConfigurationProvider;
        private readonly Valuable<Bool> _wasConnected;
        private readonly Valuable<string> _quickLocations;
        private readonly Valuable<Bool> _wasSurveyMonkeyCompleted;

        /// <summary>
        /// A static constructor runs once, before the first instance is created or any static
        /// member is used. This guarantees the three settings types have their codecs registered
        /// before any instance code can encode or decode them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ManagementChannelImpl()
        {
            BitCodec.RegisterCodec(DataContractCodec.Create<GeneralSettingsData>());
            BitCodec.RegisterCodec(DataContractCodec.Create<NetworkSettingsData>());
            BitCodec.RegisterCodec(DataContractCodec.Create<VpnInterfaceConfiguration>());
        }
        
        /// <inheritdoc/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<BandwidthStatus> QueryBandwidthFor24Hours()
        {            
            List<BandwidthItem> items = new List<BandwidthItem>();

            // Everything depends on this one backend call; if it fails, the exception reaches the
            // caller and no partial report is returned.
            UserTrafficStatisticsCollection list = await _backendFactory.MetricsClient.QueryUserTraffic();
            // Appended straight after the quantity with no space, so a record whose Quantity is
            // 1024 gets an option named "1024bytes".
            string bytesName = "bytes";
            // The first pass keeps records that have no country, no service and an unknown
            // protocol, and files them as market totals. The later passes use separate filters
            // that can overlap. A record that has both a country and a service therefore shows up
            // twice, once under Country and once under Service.
            foreach (var item in list.Where(x => string.IsNullOrEmpty(x.Country) && string.IsNullOrEmpty(x.Service) && x.Protocol == NetworkProtocol.Unknown))
            {
                Option market = new Option();
                market.Name = item.Quantity + bytesName;
                market.Label = Strings.Streaming_Market_Unlimited;

                items.Add(new BandwidthItem
                {
                    Category = Categories.Market,

                    Date = item.Date,
                    Value = item.Quantity,

                    Options = new[] { market }
                });
            }

            // Picks up any record that has a country, whatever its service or protocol happen to
            // be.
            foreach (var item in list.Where(x => !string.IsNullOrEmpty(x.Country)))
            {
                Option country = new Option();
                country.Name = item.Quantity + bytesName;
                country.Label = Strings.Streaming_Country_Unlimited;

                items.Add(new BandwidthItem
                {
                    Category = Categories.Country,

                    Date = item.Date,
                    Value = item.Quantity,

                    Options = new[] { country }
                });
            }

            // Picks up any record that has a service, even if it also has a country or a known
            // protocol.
            foreach (var item in list.Where(x => !string.IsNullOrEmpty(x.Service)))
            {
                Option service = new Option();
                service.Name = item.Quantity + bytesName;
                service.Label = Strings.Streaming_Service_Unlimited;

                items.Add(new BandwidthItem
                {
                    Category = Categories.Service,

                    Date = item.Date,
                    Value = item.Quantity,

                    Options = new[] { service }
                });
            }

            // Picks up every record whose protocol is known. This pass can include records that
            // also have a country or a service.
            foreach (var item in list.Where(x => x.Protocol != NetworkProtocol.Unknown))
            {
                Option data = new Option();
                data.Name = item.Quantity + bytesName;
                data.Label = Strings.Streaming_Protocol_Unlimited;
                // Only Tcp counts as Internet. Every other known protocol is filed as Gaming.
                string category = item.Protocol == NetworkProtocol.Tcp ? Categories.Internet : Categories.Gaming;
                items.Add(new BandwidthItem
                {
                    Category = category,

                    Date = item.Date,
                    Value = item.Quantity,

                    Options = new[] { data }
                });
            }

            // The report leaves UserId empty. Items appear in pass order, market, country,
            // service, then protocol, and not sorted by date.
            return new BandwidthStatus
            {
                UserId = string.Empty,

                Bandwidth = items.ToArray(),
            };
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IBandwidthService InitializeBandwidthService(IServiceRegistry serviceRegistry)
        {
            // The handlers attach to the instance taken from the registry, and that same instance
            // is returned for the caller to keep, so the events come from the service this class
            // holds.
            IBandwidthService bandwidthService = serviceRegistry.GetInstance<IBandwidthService>();
            // The service keeps a reference to this instance through these handlers, and they are
            // never detached.
            bandwidthService.BandwidthEvent += HandleBandwidthEvent;
            bandwidthService.BandwidthStatusChanged += HandleBandwidthStatusChanged;
            bandwidthService.TrafficStatisticsChanged += HandleTrafficStatisticsChanged;
            bandwidthService.SpeedChanged += HandleSpeedChanged;
            return bandwidthService;
        }

        /// <summary>
        /// Each of the four handlers passes the event's value on to _eventsBroadcaster unchanged.
        /// C# events call their handlers synchronously on the thread that raises them, so the
        /// broadcaster is called on the bandwidth service's thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleBandwidthEvent(object sender, ValueEventArgs<BandwidthEvent> args)
        {
            _eventsBroadcaster.OnBandwidthEvent(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleBandwidthStatusChanged(object sender, ValueEventArgs<BandwidthStatus> args)
        {
            _eventsBroadcaster.OnBandwidthStatusChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTrafficStatisticsChanged(object sender, ValueEventArgs<UserTrafficStatistics[]> args)
        {
            _eventsBroadcaster.OnTrafficStatisticsChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSpeedChanged(object sender, ValueEventArgs<double> args)
        {
            _eventsBroadcaster.OnSpeedChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetFrameworkVersion()
        {
            try
            {
                // Reads the product version of the file containing the assembly that defines
                // System.Object, which is the framework's core library.
                return FileVersionInfo.GetVersionInfo(typeof(object).Assembly.Location).ProductVersion;
            }
            catch
            {
                // ignored
            }

            // Any failure while reading the version results in an empty string, so the app-start
            // event is still sent.
            return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DynamicBag GetDetails(IDataContainerCatalog dataContainerCatalog)
        {
            // The only detail included is the instance-ID version, read from the system data
            // container.
            return new DynamicBag
            {
                ["instanceIdVersion"] = InstanceIdVersionFactory.CreateVersionProvider(dataContainerCatalog.SystemDataContainer).Value
            };
        }
        
        /// <inheritdoc/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task TrackEvent(string eventName, string eventBody)
        {
            // A default synchronization context is installed when the current one is null, and the
            // original is put back in the finally block.
            SynchronizationContext syncContext = SynchronizationContextHelpers.SetDefaultIfCurrentNull();

            try
            {
                // Deserializes the JSON body and tracks the event on a task started with StartNew.
                // Because a Dictionary is not a string, this call goes to the private dictionary
                // overload and not back to this method. If the JSON is malformed, the exception
                // comes out through the await.
                await Task.Factory.StartNew(() => TrackEvent(eventName, eventBody.FromJsonString<Dictionary<string, object>>()));
            }
            finally
            {
                // Runs in finally, so the tracker is flushed even when parsing or tracking fails.
                _eventTracker.Flush();

                syncContext.Restore();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackEvent(string eventName, IReadOnlyDictionary<string, object> properties)
        {
            // A global-properties event is never tracked. Its properties are merged into the
            // builder that holds the global properties. The Ordinal comparison means the name must
            // match exactly, including case.
            if (string.Equals(eventName, Constants.Event.GlobalProperties, StringComparison.Ordinal))
            {
                _globalPropertiesEventBuilder.AddGlobalProperties(properties);
                return;
            }

            _eventTracker.Track(eventName, properties);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackInstallerEvent(string jsonString)
        {
            // Malformed JSON makes the deserializer throw, and that exception reaches the caller.
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString, new DictionaryFromJsonConverter());
            // The message must have a "type" string and a "data" object at the top level. For
            // example, {"type":"install","data":{"step":1}} tracks "install" with step = 1, as
            // long as the converter produces a dictionary for "data". Each failed check logs a
            // warning and returns without tracking anything.
            if (!data.TryGetValue("type", out object type))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Message missing event type ({0}).", jsonString);
                return;
            }

            // The "as" cast turns a value that is not a string, such as a number, into null, so it
            // is reported as a bad type rather than throwing.
            string eventType = type as string;
            if (string.IsNullOrEmpty(eventType))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Message has bad event type ({0}).", jsonString);
                return;
            }

            if (!data.TryGetValue("data", out object eventData))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Message missing event data ({0}).", jsonString);
                return;
            }

            // The payload has to come out of deserialization as a read-only dictionary; an array
            // or a plain value is rejected here.
            IReadOnlyDictionary<string, object> properties = eventData as IReadOnlyDictionary<string, object>;
            if (properties == null)
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Event data is not a collection ({0}).", jsonString);
                return;
            }

            _eventTracker.Track(eventType, properties);
            // Logged only after Track returns. If Track throws, nothing is logged here and the
            // exception propagates.
            Logger.Trace(CultureInfo.InvariantCulture, "Event successfully tracked ({0}).", jsonString);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackAppStartEvent(IInstallInfoService installInfoService)
        {
            // The reason is always Installation. First depends on whether this is a first install,
            // and Graceful comes from the checker's view of the previous shutdown.
            IAppStartEvent e = DataContract.Create<IAppStartEvent>();
            e.Reason = StartReasonExtended.Installation;
            e.First = FirstRunService.IsFirstInstall ? UserTypeEx.New : UserTypeEx.Returning;
            e.Graceful = _gracefulChecker.IsGraceful ? StartTypeEx.Graceful : StartTypeEx.Ungraceful;
            // InstallationTime is stored as milliseconds since the Unix epoch.
            e.InstallationTime = installInfoService.InstallationTime.ToUnixTimeMilliseconds();
            // Environment.TickCount counts milliseconds since the system started and is an int.
            // After about 24.9 days of uptime it wraps around to negative values.
            e.Uptime = Environment.TickCount;
            e.InternetExplorerVersion = BrowserVersion.InternetExplorer.ToString();
            e.FrameworkVersion = GetFrameworkVersion();
            e.Details = GetDetails(_dataContainerCatalog);

            _metaEventTracker.Track(e);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeDispatcherExceptionHandling(ManagementEventAsyncBroadcaster eventsBroadcaster)
        {
            // Subscribes so that failed deliveries to a client come back to
            // HandleDispatchException.
            eventsBroadcaster.DispatchException += HandleDispatchException;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDispatchException(object sender, DispatchExceptionEventArgs args)
        {
            Exception exception = args.Exception;

            // A failure event that carries no exception is ignored without logging.
            if (exception != null)
            {
                // A terminated or aborted channel means the client is gone. Removing it as a
                // target stops later broadcasts from trying to reach it again, and this is not
                // logged as an error.
                if (exception is ChannelTerminatedException || exception is CommunicationObjectAbortedException)
                {
                    _eventsBroadcaster.RemoveTarget(args.Source);
                    return;
                }

                // Any other failure is logged, and the target is kept, so later broadcasts still
                // go to it.
                Logger.Error(exception, @"Failed to dispatch event.");
            }
        }
    }
}
