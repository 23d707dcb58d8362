// Stand-in for the IP Helper unicast address functions behind
// Foundation.Common.Networking.UnicastIPAddress (NotifyUnicastIpAddressChange,
// GetUnicastIpAddressEntry, CancelMibChangeNotify2 in iphlpapi.dll). The rows are this machine's
// addresses (System.Net.NetworkInformation); while a registration exists, NetworkChange events are
// turned into Add/Delete/Parameter notifications. A test raises a notification as the OS would with
// RaiseAddressChange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Foundation.Common.Interop;

namespace Foundation.Common.Networking
{
    public static class UnicastIPAddress
    {
        public delegate void UnicastIPAddressChangeCallback(IntPtr callerContext, UnicastIPAddressRow row, MibNotificationType notificationType);

        private static readonly ChangeSubscribers<UnicastIPAddressRow> Subscribers = new ChangeSubscribers<UnicastIPAddressRow>(
            row => row.Address.AddressFamily, ReadRows, row => (row.Address, row.InterfaceIndex), (old, now) => old.PrefixLength != now.PrefixLength);

        /// <summary>
        /// Registers for unicast address changes of the family (Unspecified: both). With
        /// initialNotification each current address is first delivered as Initial. Disposing the
        /// handle ends the registration.
        /// </summary>
        public static SafeHandle NotifyUnicastIPAddressChange(System.Net.Sockets.AddressFamily family, UnicastIPAddressChangeCallback callback, object context, bool initialNotification)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            return Subscribers.Add(family, (ctx, row, type) => callback(ctx, row, type), context,
                initialNotification ? (Func<IEnumerable<UnicastIPAddressRow>>)ReadRows : null);
        }

        /// <summary>
        /// The current entry of the row's address on its interface; NetworkInformationException (a
        /// Win32Exception) with ERROR_NOT_FOUND when the machine has no such address.
        /// </summary>
        public static UnicastIPAddressRow GetUnicastIPAddressEntry(UnicastIPAddressRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            return ReadRows().FirstOrDefault(r => r.Address.Equals(row.Address) && r.InterfaceIndex == row.InterfaceIndex)
                   ?? throw new NetworkInformationException((int)Win32Error.ERROR_NOT_FOUND);
        }

        /// <summary>For tests: delivers a notification to the registrations, as the OS would.</summary>
        internal static void RaiseAddressChange(UnicastIPAddressRow row, MibNotificationType type)
        {
            Subscribers.Notify(row ?? throw new ArgumentNullException(nameof(row)), type);
        }

        private static IEnumerable<UnicastIPAddressRow> ReadRows() =>
            MachineNetwork.ReadInterfaces().SelectMany(i => i.Addresses);
    }
}
