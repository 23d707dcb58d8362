/*
 * Reports whether the Wi-Fi connection behind an interface GUID is secure: it turns the GUID into
 * an interface index, moves to the lowest interface in the stack, and asks the WLAN service for
 * that adapter's connection info. Every failure path returns false.
 */
using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Common.Networking.Wireless;
using Foundation.Networking.Wireless;
using System;
using System.Net.NetworkInformation;

namespace Foundation.Networking
{
    internal sealed class NetworkSecurityService : INetworkSecurityService
    {
        private readonly IWlanService _wlanService;

        public NetworkSecurityService([NotNull] IWlanService wlanService)
        {
            _wlanService = Check.NotNull(wlanService, nameof(wlanService));
        }

        public bool IsWirelessNetworkSafe(Guid interfaceId)
        {
            NetworkInterfaceIndex index;
            if (!NetworkInterfaceIndexExtensions.TryCreateFromGuid(interfaceId, out index))
            {
                return false;
            }

            // The type check and the GUID sent to the WLAN service both use this lowered index,
            // not the one built from interfaceId.
            index = index.GetTheLowestInterfaceInStack();
            if (index.GetNetworkInterfaceType() == NetworkInterfaceType.Wireless80211)
            {
                Guid guid = index.GetNetworkInterfaceGuid();
                WlanConnectionInfo wlanConnectionInfo;
                if (_wlanService.TryQueryWirelessConnectionInfo(guid, out wlanConnectionInfo))
                {
                    return wlanConnectionInfo.IsSecure;
                }
            }
            // Non-wireless interfaces and failed queries both land here, so false can mean either
            // insecure or unknown.
            return false;
        }
    }
}
