using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;

namespace Foundation.Networking.Wireless
{
    /// <summary>The device service's WLAN notifications.</summary>
    public interface IDeviceServiceEvents : IDisposable
    {
        event ValueEventHandler<DeviceServiceNotification> DeviceServiceNotificationArrived;
    }
}
