using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;

namespace Foundation.Common.Networking
{
    /// <summary>A network-class device: its friendly name and the service of its driver.</summary>
    public sealed class NetworkAdapter
    {
        public NetworkAdapter([NotNull] string name, [NotNull] string serviceName)
        {
            Name = Check.NotNull(name, nameof(name));
            ServiceName = Check.NotNull(serviceName, nameof(serviceName));
        }

        public string Name { get; }

        public string ServiceName { get; }

        public override string ToString() => $"{Name} ({ServiceName})";
    }

    public static class NetworkAdapterManager
    {
        /// <summary>The machine's network adapters that match; NetworkAdapterException if they cannot be listed.</summary>
        public static IEnumerable<NetworkAdapter> EnumerateNetworkAdapters([NotNull] Func<NetworkAdapter, bool> predicate)
        {
            Check.NotNull(predicate, nameof(predicate));

            IReadOnlyList<(string FriendlyName, string ServiceName)> devices;
            try
            {
                devices = NetworkAdapterDevices.Enumerate();
            }
            catch (Win32Exception e)
            {
                throw new NetworkAdapterException("Failed to enumerate network adapters.", e);
            }

            return devices.Select(x => new NetworkAdapter(x.FriendlyName, x.ServiceName)).Where(predicate).ToList();
        }
    }

    [Serializable]
    public class NetworkAdapterException : Exception
    {
        public NetworkAdapterException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>Why a network adapter could not be used for a connection.</summary>
    public enum NetworkAdapterStatus
    {
        Unknown = 0,
        NotFound,
        AlreadyAssigned,
        FailedToUse,
        GeneralFailure,
        Conflict,
        Disabled,
        Unavailable,
        Sleeping,
        ConnectionFailed,
        NoConnection
    }
}

namespace Foundation.Networking.Vpn
{
    /// <summary>The adapters of the current VPN connection; Unknown while there is none.</summary>
    public interface INetworkAdapterInfoService
    {
        NetworkInterfaceIndex TunnelAdapterInterfaceIndex { get; }

        NetworkInterfaceIndex PrimaryAdapterInterfaceIndex { get; }
    }
}

namespace Foundation.Vpn.Networking
{
    /// <summary>Whether traffic goes through the VPN tunnel.</summary>
    public interface INetworkStateAwareness
    {
        bool IsTrafficDiverted { get; }

        event EventHandler<ValueEventArgs<bool>> IsTrafficDivertedChanged;
    }
}
