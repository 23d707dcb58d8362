#region Using Directives

using Foundation.Annotations;
using Foundation.Composition;
using Foundation.Firewall.Modules;

#endregion

namespace Foundation.Vpn.Hydra
{
    /// <summary>
    /// Provides the Hydra VPN implementation.
    /// </summary>
    /// <seealso cref="Foundation.Composition.ICompositionModule" />
    public sealed class HydraModule : ICompositionModule
    {
        #region ICompositionModuleMembers

        /// <summary>
        /// When implemented in a derived class, performs the registrations specified by the module into the specified
        /// <see cref="T:Foundation.Composition.ICompositionRegistrar" />.
        /// </summary>
        /// <param name="registrar">The composition registrar to perform the module registrations into.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="registrar" /> is <c>null</c>.</exception>
        public void Register(ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            // These registrations register the services for the Hydra tunnel protocol with the
            // composition container.
            registrar.RegisterSingleton<IHydraConfigurationValidator, HydraConfigurationValidator>();
            registrar.RegisterSingleton<IHydraConfigurationFactory, HydraConfigurationFactory>();
            registrar.RegisterSingleton<ISupportedNetworkDevicesProvider, DefaultSupportedNetworkDevicesProvider>();

            registrar.AppendToSingletonCollection<IVpnProtocol, HydraProtocol>();

            // The firewall module is registered in the firewall module collection, and
            // IHydraConsumeFirewallRules forwards to that one instance, so that the rule producer
            // and the firewall see the same rules.
            registrar.AppendToSingletonCollection<IFirewallModule, HydraFirewallModule>();
            registrar.RegisterSingleton<IHydraConsumeFirewallRules, HydraFirewallModuleForwarder>();

            // Registered under its own concrete type, so consumers resolve it by class, not by an
            // interface.
            registrar.RegisterSingleton<HydraExecutablePathProvider>();

            registrar.RegisterSingleton<Foundation.ExtProc.Hydra.IHydraLauncher, DefaultHydraLauncher>();
            registrar.RegisterSingleton<IExtProcConfiguration, ExtProcConfiguration>();
        }

        #endregion
    }
}
