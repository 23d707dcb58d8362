/*
 * Adds and deletes routes in the system routing table. A NetworkInformationException from either
 * call becomes a false result and a warning in the log. No state is kept between calls, and
 * exceptions of any other type still reach the caller.
 */
using System.Net;
using System.Net.NetworkInformation;
using Foundation.Annotations;
using Foundation.Common.Networking;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Networking.Routing
{
    /// <inheritdoc />
    internal sealed class StaticRouteService : IStaticRouteService
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <inheritdoc />
        public bool AddRoute(
            IPNetworkPrefix destinationNetwork,
            IPAddress? gateway,
            NetworkInterfaceIndex interfaceIndex,
            int metric)
        {
            try
            {
                Common.Networking.RoutingTable.AddRoute(destinationNetwork, gateway, interfaceIndex, metric);
                return true;
            }
            catch (NetworkInformationException ex)
            {
                // The warning names the destination and gateway; the interface index and metric
                // are not logged.
                Logger.Warn(ex, "Failed to add route {0}->{1}", destinationNetwork, gateway);
                // With false, PruneStaticRouteServiceDecorator does not record the route as added.
                return false;
            }
        }

        /// <inheritdoc />
        public bool DeleteRoute(IPNetworkPrefix destinationNetwork, IPAddress? gateway, NetworkInterfaceIndex interfaceIndex)
        {
            try
            {
                Common.Networking.RoutingTable.DeleteRoute(destinationNetwork, gateway, interfaceIndex);
                return true;
            }
            catch (NetworkInformationException ex)
            {
                Logger.Warn(ex, "Failed to delete route {0}->{1}", destinationNetwork, gateway);
                // With false, PruneStaticRouteServiceDecorator keeps the route in its set of added
                // entries.
                return false;
            }
        }
    }
}
