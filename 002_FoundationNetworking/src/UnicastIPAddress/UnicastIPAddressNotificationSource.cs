using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Interop;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Networking.UnicastIPAddress
{
    /// <summary>
    /// Wraps the native unicast address change notification and shares one registration among all
    /// enabled users by counting subscriptions.
    /// </summary>
    internal sealed class UnicastIPAddressNotificationSource : IUnicastIPAddressNotificationSource
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The delegate is kept in a field so it lives as long as the native registration that
        /// calls it; a delegate made inline could be collected while still registered.
        /// </summary>
        [NotNull]
        private readonly Common.Networking.UnicastIPAddress.UnicastIPAddressChangeCallback _callback;

        [CanBeNull]
        private SafeHandle? _notificationHandle;

        /// <summary>
        /// Counts Enable calls minus Disable calls. The registration exists only while this is
        /// above zero.
        /// </summary>
        private long _subscriptions;

        /// <summary>
        /// Held by Enable and Disable, so a registration and a release made at once on two threads
        /// do not cross.
        /// </summary>
        private readonly object _subscriptionsLock = new object();

        public UnicastIPAddressNotificationSource()
        {
            _callback = HandleUnicastIPAddressChanged;
        }

        /// <inheritdoc/>
        public event EventHandler<UnicastIPAddressRowEventArgs>? UnicastIPAddressChanged;

        /// <inheritdoc/>
        public void Disable()
        {
            // Only the call that brings the count to zero releases the handle. Calling Disable
            // more often than Enable drives the count negative, and the next Enable then registers
            // nothing.
            lock (_subscriptionsLock)
            {
                if (Interlocked.Decrement(ref _subscriptions) != 0) return;

                _notificationHandle?.Dispose();
                _notificationHandle = null;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _notificationHandle?.Dispose();
        }

        /// <inheritdoc/>
        public void Enable()
        {
            // Only the first subscriber, taking the count from zero to one, registers.
            lock (_subscriptionsLock)
            {
                if (Interlocked.Increment(ref _subscriptions) != 1) return;

                _notificationHandle = Common.Networking.UnicastIPAddress.NotifyUnicastIPAddressChange(AddressFamily.Unspecified, _callback, null, false);
            }
        }

        /// <summary>
        ///     Is called when network address information changes.
        /// </summary>
        /// <param name="context">The caller context.</param>
        /// <param name="row">The IP interface row.</param>
        /// <param name="type">The notification type.</param>
        private void HandleUnicastIPAddressChanged(IntPtr context, Common.Networking.UnicastIPAddressRow row, Common.Networking.MibNotificationType type)
        {
            Logger.Trace(
                CultureInfo.InvariantCulture,
                "{0}({1} = {2}, {3} = {4})",
                nameof(HandleUnicastIPAddressChanged),
                nameof(row.InterfaceIndex),
                row.InterfaceIndex,
                nameof(type),
                type);

            // Initial notifications carry no change, so they raise no event.
            if (type == Common.Networking.MibNotificationType.Initial) return;

            // A deleted row can no longer be queried, so it is passed on as received. Other rows
            // are re-read to get their current fields.
            if (type != Common.Networking.MibNotificationType.Delete)
            {
                try
                {
                    row = Common.Networking.UnicastIPAddress.GetUnicastIPAddressEntry(row);
                }
                catch (Win32Exception ex) when ((Win32Error) ex.NativeErrorCode == Win32Error.ERROR_NOT_FOUND)
                {
                    // The address was already removed.
                    // Used the only instance we have left.
                    // Nothing has to be done here.
                }
            }

            // This runs on the notification callback thread, not on the thread that called Enable.
            UnicastIPAddressChanged.SafeInvoke(
                this, new UnicastIPAddressRowEventArgs(row, type));
        }
    }
}
