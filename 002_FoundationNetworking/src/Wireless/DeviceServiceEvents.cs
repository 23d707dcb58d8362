/*
 * Republishes each device-service notification as the single DeviceServiceNotificationArrived
 * event through the base class's Emit helper. Any other notification type, or a null value, is
 * ignored without error.
 */
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal sealed class DeviceServiceEvents : WirelessEventsBase, IDeviceServiceEvents
    {
        public DeviceServiceEvents([NotNull] IWlanService wlanService)
            : base(wlanService)
        {
        }

        /// <inheritdoc />
        public event ValueEventHandler<DeviceServiceNotification> DeviceServiceNotificationArrived;

        /// <inheritdoc />
        protected override void HandleNotificationArrived(object sender, ValueEventArgs<Common.Networking.Wireless.Notification.WlanNotification> e)
        {
            switch (e.Value)
            {
                // There is no inner switch or throwing default here, because the one matched type
                // is forwarded whole.
                case DeviceServiceNotification deviceServiceNotification:
                    this.Emit(this.DeviceServiceNotificationArrived, deviceServiceNotification);
                    break;
            }
        }
    }
}
