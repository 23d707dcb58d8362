/*
 * Lists the machine's network interfaces, turning a NetworkInformationException into a logged
 * error and an empty sequence.
 */
#region Using Directives

#endregion

namespace Foundation.Networking
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;

    using JetBrains.Annotations;

    using NLog;

    #endregion

    internal sealed class NetworkInterfaceCatalog : INetworkInterfaceCatalog
    {
        #region Private Constants

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger(); //-V3090

        #endregion

        #region INetworkInterfaceCatalog Members

        public IEnumerable<NetworkInterface> GetAllNetworkInterfaces()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException ex)
            {
                // Callers cannot tell this failure from a machine with no interfaces. Exceptions
                // of other types are not caught and reach the caller.
                Logger.Error(ex, "Failed to GetAllNetworkInterfaces");
                return Enumerable.Empty<NetworkInterface>();
            }
        }

        #endregion
    }
}
