using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;

namespace Foundation.Networking.Wireless
{
    /// <summary>The independent hardware vendor's WLAN notifications.</summary>
    public interface IIhvEvents : IDisposable
    {
        event ValueEventHandler<IndependentHardwareVendorNotification> IhvNotificationArrived;
    }
}
