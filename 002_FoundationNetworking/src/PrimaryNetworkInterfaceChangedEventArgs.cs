using Foundation.Common.Networking;
using System;

namespace Foundation.Networking
{
    /// <summary>
    /// Encapsulates primary network interface change event data
    /// </summary>
    public sealed class PrimaryNetworkInterfaceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only this assembly raises the event; both indices are captured together so
        /// handlers compare the same pair of values.
        /// </summary>
        internal PrimaryNetworkInterfaceChangedEventArgs(NetworkInterfaceIndex oldValue, NetworkInterfaceIndex newValue, bool sleeping)
        {
            OldValue = oldValue;
            NewValue = newValue;
            // Passed along so handlers can tell a change caused by entering standby from an
            // ordinary route change.
            Sleeping = sleeping;
        }

        /// <summary>
        /// The old index
        /// </summary>
        public NetworkInterfaceIndex OldValue { get; }

        /// <summary>
        /// The new index
        /// </summary>
        public NetworkInterfaceIndex NewValue { get; }

        /// <summary>
        /// Whether the system is engaging standby mode
        /// </summary>
        public bool Sleeping { get; }
    }
}
