/*
 * Registers the networking services with the composition registrar, each as a singleton, so every
 * consumer of an interface shares one instance. Each decorator registration comes after the plain
 * registration of the same interface. The DNS-probe fallback for internet checks is added only
 * under the OS condition described below.
 */
#region Using Directives

using System;

using Foundation.Composition;
using Foundation.Networking.DomainName;
using Foundation.Networking.DomainName.Internal;
using Foundation.Networking.Internet;
using Foundation.Networking.IPInterface;
using Foundation.Networking.Routing;
using Foundation.Networking.UnicastIPAddress;
using Foundation.Networking.Web;
using Foundation.Networking.Wireless;

using JetBrains.Annotations;

using FA = Foundation.Annotations;

#endregion

namespace Foundation.Networking
{
    [UsedImplicitly, PublicAPI]
    public sealed class NetworkingModule : ICompositionModule
    {
        #region ICompositionModule Members

        public void Register(ICompositionRegistrar registrar)
        {
            FA.Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<INetworkInterfaceCatalog, NetworkInterfaceCatalog>();
            // NetworkConnectivityProvider depends on IInternetConnectionCheckingStrategy,
            // registered further down. As a singleton, its COM object and the state seeded by
            // Initialize are shared by all consumers.
            registrar.RegisterSingleton<INetworkConnectivityProvider, NetworkConnectivityProvider>();

            registrar.RegisterSingleton<IWlanService, WlanService>();
            registrar.RegisterSingleton<INetworkSecurityService, NetworkSecurityService>();

            // Each event interface gets its own singleton implementation, so all subscribers to
            // one kind of event attach to the same object.
            registrar.RegisterSingleton<IAutoConfigurationEvents, AutoConfigurationEvents>();
            registrar.RegisterSingleton<IHostedNetworkEvents, HostedNetworkEvents>();
            registrar.RegisterSingleton<IMediaSpecificEvents, MediaSpecificEvents>();
            registrar.RegisterSingleton<IOneXEvents, OneXEvents>();
            registrar.RegisterSingleton<IDeviceServiceEvents, DeviceServiceEvents>();
            registrar.RegisterSingleton<IIhvEvents, IhvEvents>();
            registrar.RegisterSingleton<IWiFiDirectEvents, WiFiDirectEvents>();

            registrar.RegisterSingleton<IIPInterfaceNotificationSource, IPInterfaceNotificationSource>();
            registrar.RegisterSingleton<IIPInterfaceEvents, IPInterfaceEvents>();

            registrar.RegisterSingleton<IRoutingTableNotificationSource, RoutingTableNotificationSource>();
            registrar.RegisterSingleton<IRoutingTableEvents, RoutingTableEvents>();

            registrar.RegisterSingleton<IUnicastIPAddressNotificationSource, UnicastIPAddressNotificationSource>();
            registrar.RegisterSingleton<IUnicastIPAddressEvents, UnicastIPAddressEvents>();

            // NetworkEvents subscribes to COM notifications in its constructor, so as a singleton
            // there is one subscription however many consumers resolve it.
            registrar.RegisterSingleton<INetworkEvents, NetworkEvents>();

            registrar.RegisterSingleton<IPrimaryNetworkInterfaceProvider, PrimaryNetworkInterfaceProvider>();

            // Default internet-checking strategy on every platform; the block below may add a
            // fallback decorator over it.
            registrar.RegisterSingleton<IInternetConnectionCheckingStrategy, NetworkAwarenessServiceInternetConnectionCheckingStrategy>();

            // Only when the reported Windows version is exactly 6.1 is the DNS probe added as a
            // fallback (elsewhere, e.g. under Mono, OSVersion is the kernel's version).
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
            {
                // Registered under its concrete type rather than an interface, so it can be
                // resolved by that type without replacing the IInternetConnectionCheckingStrategy
                // registration above.
                registrar.RegisterSingleton<DnsProbeInternetConnectionCheckingStrategy>();
                // Comes after the base registration of the same interface, matching the order used
                // for IStaticRouteService below.
                registrar.RegisterSingletonDecorator<IInternetConnectionCheckingStrategy, FallbackInternetConnectionCheckingStrategy>();
            }

            registrar.RegisterSingleton<IDnsPacketParser, DnsPacketParser>();
            registrar.RegisterSingleton<IDnsCacheService, DnsCacheService>();

            registrar.RegisterSingleton<IStaticRouteService, StaticRouteService>();
            // The decorator registration follows the plain IStaticRouteService registration, as
            // with the fallback strategy above.
            registrar.RegisterSingletonDecorator<IStaticRouteService, PruneStaticRouteServiceDecorator>();

            // As a singleton, flag changes made through one consumer are seen by all others.
            registrar.RegisterSingleton<IAutoConnectPropertiesProvider, AutoConnectPropertiesProvider>();

            registrar.RegisterSingleton<IIPInformationService, IPInformationService>();
        }

        #endregion
    }
}
