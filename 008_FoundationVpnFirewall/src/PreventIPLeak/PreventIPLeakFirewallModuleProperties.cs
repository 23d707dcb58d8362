using System.Threading;

namespace Foundation.Vpn.Firewall.PreventIPLeak
{
    /// <summary>
    /// Whether IP-leak prevention is on: then traffic outside the tunnel is confined, and the
    /// domain bypass inspects only DNS replies that arrive on the tunnel's own addresses.
    /// </summary>
    public interface IPreventIPLeakFirewallModuleProperties
    {
        bool Enabled { get; set; }
    }

    /// <summary>Off until the protocol that prevents leaks (Hydra's HydraPreventIPLeak feature) turns it on for its connection.</summary>
    internal sealed class DefaultPreventIPLeakFirewallModuleProperties : IPreventIPLeakFirewallModuleProperties
    {
        private int _enabled;

        public bool Enabled
        {
            get => Volatile.Read(ref _enabled) != 0;
            set => Volatile.Write(ref _enabled, value ? 1 : 0);
        }
    }
}
