/*
 * Common base of the wireless event dispatchers. The constructor attaches the subclass's handler
 * to the WLAN service's NotificationArrived and then calls Enable. Dispose undoes both steps, only
 * the first time it runs. Each live instance therefore holds one Enable on the service until it is
 * disposed.
 */
using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal abstract class WirelessEventsBase : IDisposable
    {
        private IWlanService WlanService { get; }

        private bool _disposed;

        protected WirelessEventsBase([NotNull] IWlanService wlanService)
        {
            WlanService = Check.NotNull(wlanService, nameof(wlanService));
            // The handler is attached before Enable, so it is already subscribed by the time
            // Enable registers for notifications.
            WlanService.NotificationArrived += HandleNotificationArrived;
            WlanService.Enable();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void HandleNotificationArrived(object sender, ValueEventArgs<WlanNotification> e);

        protected void Emit<TData>(ValueEventHandler<TData> handler, TData value)
        {
            handler.SafeEmit(this, value);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first disposal gives back this object's subscription.
            if (disposing && !_disposed)
            {
                _disposed = true;
                WlanService.Disable();
                WlanService.NotificationArrived -= HandleNotificationArrived;
            }
        }
    }
}
