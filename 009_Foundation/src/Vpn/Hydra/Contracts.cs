using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.ServiceDiscovery;

namespace Foundation.Vpn.Hydra
{
    internal interface IHydraConfigurationValidator
    {
        /// <summary>Whether the section is fit to go into a Hydra configuration.</summary>
        bool ValidateSection(Section section);
    }

    internal interface IHydraConfigurationFactory
    {
        /// <summary>The Hydra configuration for the location, from service discovery's template and the sections it references.</summary>
        Task<HydraConfiguration> Create(VpnLocation location, CancellationToken cancellationToken);
    }

    internal interface ISupportedNetworkDevicesProvider
    {
        /// <summary>The virtual adapters (by driver service name) the helper may tunnel through.</summary>
        IReadOnlyCollection<string> SupportedNetworkDevices { get; }
    }

    /// <summary>The firewall permits the tunnel's own traffic needs while other traffic is blocked.</summary>
    internal interface IHydraConsumeFirewallRules
    {
        void PermitSocket(SocketInfo info);

        void ForbidSocket(SocketInfo info);

        /// <summary>Permits the adapter's addresses until the result is disposed.</summary>
        IDisposable PermitNetworkAdapter(NetworkInterfaceIndex networkAdapterIndex);

        /// <summary>Permits the process (by its image path) until the result is disposed.</summary>
        IDisposable PermitProcess(string path);
    }

    internal interface IExtProcConfiguration
    {
        string Tools32Directory { get; }

        string Tools64Directory { get; }

        /// <summary>The path of the storage folder under the key.</summary>
        string GetOrCreateIsolatedStorageDirectory(string key);
    }
}
