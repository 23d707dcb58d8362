using System.Collections.Generic;
using Foundation.Common;

namespace Foundation.Vpn.Firewall.BypassProcesses
{
    /// <summary>The bypass-process settings the module follows: whether it binds, and which processes.</summary>
    internal interface IBypassProcessesFirewallModulePropertiesInternal
    {
        bool Enabled { get; }

        event ValueEventHandler<bool> EnabledChanged;

        /// <summary>Process file names (or full image paths).</summary>
        IReadOnlyCollection<string> BypassProcesses { get; }

        event ValueEventHandler<IReadOnlyCollection<string>> BypassProcessesChanged;
    }
}
