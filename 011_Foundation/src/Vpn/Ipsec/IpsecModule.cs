using Foundation.Annotations;
using Foundation.Composition;
using Foundation.Firewall.Modules;
using Foundation.Vpn.Ipsec.Ras;
using Foundation.Vpn.Ipsec.Ras.Internal;

namespace Foundation.Vpn.Ipsec
{
    /// <summary>
    /// Registers ability to connect using IPSec protocol and register all required components for this protocol.
    /// </summary>
    public sealed class IpsecModule : ICompositionModule
    {
        /// <summary>
        /// Registers protocol and all required components. 
        /// </summary>
        /// <param name="registrar">The registrar to which actions should be applied.</param>
        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            // Appended to collections so this protocol and firewall module sit alongside others
            // rather than replacing them.
            registrar.AppendToSingletonCollection<IVpnProtocol, IpsecProtocol>();
            registrar.RegisterSingleton<IpsecServerCatalog>();

            registrar.RegisterSingleton<IRasFactory, RasFactory>();

            registrar.AppendToSingletonCollection<IFirewallModule, IpsecFirewallModule>();
        }
    }
}
