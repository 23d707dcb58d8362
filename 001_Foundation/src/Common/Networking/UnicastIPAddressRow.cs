using System.Net;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// A unicast IP address assigned to an interface (Windows MIB_UNICASTIPADDRESS_ROW).
    /// </summary>
    public sealed class UnicastIPAddressRow
    {
        public UnicastIPAddressRow(IPAddress address, int prefixLength, NetworkInterfaceIndex interfaceIndex)
        {
            Address = address;
            PrefixLength = prefixLength;
            InterfaceIndex = interfaceIndex;
        }

        public IPAddress Address { get; }

        public int PrefixLength { get; }

        public NetworkInterfaceIndex InterfaceIndex { get; }

        public override string ToString() => $"{Address}/{PrefixLength} on {(int)InterfaceIndex}";
    }
}
