/*
 * Republishes the change notifications of a unicast IP address notification source as three typed
 * events for added, changed and removed address rows. The constructor attaches its handler before
 * enabling the source. Dispose disables the source before detaching the handler, so one instance
 * holds one subscription on the source for its lifetime. Each notification is routed by its type,
 * and the row is passed on as received.
 */
using System;
using Foundation.Annotations;
using Foundation.Common;
using JetBrains.Annotations;

namespace Foundation.Networking.UnicastIPAddress
{
    internal sealed class UnicastIPAddressEvents : IUnicastIPAddressEvents
    {
        public UnicastIPAddressEvents(IUnicastIPAddressNotificationSource notificationSource)
        {
            NotificationSource = notificationSource.NotNull(nameof(notificationSource));
            NotificationSource.UnicastIPAddressChanged += HandleUnicastIPAddressChanged;
            // With the shown source, Enable is counted, so several event objects sharing one
            // source keep it registered until the last of them disables it.
            NotificationSource.Enable();
        }

        public event ValueEventHandler<Common.Networking.UnicastIPAddressRow>? RowAdded;

        public event ValueEventHandler<Common.Networking.UnicastIPAddressRow>? RowChanged;

        public event ValueEventHandler<Common.Networking.UnicastIPAddressRow>? RowRemoved;

        private IUnicastIPAddressNotificationSource NotificationSource { get; }

        /// <summary>
        ///     Stops listening to network change notifications.
        /// </summary>
        public void Dispose()
        {
            // This Disable pairs with the single Enable made in the constructor.
            NotificationSource.Disable();
            NotificationSource.UnicastIPAddressChanged -= HandleUnicastIPAddressChanged;
        }

        /// <summary>
        ///     Emits a proper event when the unicast ip address notification source signals a change.
        /// </summary>
        /// <param name="sender">The unicast IP address notification source.</param>
        /// <param name="e">The changed row.</param>
        private void HandleUnicastIPAddressChanged([CanBeNull] object? sender, UnicastIPAddressRowEventArgs e)
        {
            ValueEventHandler<Common.Networking.UnicastIPAddressRow>? handler;

            // The shown notification source drops Initial before raising its event, so the default
            // branch is reached only for some other, unexpected type.
            switch (e.Type)
            {
                case Common.Networking.MibNotificationType.Add:
                    handler = RowAdded;
                    break;
                case Common.Networking.MibNotificationType.Delete:
                    handler = RowRemoved;
                    break;
                case Common.Networking.MibNotificationType.Parameter:
                    handler = RowChanged;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.Type), e.Type, "Unexpected unicast IP address notification type.");
            }

            // Subscribers get this object as sender and the row alone; the notification type is
            // carried by the choice of event.
            handler.SafeEmit(this, e.UnicastIPAddressRow);
        }
    }
}
