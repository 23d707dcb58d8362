using System.Net;
using Foundation.Common.Networking;

namespace Foundation.Networking.Routing
{
    public interface IStaticRouteService
    {
        /// <summary>Adds a route (a null gateway: on-link); false when the OS refused it.</summary>
        bool AddRoute(IPNetworkPrefix destinationNetwork, IPAddress? gateway, NetworkInterfaceIndex interfaceIndex, int metric);

        /// <summary>Deletes a route; false when the OS refused, e.g. because it is not there.</summary>
        bool DeleteRoute(IPNetworkPrefix destinationNetwork, IPAddress? gateway, NetworkInterfaceIndex interfaceIndex);
    }
}
