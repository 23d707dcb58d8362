using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Foundation.Networking
{
    /// <summary>The machine's network interfaces.</summary>
    public interface INetworkInterfaceCatalog
    {
        IEnumerable<NetworkInterface> GetAllNetworkInterfaces();
    }
}
