using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Composition;
using Foundation.Firewall.Modules;

namespace Foundation.Vpn.Hydra
{
    /// <summary>
    /// IHydraConsumeFirewallRules as the one HydraFirewallModule the firewall service drives (the
    /// IFirewallModule collection's): a second instance would never be initialized and would drop
    /// every permit. Found on first use, since the firewall modules take the connection manager,
    /// which takes the protocols, which take this.
    /// </summary>
    internal sealed class HydraFirewallModuleForwarder : IHydraConsumeFirewallRules
    {
        private readonly Lazy<IHydraConsumeFirewallRules> _module;

        public HydraFirewallModuleForwarder([NotNull] IServiceRegistry registry)
        {
            Check.NotNull(registry, nameof(registry));
            _module = new Lazy<IHydraConsumeFirewallRules>(() => registry.GetInstance<IEnumerable<IFirewallModule>>().OfType<HydraFirewallModule>().Single());
        }

        public void PermitSocket(SocketInfo info) => _module.Value.PermitSocket(info);

        public void ForbidSocket(SocketInfo info) => _module.Value.ForbidSocket(info);

        public IDisposable PermitNetworkAdapter(NetworkInterfaceIndex networkAdapterIndex) => _module.Value.PermitNetworkAdapter(networkAdapterIndex);

        public IDisposable PermitProcess(string path) => _module.Value.PermitProcess(path);
    }
}
