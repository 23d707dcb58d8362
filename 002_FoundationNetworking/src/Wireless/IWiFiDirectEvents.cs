using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;

namespace Foundation.Networking.Wireless
{
    /// <summary>The Wi-Fi Direct WLAN notifications.</summary>
    public interface IWiFiDirectEvents : IDisposable
    {
        event ValueEventHandler<WiFiDirectNotification> WiFiDirectNotificationArrived;
    }
}
