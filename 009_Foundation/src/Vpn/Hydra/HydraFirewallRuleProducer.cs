/*
 * Links one VPN host to the firewall rule consumer for the producer's lifetime. On construction it
 * permits the host's virtual adapter, if one is reported, and its executable. It then forwards
 * each socket the host reports as created or closed as a permit or a forbid. Open sockets are
 * tracked so Dispose can forbid any still open after unsubscribing and releasing the adapter and
 * process permits.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.ExtProc.Hydra;

#endregion

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraFirewallRuleProducer : IDisposable
    {
        #region Instance Values

        private readonly AFVpn _host;
        private readonly IHydraConsumeFirewallRules _firewallRules;

        /// <summary>
        /// Permit handles for the adapter and the process, all disposed in Dispose.
        /// </summary>
        private readonly List<IDisposable> _disposables;
        /// <summary>
        /// Sockets permitted and not yet closed, guarded by _openSocketsLock.
        /// </summary>
        private readonly HashSet<SocketInfo> _openSockets;
        private readonly object _openSocketsLock;

        #endregion

        #region Instance Members

        public HydraFirewallRuleProducer
        (
            AFVpn host,
            NetworkDeviceInfo networkDevice,
            IHydraConsumeFirewallRules firewallRules
        )
        {
            Check.NotNull(host, nameof(host));
            Check.NotNull(firewallRules, nameof(firewallRules));

            _host = host;
            _firewallRules = firewallRules;

            _disposables = new List<IDisposable>();
            _openSockets = new HashSet<SocketInfo>();
            _openSocketsLock = new object();

            _host.SocketCreated += HostOnSocketCreated;
            _host.SocketClosed += HostOnSocketClosed;

            // The adapter permit is requested only when the device reports a virtual adapter
            // index.
            if (networkDevice.VirtualAdapterIndex != null)
                _disposables.Add(_firewallRules.PermitNetworkAdapter((NetworkInterfaceIndex)networkDevice.VirtualAdapterIndex.Value));

            _disposables.Add(_firewallRules.PermitProcess(host.FullImageName));
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Unsubscribing first keeps later host events from reaching the handlers while the
            // remaining sockets are forbidden.
            _host.SocketCreated -= HostOnSocketCreated;
            _host.SocketClosed -= HostOnSocketClosed;

            _disposables.ForEach(x => x.Dispose());

            SocketInfo[] openSockets;
            lock (_openSocketsLock)
            {
                // A copy is taken because HostOnSocketClosed removes from the set, and iterating
                // the set itself would fail on the first removal.
                openSockets = _openSockets.ToArray<SocketInfo>();
            }
            foreach (var info in openSockets)
                HostOnSocketClosed(this, new ValueEventArgs<SocketInfo>(info));
        }

        #endregion

        #region Utility Members

        private void HostOnSocketCreated(object sender, ValueEventArgs<SocketInfo> e)
        {
            // Permitted under the lock, so a close raised at once on another thread cannot forbid
            // the socket before it is permitted.
            lock (_openSocketsLock)
            {
                _openSockets.Add(e.Value);
                _firewallRules.PermitSocket(e.Value);
            }
        }

        private void HostOnSocketClosed(object sender, ValueEventArgs<SocketInfo> e)
        {
            lock (_openSocketsLock)
            {
                // The forbid is sent even when the socket was not in the set.
                _openSockets.Remove(e.Value);
                _firewallRules.ForbidSocket(e.Value);
            }
        }
        #endregion
    }
}
