/*
 * Forwards each independent hardware vendor notification whole to the single
 * IhvNotificationArrived event through the base class's Emit helper. Values of any other type, or
 * null, are ignored without error.
 */
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal sealed class IhvEvents : WirelessEventsBase, IIhvEvents
    {
        public IhvEvents([NotNull] IWlanService wlanService)
            : base(wlanService)
        {
        }

        /// <inheritdoc />
        public event ValueEventHandler<IndependentHardwareVendorNotification> IhvNotificationArrived;

        /// <inheritdoc />
        protected override void HandleNotificationArrived(object sender, ValueEventArgs<Common.Networking.Wireless.Notification.WlanNotification> e)
        {
            switch (e.Value)
            {
                // Forwarding the whole notification means any vendor-specific detail it carries
                // reaches subscribers untouched.
                case IndependentHardwareVendorNotification independentHardwareVendorNotification:
                    this.Emit(this.IhvNotificationArrived, independentHardwareVendorNotification);
                    break;
            }
        }
    }
}
