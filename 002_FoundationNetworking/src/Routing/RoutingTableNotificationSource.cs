using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Interop;
using Foundation.Common.Networking;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Networking.Routing
{
    /// <summary>
    /// Shares one native route change registration among all subscribers by counting Enable and
    /// Disable calls.
    /// </summary>
    internal sealed class RoutingTableNotificationSource : IRoutingTableNotificationSource
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keeps the callback delegate alive for as long as the native registration can call it.
        /// </summary>
        [NotNull]
        private readonly Common.Networking.RoutingTable.IPForwardChangeCallback _callback;

        [CanBeNull]
        private SafeHandle? _notificationHandle;

        private long _subscriptions;

        /// <summary>
        /// Held by Enable and Disable, so a registration and a release made at once on two threads
        /// do not cross.
        /// </summary>
        private readonly object _subscriptionsLock = new object();

        public RoutingTableNotificationSource()
        {
            _callback = HandleRoutingTableChanged;
        }

        /// <summary>
        ///     Emmited when the routing table changes.
        /// </summary>
        public event EventHandler<IPForwardRowEventArgs>? RoutingTableChanged;

        /// <summary>
        ///     Stops listening to notifications.
        /// </summary>
        public void Disable()
        {
            // Only the decrement that reaches zero releases the handle. Calling Disable more often
            // than Enable leaves the count negative.
            lock (_subscriptionsLock)
            {
                if (Interlocked.Decrement(ref _subscriptions) != 0) return;

                _notificationHandle?.Dispose();
                _notificationHandle = null;
            }
        }

        public void Dispose()
        {
            _notificationHandle?.Dispose();
        }

        public void Enable()
        {
            // Only the first subscriber registers with the system.
            lock (_subscriptionsLock)
            {
                if (Interlocked.Increment(ref _subscriptions) != 1) return;

                _notificationHandle =
                    Common.Networking.RoutingTable.NotifyRouteChange(AddressFamily.Unspecified, _callback, null, false);
            }
        }

        /// <summary>
        ///     Is called when a routing change is detected.
        /// </summary>
        /// <param name="context">The caller context.</param>
        /// <param name="row">The route entry.</param>
        /// <param name="type">The notification type.</param>
        private void HandleRoutingTableChanged(
            IntPtr context,
            IPForwardRow row,
            MibNotificationType type)
        {
            Logger.Trace(
                CultureInfo.InvariantCulture,
                "{0}({1} = {2}, {3} = {4})",
                nameof(HandleRoutingTableChanged),
                nameof(row.InterfaceIndex),
                row.InterfaceIndex,
                nameof(type),
                type);

            // Initial notifications carry no change, so they raise no event.
            if (type == MibNotificationType.Initial) return;

            // A deleted route cannot be queried again. For other types the current entry is read
            // back, keeping the received row if it has already vanished.
            if (type != MibNotificationType.Delete)
            {
                try
                {
                    row = Common.Networking.RoutingTable.GetIPForwardEntry(row);
                }
                catch (Win32Exception ex) when ((Win32Error) ex.NativeErrorCode == Win32Error.ERROR_NOT_FOUND)
                {
                    // The route was already removed from the routing table.
                    // Used the only instance we have left.
                    // Nothing has to be done here.
                }
            }

            RoutingTableChanged.SafeInvoke(
                this, new IPForwardRowEventArgs(row, type));
        }
    }
}
