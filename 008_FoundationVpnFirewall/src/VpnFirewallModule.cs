using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Composition;
using Foundation.Firewall.Modules;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Firewall.BypassProcesses;
using Foundation.Vpn.Firewall.PreventIPLeak;

namespace Foundation.Vpn.Firewall
{
    /// <summary>
    /// Registers split tunnelling: the firewall modules that bypass the tunnel by domain and by
    /// process (FirewallModule drives them), the routing they use, the bypass-process settings
    /// (DefaultBypassProcessesFirewallModuleProperties, with its quirks "BypassProcesses/Enabled"
    /// and "BypassProcesses/Processes") and the IP-leak prevention setting. Needs VpnModule,
    /// NetworkingModule and FirewallModule, and from the host an IBypassDomainsSettings (013's
    /// BypassDomainsSettingsAdapter).
    /// </summary>
    public sealed class VpnFirewallModule : ICompositionModule
    {
        /// <param name="valueProviderCatalog">
        /// The catalog the service hands its modules; the host's IBypassDomainsSettings reads the
        /// general settings from it. This module itself reads nothing from it.
        /// </param>
        public VpnFirewallModule([NotNull] IValueProviderCatalog valueProviderCatalog)
        {
            Check.NotNull(valueProviderCatalog, nameof(valueProviderCatalog));
        }

        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<IBypassRouteService, BypassRouteService>();
            registrar.RegisterSingleton<IBypassDomainRoutingService, BypassDomainRoutingService>();
            registrar.AppendToSingletonCollection<IFirewallModule, BypassDomainsFirewallModule>();

            registrar.RegisterSingleton(new[] {typeof(IBypassProcessesFirewallModulePropertiesInternal), typeof(DefaultBypassProcessesFirewallModuleProperties)},
                                        typeof(DefaultBypassProcessesFirewallModuleProperties));
            registrar.AppendToSingletonCollection<IFirewallModule, BypassProcessesFirewallModule>();

            registrar.RegisterSingleton(new[] {typeof(IPreventIPLeakFirewallModuleProperties), typeof(DefaultPreventIPLeakFirewallModuleProperties)},
                                        typeof(DefaultPreventIPLeakFirewallModuleProperties));
        }
    }
}
