using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.Routing
{
    /// <summary>
    ///     Provides events for the changes in the <see cref="RoutingTable" />.
    /// </summary>
    internal sealed class RoutingTableEvents : IRoutingTableEvents
    {
        /// <summary>
        /// Turns routing table notifications into added, removed and changed events. Construction
        /// enables the source, so Dispose must be called to release it.
        /// </summary>
        public RoutingTableEvents(IRoutingTableNotificationSource notificationSource)
        {
            NotificationSource = notificationSource.NotNull(nameof(notificationSource));
            // Subscribing before enabling means no notification raised right after enabling can be
            // missed.
            NotificationSource.RoutingTableChanged += HandleRoutingTableChanged;
            NotificationSource.Enable();
        }

        public event ValueEventHandler<IPForwardRow>? RowAdded;


        public event ValueEventHandler<IPForwardRow>? RowRemoved;

        public event ValueEventHandler<IPForwardRow>? RowChanged;

        private IRoutingTableNotificationSource NotificationSource { get; }

        /// <summary>
        ///     Stops listening to network change notifications.
        /// </summary>
        public void Dispose()
        {
            // Disable only releases the native registration when the last subscriber disables.
            NotificationSource.Disable();
            NotificationSource.RoutingTableChanged -= HandleRoutingTableChanged;
        }

        /// <summary>
        ///     Emits a proper event when the routing table notification source signals a change.
        /// </summary>
        /// <param name="sender">The routing table notification source.</param>
        /// <param name="e">The changed row.</param>
        private void HandleRoutingTableChanged([CanBeNull] object? sender, IPForwardRowEventArgs e)
        {
            ValueEventHandler<IPForwardRow>? handler;

            // Initial notifications never reach here, so anything other than Add, Delete or
            // Parameter throws on the notifying thread.
            switch (e.Type)
            {
                case MibNotificationType.Add:
                    handler = RowAdded;
                    break;
                case MibNotificationType.Delete:
                    handler = RowRemoved;
                    break;
                case MibNotificationType.Parameter:
                    handler = RowChanged;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.Type), e.Type, "Unexpected routing table notification type.");
            }

            handler.SafeEmit(this, e.IPForwardRow);
        }
    }
}
