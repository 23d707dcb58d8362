using System;
using System.Collections.Generic;
using Foundation.Common;
using Foundation.Common.Networking.Wireless;
using Foundation.Common.Networking.Wireless.Notification;

namespace Foundation.Networking.Wireless
{
    /// <summary>The WLAN service: notifications and the wireless interfaces' connections.</summary>
    public interface IWlanService : IDisposable
    {
        /// <summary>Raised for each WLAN notification while at least one Enable is not yet matched by Disable.</summary>
        event ValueEventHandler<WlanNotification> NotificationArrived;

        void Enable();

        void Disable();

        /// <summary>The connected wireless network, or null.</summary>
        WlanAdapterInfo GetActiveWlanAdapterInfo();

        /// <summary>The wireless network of the interface (by GUID), or null.</summary>
        WlanAdapterInfo GetWlanAdapterInfo(Guid interfaceId);

        IEnumerable<WlanConnectionInfo> EnumerateWirelessConnectionInfo();

        bool TryQueryWirelessConnectionInfo(Guid interfaceGuid, out WlanConnectionInfo connectionInfo);
    }
}
