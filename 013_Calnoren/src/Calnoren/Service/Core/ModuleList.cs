namespace Foundation.Backend
{
    using Foundation.Composition;
    using Calnoren.Service.Backend.Purchase;
    using Calnoren.Service.Core;

    /// <summary>The backend's login and purchase-flag services.</summary>
    public sealed class BackendModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<ITempFlagService, TempFlagService>();
            registrar.RegisterSingleton<ILoginService, LoginService>();
            registrar.RegisterSingleton<Calnoren.Service.Backend.BackendClient>();
        }
    }
}

namespace Calnoren.Service.Backend
{
    using Foundation.Composition;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Core;
    using Calnoren.Service.Management;

    /// <summary>The product's own services: authentication, first run, configuration and the service's states.</summary>
    public sealed class CalnorenBackendModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IAuthenticationService, AuthenticationService>();
            registrar.RegisterSingleton<IFirstRunService, FirstRunService>();
            registrar.RegisterSingleton<IConfigurationManager, ConfigurationManager>();
            registrar.RegisterSingleton<DiagnosticsData>();
            registrar.RegisterSingleton<IServiceStateAggregatorInternal, ServiceStateAggregator>();
            registrar.RegisterSingleton<NetworkSecurityManager>();
            registrar.RegisterSingleton<Foundation.Common.Events.IEventBus, Foundation.Common.Events.EventBus>();
            registrar.RegisterSingleton<Calnoren.Service.Common.Logging.ILoggerConfiguration, Calnoren.Service.Common.Logging.LoggerConfiguration>();
        }
    }
}

namespace Calnoren.Service.DataPath
{
    using Foundation.Common.Data.Persistence;
    using Foundation.Composition;
    using Calnoren.Common.Support;

    /// <summary>The service's data containers: the catalog, and its system container as the container the parts store in.</summary>
    public sealed class DataPathModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IDataContainerCatalog, DataContainerCatalog>();
            registrar.RegisterSingleton(typeof(IDataContainer), r => r.GetInstance<IDataContainerCatalog>().SystemDataContainer);
        }
    }
}

namespace Foundation.Vpn.BandwidthLimit
{
    using Foundation.Composition;
    using Calnoren.Service.Core;

    public sealed class BandwidthLimitModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IBandwidthService, BandwidthService>();
            registrar.RegisterSingleton<IBandwidthInfoConfigurationProvider, BandwidthInfoConfigurationProvider>();
        }
    }
}

namespace Foundation.Update
{
    using Foundation.Composition;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Core;

    public sealed class UpdateModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar) => registrar.RegisterSingleton<IFrameworkUpdateService, FrameworkUpdateService>();
    }
}

namespace Calnoren.Service.Support
{
    using Foundation.Common.Data;
    using Foundation.Composition;
    using Foundation.Vpn.Firewall.BypassDomains;
    using Calnoren.Common.Support;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Service.Core;

    /// <summary>The help centre, tickets and reviews, and the user's bypass domains from the general settings.</summary>
    public sealed class SupportModule : ICompositionModule
    {
        public SupportModule(IValueProviderRegistrar valueProviderRegistrar)
        {
        }

        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IHelpService, HelpService>();
            registrar.RegisterSingleton<ITicketService, TicketService>();
            registrar.RegisterSingleton<IReviewService, ReviewService>();
            registrar.RegisterSingleton<IBypassDomainsSettings, BypassDomainsSettingsAdapter>();
        }
    }
}

namespace Foundation.Premium
{
    using Foundation.Common.Data;
    using Foundation.Composition;
    using Foundation.Promotions;
    using Calnoren.Service.Core;

    public sealed class PremiumModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar) => registrar.RegisterSingleton<IUserStatus, UserStatus>();
    }

    public sealed class UpsellModule : ICompositionModule
    {
        public UpsellModule(IValueProviderRegistrar valueProviderRegistrar)
        {
        }

        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IUpsellRequestsManager, UpsellRequestsManager>();
            registrar.RegisterSingleton<IPromotionsConfiguration, PromotionsConfiguration>();
            registrar.RegisterSingleton<IPromotionsService, PromotionsService>();
        }
    }
}

namespace Foundation.NativeCrashReport
{
    using Foundation.Composition;

    /// <summary>Native crash reports: nothing of it is resolved by the service.</summary>
    public sealed class NativeCrashReportModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
        }
    }
}

namespace Foundation.Analytics
{
    using Foundation.Composition;

    /// <summary>Analytics: nothing of it is resolved by the service.</summary>
    public sealed class AnalyticsModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
        }
    }
}

namespace Foundation.Vpn.Analytics
{
    using Foundation.Composition;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Core;

    /// <summary>The connection's latency, connected time and server load.</summary>
    public sealed class VpnAnalyticsModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<ILatencyService, LatencyService>();
            registrar.RegisterSingleton<IConnectedTimeService, ConnectedTimeService>();
            registrar.RegisterSingleton<IServerLoadService, ServerLoadService>();
        }
    }
}

namespace Calnoren.Service.Common.ConnectTo
{
    using Foundation.Composition;
    using Foundation.Networking;
    using Calnoren.Service.Backend.VpnConnection;
    using Calnoren.Service.Core;
    using Calnoren.Service.VPN.Helper;

    /// <summary>Connecting: the channel's connection service, and auto-connect following the network settings.</summary>
    public sealed class ConnectToModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IVpnConnectionService, VpnConnectionService>();
            registrar.RegisterSingletonDecorator<IAutoConnectPropertiesProvider, AutoConnectPropertiesProviderDecorator>();
        }
    }
}

namespace Foundation.Tracking
{
    using Foundation.Composition;
    using Calnoren.Service.Common;
    using Calnoren.Service.Core;
    using VpnService;

    /// <summary>Meta events, the global properties of events, the install time and whether the last run ended gracefully.</summary>
    public sealed class TrackingModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
            registrar.RegisterSingleton<IMetaEventTracker, MetaEventTracker>();
            registrar.RegisterSingleton<Foundation.Installer.Common.Tracking.GlobalPropertiesEventBuilder>();
            registrar.RegisterSingleton<IInstallInfoService, InstallInfoService>();
            registrar.RegisterSingleton<IGracefulChecker, ServiceRunState>();
        }
    }
}
