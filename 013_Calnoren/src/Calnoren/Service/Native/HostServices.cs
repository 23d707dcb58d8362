// The service's native, firewall-rule, virtual-adapter, crash-report, licence and update parts that
// the composition root registers. Nothing in the service resolves or calls them, so each is only its
// contract and its class, with no members.
namespace Calnoren.Service.Native
{
    public interface IProcessMonitor { }
    internal sealed class ProcessMonitor : IProcessMonitor { }
    public interface IFirewallDriver { }
    internal sealed class FirewallDriver : IFirewallDriver { }
    public interface IFirewallProxyAccessor { }
    internal sealed class FirewallProxyAccessor : IFirewallProxyAccessor { }
    public interface IFirewallConnectionMonitorAccessor { }
    internal sealed class FirewallConnectionMonitorAccessor : IFirewallConnectionMonitorAccessor { }
    public interface IRouteInfoProvider { }
    internal sealed class RouteInfoProvider : IRouteInfoProvider { }
    public interface IFirewallInterfaceMonitorAccessor { }
    internal sealed class FirewallInterfaceMonitorAccessor : IFirewallInterfaceMonitorAccessor { }
    public interface IFirewallStatementLoader { }
    internal sealed class FloraStatementLoader : IFirewallStatementLoader { }
    public interface IInterfaceConnectivityMonitor { }
    internal sealed class FirewallInterfaceConnectivityMonitor : IInterfaceConnectivityMonitor { }
    public interface ILicenseChecker { }
    internal sealed class LicenseChecker : ILicenseChecker { }
    public interface IPowerChangedProvider { }
    public interface ITimeZoneProvider { }
    internal sealed class ServiceTimeZoneProvider : ITimeZoneProvider { }
    public interface ICalnorenManagementClient { }
    internal sealed class CalnorenManagementClient : ICalnorenManagementClient { }
    public interface IPasswordUpdateChecker { }
    internal sealed class PasswordUpdateChecker : IPasswordUpdateChecker { }
    public interface ISkyNutUpdateService { }
    internal sealed class SkyNutUpdateService : ISkyNutUpdateService { }
    public interface IOtcUpdateService { }
    internal sealed class OtcUpdateService : IOtcUpdateService { }
    public interface ISkyNutSubService { }
    internal sealed class SkyNutSubService : ISkyNutSubService { }
}

namespace Calnoren.Service.Native
{
    using Foundation.Common.Diagnostics;

    public static class CrashReporterLive
    {
        public interface ICrashReportInstaller
        {
            void Install();
        }

        /// <summary>Native crashes end the process without a managed exception; the process's last unhandled exception is what is reported here.</summary>
        internal sealed class CrashReportInstaller : ICrashReportInstaller
        {
            public void Install() => ExceptionPolicy.Setup();
        }
    }
}

namespace Calnoren.Service.Virtualization
{
    public interface IPropertyLockChecker { }
    internal sealed class PropertyLockChecker : IPropertyLockChecker { }
    public interface IVirtualAdapterService { }
    internal sealed class VirtualAdapterService : IVirtualAdapterService { }
}

namespace Calnoren.Service.Virtualization
{
    public static class CmwTap
    {
        public interface ICmwTapDriver { }
        internal sealed class CmwTapDriver : ICmwTapDriver { }
    }
}

namespace Calnoren.Service.VpnRules.StatementLoaders
{
    public interface IStatementLoader { }
    public interface IStatementLoaderCatalog { }
    internal sealed class StatementLoaderCatalog : IStatementLoaderCatalog { }
    public interface IDnsCacheFlushController { }
    internal sealed class FirewallProxyRuleCache : IStatementLoader { }
    internal sealed class BouncerRuleCache : IStatementLoader { }
    internal sealed class CustomBouncerRuleCache : IStatementLoader { }
    internal sealed class ProcessNameSet : IStatementLoader { }
    internal sealed class IpAddressSet : IStatementLoader { }
    internal sealed class MacAddressSet : IStatementLoader { }
    internal sealed class NetworkGatewaySet : IStatementLoader { }
    internal sealed class OtcNodeSet : IStatementLoader { }
    internal sealed class VpnRuleManager : IStatementLoader { }
    internal sealed class DnsCacheFlushStatementLoader : IStatementLoader, IDnsCacheFlushController { }
}

namespace Calnoren.Service.Management.VirtualLocations
{
    public interface IVirtualLocationListProvider { }
    internal sealed class VirtualLocationListProvider : IVirtualLocationListProvider { }
    public interface IVirtualLocationListCatalog { }
    internal sealed class VirtualLocationListCatalog : IVirtualLocationListCatalog { }
    public interface IVirtualLocationListService { }
    internal sealed class VirtualLocationListService : IVirtualLocationListService { }
}

namespace Calnoren.Service.Common.Logging
{
    public interface ILoggerConfiguration { }
    internal sealed class LoggerConfiguration : ILoggerConfiguration { }
}

namespace Calnoren.Service.Core
{
    using System;
    using Foundation.Composition;
    using Foundation.Sdk.Features.Toggling;
    using VpnService;

    /// <summary>The named modules the composition root adds; but for the feature toggles, none registers anything the service uses.</summary>
    internal static class CompositionRegistry
    {
        /// <summary>The product's feature toggles and the resolver of their product conditions.</summary>
        public static readonly Action<ICompositionRegistrar> KunoroFeatureModule = r =>
        {
            r.AppendToSingletonCollection<IFeatureToggleCatalog, ServiceFeatureToggleCatalog>();
            r.AppendToSingletonCollection<IFeatureConditionResolver, ProductConditionResolver>();
        };
        public static readonly Action<ICompositionRegistrar> OsdaLinkModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> MozartModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> BammModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> TrelloModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> SvenModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> NycticorvinaeModule = NoRegistrations;
        public static readonly Action<ICompositionRegistrar> BashozilModule = NoRegistrations;

        private static void NoRegistrations(ICompositionRegistrar registrar)
        {
        }
    }
}
