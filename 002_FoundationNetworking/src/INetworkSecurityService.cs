using System;

namespace Foundation.Networking
{
    public interface INetworkSecurityService
    {
        /// <summary>Whether the interface (by GUID) is on a secured wireless network.</summary>
        bool IsWirelessNetworkSafe(Guid interfaceId);
    }
}
