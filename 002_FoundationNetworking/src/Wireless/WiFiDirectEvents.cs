/*
 * Forwards each WiFiDirectNotification from the shared WLAN service as the single
 * WiFiDirectNotificationArrived event and drops all other notifications. There is no per-subtype
 * split, so this handler has no unexpected-type case that throws.
 */
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal sealed class WiFiDirectEvents : WirelessEventsBase, IWiFiDirectEvents
    {
        public event ValueEventHandler<WiFiDirectNotification> WiFiDirectNotificationArrived;

        public WiFiDirectEvents([NotNull] IWlanService wlanService)
            : base(wlanService)
        {
        }

        protected override void HandleNotificationArrived(object sender, ValueEventArgs<WlanNotification> e)
        {
            if (e.Value is WiFiDirectNotification wlanNotification)
            {
                Emit(WiFiDirectNotificationArrived, wlanNotification);
            }
        }
    }
}
