// Stand-in for the Native Wifi API behind Foundation.Common.Networking.Wlan (WlanOpenHandle,
// WlanRegisterNotification, WlanRegisterVirtualStationNotification, WlanEnumInterfaces,
// WlanQueryInterface(wlan_intf_opcode_current_connection), WlanCloseHandle in wlanapi.dll). Linux
// has no WLAN service this process can ask: the wireless interfaces are the machine's
// Wireless80211 interfaces from System.Net.NetworkInformation (none on this machine), with no
// readable profile. A test drives it the way the OS would: SetConnection/RemoveConnection for a
// wireless interface's current connection, RaiseNotification to deliver a WLAN notification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Foundation.Common.Interop;
using Foundation.Common.Networking.Wireless;
using Foundation.Common.Networking.Wireless.Notification;

namespace Foundation.Common.Networking
{
    public static class Wlan
    {
        private const int ErrorInvalidHandle = 6;

        private static readonly object Sync = new object();
        private static readonly Dictionary<Guid, WlanConnectionInfo> SimulatedConnections = new Dictionary<Guid, WlanConnectionInfo>();
        private static readonly HashSet<Guid> RemovedInterfaces = new HashSet<Guid>();
        private static readonly List<WlanClient> OpenClients = new List<WlanClient>();

        /// <summary>The notification sources (WLAN_NOTIFICATION_SOURCE_*).</summary>
        [Flags]
        public enum WlanNotificationSource
        {
            None = 0,
            All = 0xFFFF
        }

        public delegate void WlanNotificationCallback(WlanNotification notification, IntPtr context);

        /// <summary>Opens a client handle to the WLAN service.</summary>
        public static WlanClient OpenClient()
        {
            var client = new WlanClient();
            lock (Sync) OpenClients.Add(client);
            return client;
        }

        /// <summary>For tests: the wireless interface now has this connection, as after joining a network.</summary>
        internal static void SetConnection(Guid interfaceId, WlanConnectionInfo connection)
        {
            lock (Sync)
            {
                RemovedInterfaces.Remove(interfaceId);
                SimulatedConnections[interfaceId] = connection;
            }
        }

        /// <summary>For tests: the wireless interface is gone, as after unplugging the adapter.</summary>
        internal static void RemoveConnection(Guid interfaceId)
        {
            lock (Sync)
            {
                SimulatedConnections.Remove(interfaceId);
                RemovedInterfaces.Add(interfaceId);
            }
        }

        /// <summary>For tests: delivers a notification to every open client's registration, as the WLAN service would.</summary>
        internal static void RaiseNotification(WlanNotification notification)
        {
            if (notification == null) throw new ArgumentNullException(nameof(notification));

            WlanClient[] clients;
            lock (Sync) clients = OpenClients.ToArray();
            foreach (var client in clients)
            {
                client.Deliver(notification);
            }
        }

        private static Dictionary<Guid, WlanConnectionInfo> ReadConnections()
        {
            var connections = MachineNetwork.ReadInterfaces()
                .Where(i => i.Type == NetworkInterfaceType.Wireless80211)
                .ToDictionary(i => i.Guid, i => new WlanConnectionInfo(i.IsUp, null, false));
            lock (Sync)
            {
                foreach (var removed in RemovedInterfaces) connections.Remove(removed);
                foreach (var simulated in SimulatedConnections) connections[simulated.Key] = simulated.Value;
            }

            return connections;
        }

        public sealed class WlanClient : IDisposable
        {
            private readonly object _sync = new object();
            private WlanNotificationCallback _callback;
            private bool _disposed;

            internal WlanClient()
            {
            }

            /// <summary>
            /// Registers the callback for the sources (None unregisters). The context is handed back
            /// as IntPtr.Zero: no native context is pinned here.
            /// </summary>
            public void RegisterNotification(WlanNotificationSource source, bool ignoreDuplicate, WlanNotificationCallback callback, object context)
            {
                lock (_sync)
                {
                    CheckOpen();
                    _callback = source == WlanNotificationSource.None ? null : callback ?? throw new ArgumentNullException(nameof(callback));
                }
            }

            /// <summary>Turns the virtual station (hosted network) notifications on or off; all are delivered alike here.</summary>
            public void RegisterVirtualStationNotification(bool register)
            {
                lock (_sync) CheckOpen();
            }

            /// <summary>The current connection of each wireless interface.</summary>
            public IEnumerable<WlanConnectionInfo> EnumerateWirelessConnectionInfo()
            {
                lock (_sync) CheckOpen();
                return ReadConnections().Values.ToList();
            }

            /// <summary>The current connection of the interface; Win32Exception ERROR_NOT_FOUND when there is no such wireless interface.</summary>
            public WlanConnectionInfo QueryWirelessConnectionInfo(Guid interfaceId)
            {
                lock (_sync) CheckOpen();
                return ReadConnections().TryGetValue(interfaceId, out var connection)
                    ? connection
                    : throw new System.ComponentModel.Win32Exception((int)Win32Error.ERROR_NOT_FOUND);
            }

            public void Dispose()
            {
                lock (_sync)
                {
                    _disposed = true;
                    _callback = null;
                }

                lock (Sync) OpenClients.Remove(this);
            }

            internal void Deliver(WlanNotification notification)
            {
                WlanNotificationCallback callback;
                lock (_sync) callback = _callback;

                callback?.Invoke(notification, IntPtr.Zero);
            }

            private void CheckOpen()
            {
                if (_disposed) throw new System.ComponentModel.Win32Exception(ErrorInvalidHandle);
            }
        }
    }
}
