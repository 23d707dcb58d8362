// Stand-in for the IP Helper lookups behind Foundation.Common.Networking.NetworkInterfaceIndexExtensions
// (ConvertInterfaceGuidToLuid and ConvertInterfaceLuidToIndex, GetIfEntry2's type and GUID,
// GetIfStackTable in iphlpapi.dll), over this machine's interfaces (MachineNetwork): the interface
// stack is read from Linux's lower_* links under /sys/class/net.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Foundation.Common.Networking
{
    public static class NetworkInterfaceIndexExtensions
    {
        private const string LinuxInterfacesPath = "/sys/class/net";

        /// <summary>The index of the interface with the GUID; false when there is none.</summary>
        public static bool TryCreateFromGuid(Guid interfaceGuid, out NetworkInterfaceIndex index)
        {
            index = MachineNetwork.ReadInterfaces().FirstOrDefault(i => i.Guid == interfaceGuid)?.Index ?? NetworkInterfaceIndex.Unknown;
            return index != NetworkInterfaceIndex.Unknown;
        }

        /// <summary>
        /// The interface at the bottom of the stack the interface sits on (e.g. the Ethernet adapter
        /// under a VLAN); the interface itself when it sits on no other.
        /// </summary>
        public static NetworkInterfaceIndex GetTheLowestInterfaceInStack(this NetworkInterfaceIndex index)
        {
            // The depth bound guards against a loop in the links.
            for (var depth = 0; depth < 8; depth++)
            {
                var networkInterface = Find(index);
                var directory = networkInterface == null ? null : Path.Combine(LinuxInterfacesPath, networkInterface.Name);
                if (directory == null || !Directory.Exists(directory)) break;

                var lowerName = Directory.EnumerateFileSystemEntries(directory, "lower_*")
                    .Select(path => Path.GetFileName(path).Substring("lower_".Length))
                    .FirstOrDefault();
                var lower = lowerName == null ? null : MachineNetwork.ReadInterfaces().FirstOrDefault(i => i.Name == lowerName);
                if (lower == null) break;

                index = lower.Index;
            }

            return index;
        }

        /// <summary>The type of the interface; Unknown when there is no such interface.</summary>
        public static NetworkInterfaceType GetNetworkInterfaceType(this NetworkInterfaceIndex index) =>
            Find(index)?.Type ?? NetworkInterfaceType.Unknown;

        /// <summary>The GUID of the interface; Guid.Empty when there is no such interface.</summary>
        public static Guid GetNetworkInterfaceGuid(this NetworkInterfaceIndex index) =>
            Find(index)?.Guid ?? Guid.Empty;

        private static MachineNetwork.Interface Find(NetworkInterfaceIndex index) =>
            index == NetworkInterfaceIndex.Unknown ? null : MachineNetwork.ReadInterfaces().FirstOrDefault(i => i.Index == index);
    }
}
