/*
 * Builds the management service's whole object graph when the service channel is constructed. The
 * constructor first creates the stored settings values from one registry data container and
 * registers them under string keys in a shared value provider catalog. It then registers those
 * values, this instance and many modules and type mappings with a composition builder and builds
 * the registry. Once the registry is built, it resolves the services the channel needs and
 * subscribes to their events. It creates the backend factory that two earlier registrations read
 * lazily, and finally starts background work such as login, updates and crash monitoring.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Net.Security;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Analytics;
    using Foundation.Backend;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;
    using Foundation.Common.Data.Persistence.Registry;
    using Foundation.Common.Diagnostics;
    using Foundation.Common.Rpc;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Serialization;
    using Foundation.Common.Threading;
    using Foundation.Composition;
    using Foundation.Composition.SimpleInjector;
    using Foundation.Firewall;
    using Foundation.Firewall.FilteringPlatform;
    using Foundation.Firewall.NetFilter;
    using Foundation.NativeCrashReport;
    using Foundation.Networking;
    using Foundation.Networking.Web;
    using Foundation.Networking.Wireless;
    using Foundation.NotificationChannel;
    using Foundation.Premium;
    using Foundation.Rpc;
    using Foundation.Sdk;
    using Foundation.Sdk.Features;
    using Foundation.ServiceDiscovery;
    using Foundation.ServiceDiscovery.VirtualLocations;
    using Foundation.Tracking;
    using Foundation.Update;
    using Foundation.Vpn;
    using Foundation.Vpn.Analytics;
    using Foundation.Vpn.BandwidthLimit;
    using Foundation.Vpn.Firewall;
    using Foundation.Vpn.Hydra;
    using Foundation.Vpn.Ipsec;
    using Calnoren.Common;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Common.Wcf;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Backend.Tracking;
    using Calnoren.Service.Backend.Tracking.Decorators;
    using Calnoren.Service.Common;
    using Calnoren.Service.Common.ConnectTo;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Core;
    using Calnoren.Service.DataPath;
    using Calnoren.Service.Management;
    using Calnoren.Service.Native;
    using Calnoren.Service.Support;
    using Calnoren.Service.Virtualization;
    using Calnoren.Service.VpnRules.StatementLoaders;
    using Calnoren.Service.VPN.Helper;
    using Calnoren.Common.Support;
    using Calnoren.Service.Common.Logging;
    using Calnoren.Service.Management.VirtualLocations;
    using Foundation.Promotions;
    using ServiceDiagnostics;
    using GlobalPropertiesEventBuilder = Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder;

    /// <summary>
    /// Provides an implementation of the management service provider channel.
    /// </summary>
    public partial class ManagementChannelImpl : IManagementChannel
    {
        #region Methods

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <remarks>User code of derived classes will run after this constructor completes.</remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ManagementChannelImpl(IChannelEvents channelEvents)
        {
            // Empty, thread-safe map from a string to a Type, created before anything else so that
            // no handler subscribed later in the constructor can find it unset.
            _typeCache = new ConcurrentDictionary<string, Type>();
            // Two separate async locks, one for the power event handlers and one for the UI
            // connection state. They are created here so both exist before any event handler that
            // could take them is subscribed further down.
            _servicePowerEventsLock = new AsyncLock();
            _uiConnectedLock = new AsyncLock();

            // Created directly rather than opened from the registry container, so unlike the
            // values below it has no stored key. It starts false and is later kept in step with
            // the VPN module's diversion flag.
            _isTrafficDiverted = Valuable.Create(Bool.False);

            // Checked after the first field initializers but before channelEvents is captured by
            // the "Wire" module or subscribed to at the end of the constructor, so a null argument
            // throws before either happens.
            Guard.ArgumentNotNull(channelEvents, nameof(channelEvents));

            // Make sure we try TLS 1.2 for HTTP requests
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The events broadcaster is created before the composition container so that the same
            // instance can be registered in it. Dispatcher exception handling is attached to it at
            // once.
            _eventsBroadcaster = new ManagementEventAsyncBroadcaster();
            InitializeDispatcherExceptionHandling(_eventsBroadcaster);

            // One registry data container factory is shared by the catalog here, the container
            // registration and the backend factory built later.
            _registryDataContainerFactory = new RegistryDataContainerFactory();
            _dataContainerCatalog = new DataContainerCatalog(_registryDataContainerFactory);
            // The decorator takes a factory lambda instead of a tracker because _backendFactory is
            // still null at this point. The lambda reads the field only when called, so no
            // tracking must be resolved before the backend factory is assigned near the end of the
            // constructor.
            _eventTracker = new LazyEventTrackerDecorator(() =>
            {
                return _backendFactory.CreateEventTracker();
            });

            // Wraps the GetTimeZone method, so the time zone is computed from that method rather
            // than stored. It is registered in the PII catalog under "TimeZone".
            _timeZone = ValueProvider.Create(GetTimeZone);

            // Opens the service's own key in the system data container. Every CreateValuable,
            // CreateSecureValuable and CreateDataContractValuable call below is created from this
            // one container, each under its own name with the given default.
            _registryDataContainer = _dataContainerCatalog.SystemDataContainer.Open("TelroLix.VPN.Service");


            // Default false: whether a connection was made.
            _wasConnected = _registryDataContainer.CreateValuable("WasConnected", Bool.False);

            // Default is an empty string. TryMigrateQuickLocations near the end of the constructor
            // works on this value.
            _quickLocations = _registryDataContainer.CreateValuable("QuickLocations", "");

            // Is the survey monkey completed
            _wasSurveyMonkeyCompleted = _registryDataContainer.CreateValuable("WasSurveyMonkeyCompleted", Bool.False);

            // Starts as SubscriptionConfiguration.Undefined until a stored value replaces it.
            _configProvider = _registryDataContainer.CreateValuable("ConfigProvider", SubscriptionConfiguration.Undefined);

            // Traffic statistics, general settings and network settings use the secure variant of
            // the stored value, unlike the plain values around them.
            _trafficStatisticsProvider = _registryDataContainer.CreateSecureValuable("Traffic", TrafficStatisticsData.Create());

            // Defaults to "en". HandleLanguageCodeIso2Changed is subscribed to it later.
            _languageCodeIso2 = _registryDataContainer.CreateValuable("LanguageCodeIso2", "en");

            // General settings start from a freshly constructed GeneralSettingsData when nothing
            // is stored.
            _generalSettings = _registryDataContainer.CreateSecureValuable("GeneralSettings", new GeneralSettingsData());

            // Network settings start from a freshly constructed NetworkSettingsData when nothing
            // is stored.
            _networkSettings = _registryDataContainer.CreateSecureValuable("NetworkSettings", new NetworkSettingsData());

            // Uses SubscriptionStatus.DataContractComparer to decide whether a newly set value
            // counts as a change. The EnablementsComparer proxy created later filters the same
            // value with a different comparer.
            _subscriptionProvider = _registryDataContainer.CreateValuable("Subscription", SubscriptionStatus.Undefined, SubscriptionStatus.DataContractComparer);

            // Stored through the data contract variant, with VpnInterfaceConfiguration.Default as
            // the fallback.
            _vpnInterfaceConfigurationProvider = _registryDataContainer.CreateDataContractValuable("VpnInterfaceConfiguration", VpnInterfaceConfiguration.Default);

            // HandleGdprPolicyAcceptedChanged is subscribed to this value later; the default is
            // false.
            _gdprPolicyAcceptedHolder = _registryDataContainer.CreateValuable("GdprPolicyAccepted", Bool.False);

            // Paid-only flag, default false, exposed to modules through the catalog under
            // "PaidOnly".
            _isPaidOnly = _registryDataContainer.CreateValuable("PaidOnly", Bool.False);

            _skipPostInstallOptIn = _registryDataContainer.CreateValuable("SkipPostInstallOptIn", Bool.False);

            // Bundle and client state default to new, empty instances of their types.
            _bundleState = _registryDataContainer.CreateValuable("BundleState", new BundleState());

            _clientState = _registryDataContainer.CreateValuable("ClientState", new ClientState());

            // The product instance is created from the system data container itself, not from the
            // service key opened above. Its DeviceHash is observed once the registry is built.
            _productInstance = CreateProductInstance(_dataContainerCatalog.SystemDataContainer);
            // Must be created before the virtual location value below, which reads its default
            // location code.
            _productSettings = new ProductSettingsImpl();

            // Stored under "VirtualLocation1". When nothing is stored, the default comes from the
            // product settings, and HandleVirtualLocationChanged is attached to it after the
            // build.
            _virtualLocation = _registryDataContainer.CreateValuable<string>("VirtualLocation1",
                                                                             _productSettings.DefaultVirtualLocationCode);

            // Registered as an instance in the container below.
            _pathCatalog = new PathCatalogImpl();

            // A local provider that is not kept in any field, so only components that look it up
            // in the catalog under "Account" can reach it.
            var account = ValueProvider.Create("");

            // This catalog is the one shared store of keyed values. It is registered in the
            // container as IValueProviderCatalog and also passed directly to the VPN, notification
            // channel, support, upsell and VPN firewall modules. Those modules can both read and
            // add keys, as the VPN module's traffic-diverted key read after the build shows.
            var piiValueProviderCatalog = new ValueProviderCatalog();

            // Each key names one of the values created above. A component that looks up a key gets
            // this same provider object, so it sees later changes to the value.
            piiValueProviderCatalog.Register("LanguageCode", _languageCodeIso2);
            piiValueProviderCatalog.Register("BundleState", _bundleState);
            piiValueProviderCatalog.Register("ClientState", _clientState);
            // The local traffic-diverted flag is registered here, while the VPN module registers
            // its own flag under VpnModule.IsTrafficDivertedKey. After the build, the two are
            // linked in one direction only, from the module's flag to this one.
            piiValueProviderCatalog.Register("TrafficDiverted", _isTrafficDiverted);
            piiValueProviderCatalog.Register("ConfigProvider", _configProvider);
            piiValueProviderCatalog.Register("SubscriptionStatus", _subscriptionProvider);
            piiValueProviderCatalog.Register("Traffic", _trafficStatisticsProvider);
            piiValueProviderCatalog.Register("VirtualLocation1", _virtualLocation);
            piiValueProviderCatalog.Register("GeneralSettingsData", _generalSettings);
            piiValueProviderCatalog.Register("NetworkSettingsData", _networkSettings);
            piiValueProviderCatalog.Register("VpnInterfaceConfiguration", _vpnInterfaceConfigurationProvider);
            piiValueProviderCatalog.Register("WasConnected", _wasConnected);
            piiValueProviderCatalog.Register("QuickLocations", _quickLocations);
            piiValueProviderCatalog.Register("WasSurveyMonkeyCompleted", _wasSurveyMonkeyCompleted);
            // Because the time zone provider wraps GetTimeZone, readers of this key get the
            // method's result, not a stored string.
            piiValueProviderCatalog.Register("TimeZone", _timeZone);
            piiValueProviderCatalog.Register("PaidOnly", _isPaidOnly);
            piiValueProviderCatalog.Register("SkipPostInstallOptIn", _skipPostInstallOptIn);
            // Last catalog entry; the catalog is complete before the composition builder receives
            // it.
            piiValueProviderCatalog.Register("Account", account);

            // Modules are added in a fixed chain, and nothing is built until Build is called after
            // the last AddModule. Registrations that capture fields through lambdas therefore read
            // those fields when the service is resolved, not when the module is added.
            ICompositionContainerBuilder containerBuilder = Compositor.Create("ManagementService")
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Makes the same catalog instance resolvable by
                                                                                                              // type, for components that take it as a dependency
                                                                                                              // instead of through a module constructor.
                                                                                                              r.RegisterInstance<IValueProviderCatalog>(piiValueProviderCatalog);
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.KunoroFeatureModule))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.OsdaLinkModule))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                         {
                                                                                                             // Registers this partially constructed channel. Any
                                                                                                             // service that resolves it during Build or the
                                                                                                             // following GetInstance calls sees an object whose
                                                                                                             // later fields are not assigned yet.
                                                                                                             r.RegisterInstance(this);
                                                                                                             // Instances registered here are already built, so
                                                                                                             // the container hands out these same objects rather
                                                                                                             // than creating new ones.
                                                                                                             r.RegisterInstance(_productInstance);
                                                                                                             // Resolved on first use: the field is assigned only
                                                                                                             // after Build.
                                                                                                             r.RegisterSingle(() => _backendFactory);
                                                                                                             // The same factory instance that backs the catalog
                                                                                                             // is registered, so resolved components share its
                                                                                                             // containers.
                                                                                                             r.RegisterInstance(_registryDataContainerFactory);
                                                                                                             r.RegisterInstance(_pathCatalog);
                                                                                                             // Registers the lazy tracker decorator, not a real
                                                                                                             // tracker, so resolving it does not touch the
                                                                                                             // backend factory.
                                                                                                             r.RegisterInstance(_eventTracker);
                                                                                                         }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Events
                                                                                                              r.RegisterInstance(_eventsBroadcaster);
                                                                                                              // Product settings are registered as the already
                                                                                                              // created instance whose default location was read
                                                                                                              // above.
                                                                                                              r.RegisterInstance(_productSettings);
                                                                                                          }))
                                                                      .AddModule(new FeaturesModule())
                                                                      .AddModule(new ServiceDiscoveryModule())
                                                                      .AddModule(new BackendModule())
                                                                      .AddModule(new VpnModule(piiValueProviderCatalog))
                                                                      .AddModule(new IpsecModule())
                                                                      .AddModule(new HydraModule())
                                                                      .AddModule(new NetworkingModule())
                                                                      .AddModule(new BandwidthLimitModule())
                                                                      .AddModule(new DataPathModule())
                                                                      .AddModule(new NotificationChannelModule(piiValueProviderCatalog))
                                                                      .AddModule(new CalnorenBackendModule())
                                                                      .AddModule(new UpdateModule())
                                                                      .AddModule(new SupportModule(piiValueProviderCatalog))
                                                                      .AddModule(new PremiumModule())
                                                                      .AddModule(new UpsellModule(piiValueProviderCatalog))
                                                                      .AddModule(new NativeCrashReportModule())
                                                                      .AddModule(new AnalyticsModule())
                                                                      .AddModule(new VpnAnalyticsModule())
                                                                      .AddModule(new ConnectToModule())
                                                                      .AddModule(new FirewallModule())
                                                                      .AddModule(new WindowsFilteringPlatformModule())
                                                                      .AddModule(new NetFilterSdkModule())
                                                                      .AddModule(new VpnFirewallModule(piiValueProviderCatalog))
                                                                      .AddModule(new TrackingModule())
                                                                      .AddModule(new ExceptionTrackingModule())
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.MozartModule))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.BammModule))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.TrelloModule))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.SvenModule))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Native
                                                                                                              r.RegisterSingle<IProcessMonitor, ProcessMonitor>();
                                                                                                              // Each native interface is mapped to one
                                                                                                              // implementation type as a single instance per
                                                                                                              // registry.
                                                                                                              r.RegisterSingle<IFirewallDriver, FirewallDriver>();
                                                                                                              r.RegisterSingle<IFirewallProxyAccessor, FirewallProxyAccessor>();
                                                                                                              r.RegisterSingle<IFirewallConnectionMonitorAccessor, FirewallConnectionMonitorAccessor>();
                                                                                                              r.RegisterSingle<IRouteInfoProvider, RouteInfoProvider>();
                                                                                                              r.RegisterSingle<IFirewallInterfaceMonitorAccessor, FirewallInterfaceMonitorAccessor>();
                                                                                                              // The firewall statement loader interface is served
                                                                                                              // by FloraStatementLoader; the separate statement
                                                                                                              // loader catalog and its loaders are registered in
                                                                                                              // the Flora module further down.
                                                                                                              r.RegisterSingle<IFirewallStatementLoader, FloraStatementLoader>();
                                                                                                              r.RegisterSingle<IInterfaceConnectivityMonitor, FirewallInterfaceConnectivityMonitor>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Wire
                                                                                                              r.RegisterSingle<IChannel>(() => _channel);
                                                                                                              // The lambda captures the constructor argument, so
                                                                                                              // the container returns the same channelEvents that
                                                                                                              // the constructor subscribes to at the end.
                                                                                                              r.RegisterSingle<IChannelEvents>(() => channelEvents);
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Native
                                                                                                              r.RegisterSingle<ILicenseChecker, LicenseChecker>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Management
                                                                                                              r.RegisterSingleInitializer<IVirtualLocationListProvider, VirtualLocationListProvider>();
                                                                                                              // The virtual location catalog and service are
                                                                                                              // single registrations alongside the provider above.
                                                                                                              r.RegisterSingle<IVirtualLocationListCatalog, VirtualLocationListCatalog>();
                                                                                                              r.RegisterSingle<IVirtualLocationListService, VirtualLocationListService>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // otc
                                                                                                              r.RegisterSingle<ISkyNutUpdateService, SkyNutUpdateService>();
                                                                                                              // Update and sub-service types registered as single
                                                                                                              // instances.
                                                                                                              r.RegisterSingle<IOtcUpdateService, OtcUpdateService>();
                                                                                                              r.RegisterSingle<ISkyNutSubService, SkyNutSubService>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Other

                                                                                                              r.RegisterSingle<IPowerChangedProvider>(() => _powerChangedProvider);
                                                                                                              // Services here are plain type mappings, except the
                                                                                                              // power provider, which is read from its field
                                                                                                              // through a lambda when first resolved.
                                                                                                              r.RegisterSingle<ITimeZoneProvider, ServiceTimeZoneProvider>();
                                                                                                              // AppConfigService is registered here and resolved
                                                                                                              // near the end of the constructor, where its
                                                                                                              // TrialwareStatusChanged event is subscribed.
                                                                                                              r.RegisterSingle<IAppConfigService, AppConfigService>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // Flora
                                                                                                              r.RegisterInitializer<IStatementLoaderCatalog, StatementLoaderCatalog>();
                                                                                                              r.RegisterSingle<IStatementLoader, FirewallProxyRuleCache>();
                                                                                                              r.RegisterSingle<IStatementLoader, BouncerRuleCache>();
                                                                                                              r.RegisterSingle<IStatementLoader, CustomBouncerRuleCache>();
                                                                                                              r.RegisterSingle<IStatementLoader, ProcessNameSet>();
                                                                                                              r.RegisterSingle<IStatementLoader, IpAddressSet>();
                                                                                                              r.RegisterSingle<IStatementLoader, MacAddressSet>();
                                                                                                              r.RegisterSingle<IStatementLoader, NetworkGatewaySet>();
                                                                                                              r.RegisterSingle<IStatementLoader, OtcNodeSet>();
                                                                                                              r.RegisterSingle<IStatementLoader, VpnRuleManager>();
                                                                                                              // DnsCacheFlushStatementLoader is registered under
                                                                                                              // two interfaces, as a statement loader and as the
                                                                                                              // DNS cache flush controller.
                                                                                                              r.RegisterSingle<IStatementLoader, DnsCacheFlushStatementLoader>();
                                                                                                              r.RegisterSingle<IDnsCacheFlushController, DnsCacheFlushStatementLoader>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // virtualization
                                                                                                              r.RegisterSingle<CmwTap.ICmwTapDriver, CmwTap.CmwTapDriver>();
                                                                                                              // Virtualization services: the driver type from the
                                                                                                              // CmwTap namespace, a property lock checker and the
                                                                                                              // virtual adapter service.
                                                                                                              r.RegisterSingle<IPropertyLockChecker, PropertyLockChecker>();
                                                                                                              r.RegisterSingle<IVirtualAdapterService, VirtualAdapterService>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(CompositionRegistry.NycticorvinaeModule))
                                                                      .AddModule(ServiceModule.Create(r =>

                                                                                                          {
                                                                                                              // crash report
                                                                                                              r.RegisterSingle<CrashReporterLive.ICrashReportInstaller, CrashReporterLive.CrashReportInstaller>();
                                                                                                          }))
                                                                      .AddModule(ServiceModule.Create(r =>
                                                                                                          {
                                                                                                              // The management client and the password update
                                                                                                              // checker are the last explicit type registrations
                                                                                                              // before the final module.
                                                                                                              r.RegisterSingle<ICalnorenManagementClient, CalnorenManagementClient>();
                                                                                                              r.RegisterSingle<IPasswordUpdateChecker, PasswordUpdateChecker>();
                                                                                                          }))
                                                                       .AddModule(ServiceModule.Create(CompositionRegistry.BashozilModule));

            // Building the registry ends the composition phase. From here on, services are
            // obtained with GetInstance, and the order of those calls below is the order in which
            // they are created.
            _serviceRegistry = containerBuilder.Build();

            // Diagnostics data is resolved first after the build.
            _diagnostics = _serviceRegistry.GetInstance<DiagnosticsData>();

            IDisposable deviceHashObserver;
            // Attaches HandleDeviceHashChanged to the product instance's device hash; the observer
            // handle returned through the out parameter is not stored.
            _productInstance.DeviceHash.TryObserveValueChanged(HandleDeviceHashChanged, out deviceHashObserver);

            // Resolved before the connection service is initialized.
            _configurationManager = _serviceRegistry.GetInstance<IConfigurationManager>();

            // InitializeConnectionService receives the registry and returns the connection service
            // stored in the field.
            _vpnConnectionService = InitializeConnectionService(_serviceRegistry);
            // Copies every change of the VPN module's diversion flag into the local flag, which is
            // registered in the catalog as "TrafficDiverted". The link runs one way only, and the
            // returned subscription is discarded.
            piiValueProviderCatalog.Get<Bool>(VpnModule.IsTrafficDivertedKey).TryObserveValueChanged((sender, args) => _isTrafficDiverted.Value = args.Value, out _);

            // Discoverer for virtual location settings, resolved by its generic interface.
            _virtualLocationsDiscoverer = _serviceRegistry.GetInstance<IServiceConfigurationDiscoverer<VirtualLocationsSettings>>();

            _featureManager = _serviceRegistry.GetInstance<IFeatureManager>();
            // Feature changes go to HandleFeatureChanged from this point onward; earlier changes
            // are not delivered to it.
            _featureManager.FeatureChanged += HandleFeatureChanged;

            _primaryNetworkInterfaceProvider = _serviceRegistry.GetInstance<IPrimaryNetworkInterfaceProvider>();
            // Two handlers on the same provider, one for the primary IPv4 interface and one for
            // the primary IPv4 hardware interface.
            _primaryNetworkInterfaceProvider.PrimaryIPv4NetworkInterfaceChanged +=
                HandlePrimaryIPv4NetworkInterfaceChanged;
            _primaryNetworkInterfaceProvider.PrimaryIPv4HardwareNetworkInterfaceChanged +=
                HandlePrimaryIPv4HardwareNetworkInterfaceChanged;

            _vpnSessionStatistics = _serviceRegistry.GetInstance<IVpnSessionStatistics>();
            // Traffic counter changes are routed to HandleTrafficCountersChanged.
            _vpnSessionStatistics.CountersChanged += HandleTrafficCountersChanged;

            // Attached after the build, so setting the default while the value was created does
            // not reach this handler.
            _virtualLocation.ValueChanged += HandleVirtualLocationChanged;

            // InitializeNotificationChannel receives the registry; it runs before the user
            // settings manager exists.
            InitializeNotificationChannel(_serviceRegistry);

            // Created directly, not resolved; it must exist before the network security manager's
            // settings are registered into it below.
            _userSettingsManager = new UserSettingsManager();

            // Resolved as the internal aggregator interface so that states can be registered into
            // it below.
            _serviceStateAggregator = _serviceRegistry.GetInstance<IServiceStateAggregatorInternal>();

            // Resolved here; the local variable is not used again in the constructor.
            var loggerConfiguration = _serviceRegistry.GetInstance<ILoggerConfiguration>();

            // Attached only now, so GDPR changes made earlier in the constructor do not reach this
            // handler.
            _gdprPolicyAcceptedHolder.ValueChanged += HandleGdprPolicyAcceptedChanged;
            // The proxy uses EnablementsComparer, so HandleSubscriptionChanged runs only when that
            // comparer sees a difference. Every change accepted by the stored value's own comparer
            // goes to the handler subscribed on the next statement.
            _subscriptionProvider.CreateProxy(SubscriptionStatus.EnablementsComparer).ValueChanged +=
                HandleSubscriptionChanged;
            // Every stored change reaches the UI, and the location follows the Premium package.
            _subscriptionProvider.ValueChanged += (sender, args) => UpdateNetworkConnections(args);

            // Assigning the field here is what makes the lazy event tracker and the container's
            // backend factory registration usable. Both read this field only when first used.
            _backendFactory = new BackendFactory(_serviceRegistry, _registryDataContainerFactory, piiValueProviderCatalog);

            // The tracker is initialized before the pending installer events are sent on the next
            // line.
            _backendFactory.InitializeTracker();

            // Runs on the thread pool without being awaited, so the constructor continues while
            // the pending events are sent. Errors from that task do not reach the constructor.
            Task.Run(SendPendingInstallerEventsAsync);

            _metaEventTracker = _serviceRegistry.GetInstance<IMetaEventTracker>();

            _gracefulChecker = _serviceRegistry.GetInstance<IGracefulChecker>();

            _firstRunService = _serviceRegistry.GetInstance<IFirstRunService>();

            // The install info service is resolved and handed straight to TrackAppStartEvent
            // without being kept in a field.
            TrackAppStartEvent(_serviceRegistry.GetInstance<IInstallInfoService>());

            _wlanService = _serviceRegistry.GetInstance<IWlanService>();
            _networkInterfaceCatalog = _serviceRegistry.GetInstance<INetworkInterfaceCatalog>();

            // Resolved by its concrete type through the GlobalPropertiesEventBuilder alias
            // declared in the usings.
            _globalPropertiesEventBuilder = _serviceRegistry.GetInstance<GlobalPropertiesEventBuilder>();

            _authenticationService = _serviceRegistry.GetInstance<IAuthenticationService>();
            // Comes from the backend factory rather than the registry, so it can only be created
            // after the factory is assigned above.
            _purchaseFacade = _backendFactory.CreatePurchaseFacade();

            _bandwidthSettingsProvider = _serviceRegistry.GetInstance<IBandwidthInfoConfigurationProvider>();
            // InitializeBandwidthService receives the registry, after the bandwidth settings
            // provider has been resolved.
            _bandwidthService = InitializeBandwidthService(_serviceRegistry);

            _networkInformationService = _serviceRegistry.GetInstance<IIPInformationService>();

            // Runs after the authentication service has been resolved, and is given the service's
            // registry data container.
            TryPerformAutoLogin(_registryDataContainer);

            // Starts a subscription query with true as its argument and does not wait for it;
            // IgnoreFault keeps a failed query from surfacing here.
            _authenticationService.QuerySubscription(true).IgnoreFault();

            // One object serves as both user settings provider and service states provider, so it
            // is cast to each interface in turn.
            var networkSecurityManager = _serviceRegistry.GetInstance<NetworkSecurityManager>();

            // Each setting the manager reports is registered with the user settings manager
            // created above.
            foreach (var setting in ((IUserSettingsProvider)networkSecurityManager).Query())
            {
                _userSettingsManager.RegisterSetting(setting);
            }

            // Each service state the manager reports is added to the aggregator.
            foreach (var serviceState in ((IServiceStatesProvider)networkSecurityManager).Query())
            {
                _serviceStateAggregator.RegisterState(serviceState);
            }

            // Evaluated on each read, not once. The result is true only when a primary interface
            // is cached and has an IP address, so it is false for a missing interface or a missing
            // address.
            var isPrimaryInterfaceValid = ValueProvider.Create<object, bool>(
                                              () => (_cachedPrimaryInterface != null && _cachedPrimaryInterface.IpAddress != null));

            // Adds the primary interface check to the aggregator alongside the network security
            // states.
            _serviceStateAggregator.RegisterState(new ServiceState(
                                                            ServiceStateKey.IsPrimaryInterfaceValid,
                                                            isPrimaryInterfaceValid));

            _userStatus = _serviceRegistry.GetInstance<IUserStatus>();

            _upsellRequestsManager = _serviceRegistry.GetInstance<IUpsellRequestsManager>();
            // Upsell requests are handled by HandleUpsellRequested from here on.
            _upsellRequestsManager.UpsellRequested += HandleUpsellRequested;

            // Client connect and fault events are attached only after most services have been
            // resolved, so the handlers can use those fields.
            channelEvents.ChannelConnected += HandleClientChannelConnected;
            channelEvents.ChannelFaulted += HandleClientChannelFaulted;

            // Support
            _helpService = _serviceRegistry.GetInstance<IHelpService>();
            // Support services: help, tickets and reviews, resolved one after another and kept in
            // fields.
            _ticketService = _serviceRegistry.GetInstance<ITicketService>();
            _reviewService = _serviceRegistry.GetInstance<IReviewService>();

            // App config
            _appConfigService = _serviceRegistry.GetInstance<IAppConfigService>();
            // AppConfigService was registered in the "Other" module; trialware status changes go
            // to HandleTrialwareStatusChanged.
            _appConfigService.TrialwareStatusChanged += HandleTrialwareStatusChanged;

            // Language
            _languageCodeIso2.ValueChanged += HandleLanguageCodeIso2Changed;

            // The services resolved from here until the migration call are kept in fields without
            // event subscriptions in this constructor.
            _networkConnectivityProvider = _serviceRegistry.GetInstance<INetworkConnectivityProvider>();

            _autoConnectPropertiesProvider = _serviceRegistry.GetInstance<IAutoConnectPropertiesProvider>();

            _latencyService = _serviceRegistry.GetInstance<ILatencyService>();

            _connectedTimeService = _serviceRegistry.GetInstance<IConnectedTimeService>();

            _serverLoadService = _serviceRegistry.GetInstance<IServerLoadService>();

            _promotionsConfiguration = _serviceRegistry.GetInstance<IPromotionsConfiguration>();

            _frameworkUpdateService = _serviceRegistry.GetInstance<IFrameworkUpdateService>();

            // Runs after all services have been resolved; it works on the stored quick locations
            // value created earlier.
            TryMigrateQuickLocations();

            // Update service, paid upsell requests and native crash monitoring are started in this
            // order, each after everything above is in place.
            StartUpdateService();

            TrySetupPaidUpsellRequests();

            StartNativeCrashMonitoring(_serviceRegistry);

            // Set only after all the startup steps above have run.
            _gracefulChecker.IsRunning = true;

            // The connection-broken handler is attached last; the session events service is
            // resolved inline and not kept in a field.
            _serviceRegistry.GetInstance<IVpnSessionEvents>().ConnectionBroken += HandleConnectionBroken;
        }

        #endregion
    }
}
