/*
 * Forwards 802.1X notifications from the shared WLAN service as two typed events,
 * AuthenticationRestarted and StatusChanged. Subscription, enabling and disposal come from
 * WirelessEventsBase. HandleNotificationArrived drops anything that is not a OneXNotification.
 */
using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using Foundation.Common.Networking.Wireless.Notification.OneX;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal sealed class OneXEvents : WirelessEventsBase, IOneXEvents
    {
        public event ValueEventHandler<AuthenticationRestartedNotification> AuthenticationRestarted;
        public event ValueEventHandler<StatusChangedNotification> StatusChanged;

        public OneXEvents(IWlanService wlanService)
            : base(wlanService)
        {
        }

        protected override void HandleNotificationArrived(object sender, ValueEventArgs<WlanNotification> e)
        {
            var wlanNotification = e.Value as OneXNotification;
            if (wlanNotification != null)
            {
                switch (wlanNotification)
                {
                    case AuthenticationRestartedNotification authenticationRestartedNotification:
                        Emit(AuthenticationRestarted, authenticationRestartedNotification);
                        break;

                    case StatusChangedNotification statusChangedNotification:
                        Emit(StatusChanged, statusChangedNotification);
                        break;

                    // A OneXNotification subtype other than the two above ends here. The exception
                    // is not caught in this class and goes back to the code that raised the
                    // service's NotificationArrived.
                    default:
                        throw new ArgumentOutOfRangeException("notification",
                            wlanNotification, "Unexpected 802.1X module notification type.");
                }
            }
        }
    }
}
