using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Networking;
using Foundation.Networking.Routing;
using Foundation.Networking.Vpn;
using NLog;

namespace Foundation.Vpn.Firewall.BypassDomains
{
    /// <summary>
    /// Adds a host route (/32, /128) to an address through the current primary (physical) adapter:
    /// via its gateway of the address's family, or on-link when it has none. Each route is
    /// remembered with its gateway and adapter, so it can be deleted after the connection (and with
    /// it the primary adapter) is gone. Routes go through 002's static routes, which keep them for
    /// pruning after a crash.
    /// </summary>
    internal sealed class BypassRouteService : IBypassRouteService
    {
        private const int RouteMetric = 0;

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IStaticRouteService _staticRouteService;
        private readonly INetworkAdapterInfoService _networkAdapterInfoService;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        private readonly Dictionary<IPAddress, (IPAddress Gateway, NetworkInterfaceIndex InterfaceIndex)> _routes =
            new Dictionary<IPAddress, (IPAddress Gateway, NetworkInterfaceIndex InterfaceIndex)>();

        public BypassRouteService([NotNull] IStaticRouteService staticRouteService,
                                  [NotNull] INetworkAdapterInfoService networkAdapterInfoService,
                                  [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog)
        {
            _staticRouteService = Check.NotNull(staticRouteService, nameof(staticRouteService));
            _networkAdapterInfoService = Check.NotNull(networkAdapterInfoService, nameof(networkAdapterInfoService));
            _networkInterfaceCatalog = Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));
        }

        public bool AddBypassRoute(IPAddress address)
        {
            Check.NotNull(address, nameof(address));

            lock (_routes)
            {
                if (_routes.ContainsKey(address))
                {
                    return true;
                }

                var interfaceIndex = _networkAdapterInfoService.PrimaryAdapterInterfaceIndex;
                if (!_networkInterfaceCatalog.TryGetNetworkInterface(interfaceIndex, out var primary) ||
                    !primary.GetIpAddresses().Any(x => x.Address.AddressFamily == address.AddressFamily && !x.IsAny()))
                {
                    Logger.Warn("No primary adapter with an {0} address (index {1}) to route {2} through", address.AddressFamily, (int) interfaceIndex, address);
                    return false;
                }

                var gateway = primary.GetIPProperties().GatewayAddresses
                                     .Select(x => x.Address)
                                     .FirstOrDefault(x => x.AddressFamily == address.AddressFamily && !x.IsAny());
                var prefix = new IPNetworkPrefix(address, address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
                if (!_staticRouteService.AddRoute(prefix, gateway, interfaceIndex, RouteMetric))
                {
                    return false;
                }

                _routes.Add(address, (gateway, interfaceIndex));
                return true;
            }
        }

        public bool DeleteBypassRoute(IPAddress address)
        {
            Check.NotNull(address, nameof(address));

            lock (_routes)
            {
                if (!_routes.TryGetValue(address, out var route))
                {
                    return false;
                }

                _routes.Remove(address);
                var prefix = new IPNetworkPrefix(address, address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
                return _staticRouteService.DeleteRoute(prefix, route.Gateway, route.InterfaceIndex);
            }
        }
    }
}
