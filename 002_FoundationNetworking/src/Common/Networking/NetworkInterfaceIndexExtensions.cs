using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Foundation.Common.Networking
{
    public static class NetworkInterfaceIndexExtensions
    {
        private const string LinuxInterfacesPath = "/sys/class/net";

        /// <summary>The index of the interface with the GUID; false when there is none.</summary>
        public static bool TryCreateFromGuid(Guid interfaceGuid, out NetworkInterfaceIndex index)
        {
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                interfaces = new NetworkInterface[0];
            }

            var match = interfaces.FirstOrDefault(i => GetGuid(i) == interfaceGuid);
            index = match?.GetIndex() ?? NetworkInterfaceIndex.Unknown;
            return index != NetworkInterfaceIndex.Unknown;
        }

        /// <summary>
        /// The interface at the bottom of the stack the interface sits on (e.g. the Ethernet adapter
        /// under a VLAN), found through Linux's lower_* links; the interface itself when it sits on no
        /// other.
        /// </summary>
        public static NetworkInterfaceIndex GetTheLowestInterfaceInStack(this NetworkInterfaceIndex index)
        {
            // The depth bound guards against a loop in the links.
            for (var depth = 0; depth < 8; depth++)
            {
                var networkInterface = NetworkInterfaceExtensions.FindInterface(index);
                var directory = networkInterface == null ? null : Path.Combine(LinuxInterfacesPath, networkInterface.Name);
                if (directory == null || !Directory.Exists(directory)) break;

                var lowerName = Directory.EnumerateFileSystemEntries(directory, "lower_*")
                    .Select(path => Path.GetFileName(path).Substring("lower_".Length))
                    .FirstOrDefault();
                var lower = lowerName == null
                    ? null
                    : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => i.Name == lowerName);
                if (lower == null) break;

                index = lower.GetIndex();
            }

            return index;
        }

        /// <summary>The type of the interface; Unknown when there is no such interface.</summary>
        public static NetworkInterfaceType GetNetworkInterfaceType(this NetworkInterfaceIndex index) =>
            NetworkInterfaceExtensions.FindInterface(index)?.NetworkInterfaceType ?? NetworkInterfaceType.Unknown;

        /// <summary>The GUID of the interface; Guid.Empty when there is no such interface.</summary>
        public static Guid GetNetworkInterfaceGuid(this NetworkInterfaceIndex index)
        {
            var networkInterface = NetworkInterfaceExtensions.FindInterface(index);
            return networkInterface == null ? Guid.Empty : GetGuid(networkInterface);
        }

        /// <summary>
        /// Windows gives an interface's GUID as its id; elsewhere the id is a name, and the GUID is
        /// derived from it (the stand-ins for the WLAN API derive it alike).
        /// </summary>
        private static Guid GetGuid(NetworkInterface networkInterface)
        {
            if (Guid.TryParse(networkInterface.Id, out var guid)) return guid;

            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(networkInterface.Id)));
            }
        }
    }
}
