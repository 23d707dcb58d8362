using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.OneX;

namespace Foundation.Networking.Wireless
{
    /// <summary>The 802.1X module's WLAN notifications, one event per kind.</summary>
    public interface IOneXEvents : IDisposable
    {
        event ValueEventHandler<AuthenticationRestartedNotification> AuthenticationRestarted;

        event ValueEventHandler<StatusChangedNotification> StatusChanged;
    }
}
