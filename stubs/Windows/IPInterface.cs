// Stand-in for the IP Helper IP interface functions behind Foundation.Common.Networking.IPInterface
// (NotifyIpInterfaceChange, GetIpInterfaceEntry, CancelMibChangeNotify2 in iphlpapi.dll). The rows
// come from this machine's interfaces (System.Net.NetworkInformation); while a registration exists,
// NetworkChange events are turned into Add/Delete/Parameter notifications. A test raises a
// notification as the OS would with RaiseInterfaceChange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Foundation.Common.Interop;

namespace Foundation.Common.Networking
{
    public static class IPInterface
    {
        public delegate void IPInterfaceChangeCallback(IntPtr callerContext, IPInterfaceRow row, MibNotificationType notificationType);

        private static readonly ChangeSubscribers<IPInterfaceRow> Subscribers = new ChangeSubscribers<IPInterfaceRow>(
            row => row.Family, ReadRows, row => (row.Family, row.InterfaceIndex), (old, now) => old.Connected != now.Connected);

        /// <summary>
        /// Registers for IP interface changes of the family (Unspecified: both). With
        /// initialNotification each current row is first delivered as Initial. Disposing the handle
        /// ends the registration.
        /// </summary>
        public static SafeHandle NotifyIpInterfaceChange(AddressFamily family, IPInterfaceChangeCallback callback, object context, bool initialNotification)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            return Subscribers.Add(family, (ctx, row, type) => callback(ctx, row, type), context,
                initialNotification ? (Func<IEnumerable<IPInterfaceRow>>)ReadRows : null);
        }

        /// <summary>
        /// The current state of the row's interface; NetworkInformationException (a Win32Exception)
        /// with ERROR_NOT_FOUND when the machine has no such interface.
        /// </summary>
        public static IPInterfaceRow GetInterface(IPInterfaceRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            return ReadRows().FirstOrDefault(r => r.Family == row.Family && r.InterfaceIndex == row.InterfaceIndex)
                   ?? throw new NetworkInformationException((int)Win32Error.ERROR_NOT_FOUND);
        }

        /// <summary>For tests: delivers a notification to the registrations, as the OS would.</summary>
        internal static void RaiseInterfaceChange(IPInterfaceRow row, MibNotificationType type)
        {
            Subscribers.Notify(row ?? throw new ArgumentNullException(nameof(row)), type);
        }

        private static IEnumerable<IPInterfaceRow> ReadRows()
        {
            foreach (var machineInterface in MachineNetwork.ReadInterfaces())
            {
                // IPv4 is bound to every interface; IPv6 where the interface has an IPv6 address.
                yield return new IPInterfaceRow(AddressFamily.InterNetwork, machineInterface.Index, machineInterface.IsUp);
                if (machineInterface.Has(AddressFamily.InterNetworkV6))
                {
                    yield return new IPInterfaceRow(AddressFamily.InterNetworkV6, machineInterface.Index, machineInterface.IsUp);
                }
            }
        }
    }
}
