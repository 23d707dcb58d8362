using System.Net.Sockets;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// The IP settings of one interface for one address family (Windows MIB_IPINTERFACE_ROW), as
    /// given by IP interface change notifications.
    /// </summary>
    public sealed class IPInterfaceRow
    {
        public IPInterfaceRow(AddressFamily family, NetworkInterfaceIndex interfaceIndex, bool connected)
        {
            Family = family;
            InterfaceIndex = interfaceIndex;
            Connected = connected;
        }

        public AddressFamily Family { get; }

        public NetworkInterfaceIndex InterfaceIndex { get; }

        /// <summary>Whether the interface is up and can carry traffic.</summary>
        public bool Connected { get; }

        public override string ToString() => $"{Family} on {(int)InterfaceIndex}, connected: {Connected}";
    }
}
