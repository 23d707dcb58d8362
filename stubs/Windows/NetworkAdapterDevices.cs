// Stand-in for the SetupAPI enumeration of the network-class devices (SetupDiGetClassDevs with
// GUID_DEVCLASS_NET, SetupDiGetDeviceRegistryProperty SPDRP_FRIENDLYNAME / SPDRP_SERVICE in
// setupapi.dll) behind Foundation.Common.Networking.NetworkAdapterManager. It lists this machine's
// interfaces (System.Net.NetworkInformation; the driver's name, DRIVER= in
// /sys/class/net/NAME/device/uevent, as the service, none for virtual ones) and the WAN Miniport devices every Windows installs with
// Remote Access, which have no interface until a connection uses them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Foundation.Common.Networking
{
    public static class NetworkAdapterDevices
    {
        private static readonly (string Name, string Service)[] WanMiniports =
        {
            ("WAN Miniport (IKEv2)", "RasAgileVpn"),
            ("WAN Miniport (L2TP)", "Rasl2tp"),
            ("WAN Miniport (PPTP)", "PptpMiniport"),
            ("WAN Miniport (SSTP)", "RasSstp"),
            ("WAN Miniport (IP)", "NdisWan")
        };

        /// <summary>Each device's friendly name and the name of its driver's service ("" for none).</summary>
        public static IReadOnlyList<(string FriendlyName, string ServiceName)> Enumerate()
        {
            var devices = NetworkInterface.GetAllNetworkInterfaces()
                                          .Select(x => (x.Description ?? x.Name, DriverOf(x.Name)))
                                          .ToList();
            devices.AddRange(WanMiniports);
            return devices;
        }

        private static string DriverOf(string interfaceName)
        {
            try
            {
                var uevent = Path.Combine("/sys/class/net", interfaceName, "device", "uevent");
                var line = File.Exists(uevent) ? File.ReadAllLines(uevent).FirstOrDefault(x => x.StartsWith("DRIVER=")) : null;
                return line?.Substring("DRIVER=".Length) ?? string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }
}
