using System;
using Foundation.Common.Networking;

namespace Foundation.Networking
{
    /// <summary>
    /// The primary IPv4 interface (the one of the best route to all destinations) and the hardware
    /// interface beneath it, with their changes.
    /// </summary>
    public interface IPrimaryNetworkInterfaceProvider : IDisposable
    {
        event EventHandler<PrimaryNetworkInterfaceChangedEventArgs> PrimaryIPv4NetworkInterfaceChanged;

        event EventHandler<PrimaryNetworkInterfaceChangedEventArgs> PrimaryIPv4HardwareNetworkInterfaceChanged;

        /// <summary>The primary IPv4 interface, e.g. a tunnel; Unknown when there is none.</summary>
        NetworkInterfaceIndex PrimaryIPv4NetworkInterface { get; }

        /// <summary>The lowest interface in the stack under the primary one; Unknown when there is none.</summary>
        NetworkInterfaceIndex PrimaryIPv4HardwareNetworkInterface { get; }
    }
}
