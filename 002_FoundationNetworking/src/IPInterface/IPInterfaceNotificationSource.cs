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

namespace Foundation.Networking.IPInterface
{
    /// <summary>
    /// Shares one native interface change registration among all subscribers by counting Enable
    /// and Disable calls.
    /// </summary>
    internal sealed class IPInterfaceNotificationSource : IIPInterfaceNotificationSource
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The delegate field keeps the callback alive for as long as it is registered with the
        /// system.
        /// </summary>
        [NotNull]
        private readonly Common.Networking.IPInterface.IPInterfaceChangeCallback _callback;

        [CanBeNull]
        private SafeHandle? _notificationHandle;

        private long _subscriptions;

        /// <summary>
        /// Held by Enable and Disable, so a registration and a release made at once on two threads
        /// do not cross.
        /// </summary>
        private readonly object _subscriptionsLock = new object();

        public IPInterfaceNotificationSource()
        {
            _callback = HandleIPInterfaceChanged;
        }

        /// <inheritdoc />
        public event EventHandler<IPInterfaceRowEventArgs>? IPInterfaceChanged;

        /// <inheritdoc/>
        public void Disable()
        {
            // Only the decrement that reaches zero releases the handle.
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

        /// <inheritdoc />
        public void Enable()
        {
            // Only the first subscriber registers with the system.
            lock (_subscriptionsLock)
            {
                if (Interlocked.Increment(ref _subscriptions) != 1) return;

                _notificationHandle = Common.Networking.IPInterface.NotifyIpInterfaceChange(AddressFamily.Unspecified, _callback, null, false);
            }
        }

        /// <summary>
        ///     Is called when an IP interface changes.
        /// </summary>
        /// <param name="context">The caller context.</param>
        /// <param name="row">The IP interface row.</param>
        /// <param name="type">The notification type.</param>
        private void HandleIPInterfaceChanged(
            IntPtr context,
            IPInterfaceRow row,
            MibNotificationType type)
        {
            Logger.Trace(
                CultureInfo.InvariantCulture,
                "{0}({1} = {2}, {3} = {4})",
                nameof(HandleIPInterfaceChanged),
                nameof(row.InterfaceIndex),
                row.InterfaceIndex,
                nameof(type),
                type);

            // Initial notifications carry no change, so they raise no event.
            if (type == MibNotificationType.Initial) return;

            // A deleted interface cannot be queried again. For other types the current state is
            // read back, keeping the received row if the device has already gone.
            if (type != MibNotificationType.Delete)
            {
                try
                {
                    row = Common.Networking.IPInterface.GetInterface(row);
                }
                catch (Win32Exception ex) when ((Win32Error) ex.NativeErrorCode == Win32Error.ERROR_NOT_FOUND)
                {
                    // The interface device was pulled out before we got here.
                    // Used the only instance we have left.
                    // Nothing has to be done here.
                }
            }

            IPInterfaceChanged.SafeInvoke(
                this, new IPInterfaceRowEventArgs(row, type));
        }
    }
}
