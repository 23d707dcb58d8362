/*
 * Wraps one native WLAN client that is opened lazily on first use. Enable and Disable are
 * reference counted under a lock. The first Enable registers the callback for all notification
 * sources and for virtual station notifications, and the Disable that brings the count back to
 * zero unregisters them. Each delivered notification is forwarded through NotificationArrived. The
 * query methods log a missing client or an expected Win32 error and turn it into null, empty or
 * false, and they also report other COM and Win32 failures.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Interop;
using Foundation.Common.Networking;
using Foundation.Common.Networking.Wireless;
using Foundation.Common.Networking.Wireless.Notification;
using JetBrains.Annotations;
using NLog;
using static Foundation.Common.Networking.Wlan;

namespace Foundation.Networking.Wireless
{
    internal sealed class WlanService : IWlanService
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor, so Enable and Disable pass the same delegate instance,
        /// and it stays referenced for this service's lifetime.
        /// </summary>
        private readonly WlanNotificationCallback _wlanNotificationCallback;
        /// <summary>
        /// Passing true makes creation thread-safe and one-time. The factory's result is kept even
        /// when it is null, so a client that failed to open is never retried. An exception that
        /// escapes the factory is cached as well and rethrown on every Value access.
        /// </summary>
        private readonly Lazy<WlanClient> _clientHandle;
        /// <summary>
        /// Counts Enable calls not yet matched by Disable. Only the steps from 0 to 1 and from 1 to
        /// 0 touch the native registration.
        /// </summary>
        private long _subscriptions;
        // Held by Enable and Disable, so a registration and an unregistration do not cross.
        private readonly object _subscriptionsLock = new object();

        public event ValueEventHandler<WlanNotification> NotificationArrived;

        public WlanService()
        {
            _clientHandle = new Lazy<WlanClient>(ClientHandleFactory, true);
            _wlanNotificationCallback = HandleWlanNotification;
        }

        /// <summary>
        /// Catches a missing native library first, then the Win32 errors listed in ShouldIgnore
        /// (only warned), then any other COMException or Win32Exception (logged and reported). Any
        /// other exception leaves the factory.
        /// </summary>
        private static WlanClient ClientHandleFactory()
        {
            try
            {
                return OpenClient();
            }
            catch (DllNotFoundException ex)
            {
                Logger.Error(ex);
            }
            catch (ExternalException ex) when (ShouldIgnore(ex))
            {
                Logger.Warn(ex);
            }
            catch (ExternalException ex) when (ShouldReport(ex))
            {
                Logger.Error(ex);
                ExceptionPolicy.ReportException(ex);
            }

            return null;
        }

        private static bool ShouldReport(ExternalException e)
        {
            return e is COMException || e is Win32Exception;
        }

        /// <summary>
        /// Treats only the three listed Win32 codes as expected. Every other exception type,
        /// COMException included, gives false.
        /// </summary>
        private static bool ShouldIgnore(ExternalException e)
        {
            var exception = e as Win32Exception;
            return exception != null &&
                (exception.NativeErrorCode == (int) Win32Error.ERROR_SERVICE_NOT_ACTIVE ||
                    exception.NativeErrorCode == (int) Win32Error.ERROR_INVALID_STATE ||
                    exception.NativeErrorCode == (int) Win32Error.ERROR_NOT_FOUND);
        }

        public void Disable()
        {
            lock (_subscriptionsLock)
            {
                // Example: two enabled dispatchers give a count of 2. Disposing the first leaves 1
                // and does nothing, and disposing the second reaches 0 and unregisters. The count
                // drops even when the client is missing and the method returns early.
                if (Interlocked.Decrement(ref _subscriptions) == 0)
                {
                    try
                    {
                        if (!TryGetIfValidClient(out WlanClient client)) return;

                        client.RegisterVirtualStationNotification(false);

                        // Failures here are logged but, unlike in Enable, not reported.
                        client.RegisterNotification(WlanNotificationSource.None, true, _wlanNotificationCallback,
                            "context to test");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}.{1}: Failed to register Wlan notifications.",
                            nameof(WlanService), nameof(Disable));
                    }
                }
            }
        }

        public void Dispose()
        {
            // Skips a client that was never created, so disposing does not open a native client
            // just to close it.
            if (!_clientHandle.IsValueCreated) return;

            if (!TryGetIfValidClient(out WlanClient client)) return;

            try
            {
                // Only NetworkInformationException is caught here, and the client is disposed
                // after this call whether or not that exception occurred.
                client.RegisterVirtualStationNotification(false);
            }
            catch (NetworkInformationException ex)
            {
                Logger.Error(ex, $"{nameof(Dispose)}: Failed to unregister virtual station notifications.");
            }

            client.Dispose();
        }

        public void Enable()
        {
            lock (_subscriptionsLock)
            {
                // Only the first outstanding Enable registers, and later ones just raise the
                // count. The count rises even when the client is missing, which keeps it balanced
                // with the matching Disable.
                if (Interlocked.Increment(ref _subscriptions) == 1)
                {
                    try
                    {
                        if (!TryGetIfValidClient(out WlanClient client)) return;

                        client.RegisterVirtualStationNotification(true);

                        client.RegisterNotification(WlanNotificationSource.All, true, _wlanNotificationCallback,
                            "context to test");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}.{1}: Failed to register Wlan notifications.",
                            nameof(WlanService), nameof(Enable));
                        ExceptionPolicy.ReportException(ex);
                    }
                }
            }
        }

        [CanBeNull]
        public WlanAdapterInfo GetActiveWlanAdapterInfo()
        {
            if (!TryGetIfValidClient(out WlanClient client)) return null;

            try
            {
                // Takes the first connected entry. A result whose ProfileName is null yields null
                // instead of an adapter info.
                var info = client.EnumerateWirelessConnectionInfo().FirstOrDefault(connection => connection.IsConnected);
                return info.ProfileName != null ? new WlanAdapterInfo(info.ProfileName, info.IsSecure) : null;
            }
            catch (ExternalException ex) when (ShouldIgnore(ex))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Unable query active WLAN adapter info: {0}", ex.Message);
            }
            catch (ExternalException ex) when (ShouldReport(ex))
            {
                Logger.Error(ex, "Unable query active WLAN adapter info.");
                ExceptionPolicy.ReportException(ex);
            }

            return null;
        }

        [CanBeNull]
        public WlanAdapterInfo GetWlanAdapterInfo(Guid interfaceId)
        {
            if (!TryGetIfValidClient(out WlanClient client)) return null;

            try
            {
                // Unlike GetActiveWlanAdapterInfo, this wraps the result as is, with no
                // ProfileName check.
                var info = client.QueryWirelessConnectionInfo(interfaceId);
                return new WlanAdapterInfo(info.ProfileName, info.IsSecure);
            }
            catch (ExternalException ex) when (ShouldIgnore(ex))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Unable query WLAN adapter info for adapter {0}: {1}",
                    interfaceId, ex.Message);
            }
            catch (ExternalException ex) when (ShouldReport(ex))
            {
                Logger.Error(ex, CultureInfo.InvariantCulture, "Unable query WLAN adapter info for adapter {0}.",
                    interfaceId);
                ExceptionPolicy.ReportException(ex);
            }

            return null;
        }

        [NotNull]
        public System.Collections.Generic.IEnumerable<WlanConnectionInfo> EnumerateWirelessConnectionInfo()
        {
            var empty = Enumerable.Empty<WlanConnectionInfo>();

            if (!TryGetIfValidClient(out WlanClient client))
            {
                return empty;
            }

            try
            {
                // The catches cover only this call. Anything the returned sequence throws while it
                // is enumerated happens later, outside them.
                return client.EnumerateWirelessConnectionInfo();
            }
            catch (ExternalException ex) when (ShouldIgnore(ex))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Unable enumerate wireless connections: {0}", ex.Message);
            }
            catch (ExternalException ex) when (ShouldReport(ex))
            {
                Logger.Error(ex, "Unable enumerate wireless connections.");
                ExceptionPolicy.ReportException(ex);
            }

            return empty;
        }

        public bool TryQueryWirelessConnectionInfo(Guid interfaceGuid, out WlanConnectionInfo connectionInfo)
        {
            // Assigned first, so the out value is the default on every false path.
            connectionInfo = default(WlanConnectionInfo);

            if (!TryGetIfValidClient(out WlanClient client)) return false;

            try
            {
                connectionInfo = client.QueryWirelessConnectionInfo(interfaceGuid);
                return true;
            }
            catch (ExternalException ex) when (ShouldIgnore(ex))
            {
                Logger.Warn(CultureInfo.InvariantCulture, "Unable enumerate wireless connections: {0}", ex.Message);
            }
            catch (ExternalException ex) when (ShouldReport(ex))
            {
                Logger.Error(ex, "Unable enumerate wireless connections.");
                ExceptionPolicy.ReportException(ex);
            }

            return false;
        }

        private bool TryGetIfValidClient(out WlanClient client)
        {
            // The first call runs ClientHandleFactory. Later calls get the cached client or null,
            // or the cached exception if the factory threw.
            client = _clientHandle.Value;
            return client != null;
        }

        private void HandleWlanNotification(WlanNotification notificationData, IntPtr context)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1}", nameof(HandleWlanNotification),
                notificationData.GetType().Name);
            // The context pointer is ignored, and the notification is forwarded unchanged through
            // NotificationArrived, on the thread the client uses for this callback.
            NotificationArrived.SafeEmit(this, notificationData);
        }
    }
}
