using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Networking.IPInterface;
using Foundation.Networking.Routing;
using Microsoft.Win32;
using NLog;

namespace Foundation.Networking
{
    /// <summary>
    /// Follows the primary IPv4 interface: it is read again whenever a route or an IP interface is
    /// added, changed or removed, and when the system goes to standby or resumes. Each change raises
    /// its event once, with the old and new index and whether the system is going to standby.
    /// </summary>
    internal sealed class PrimaryNetworkInterfaceProvider : IPrimaryNetworkInterfaceProvider
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private readonly IRoutingTableEvents _routingTableEvents;
        private readonly IIPInterfaceEvents _ipInterfaceEvents;
        private NetworkInterfaceIndex _primary;
        private NetworkInterfaceIndex _primaryHardware;
        private bool _sleeping;

        public PrimaryNetworkInterfaceProvider(IRoutingTableEvents routingTableEvents, IIPInterfaceEvents ipInterfaceEvents)
        {
            _routingTableEvents = Check.NotNull(routingTableEvents, nameof(routingTableEvents));
            _ipInterfaceEvents = Check.NotNull(ipInterfaceEvents, nameof(ipInterfaceEvents));

            (_primary, _primaryHardware) = ReadPrimary();

            _routingTableEvents.RowAdded += HandleRouteChanged;
            _routingTableEvents.RowChanged += HandleRouteChanged;
            _routingTableEvents.RowRemoved += HandleRouteChanged;
            _ipInterfaceEvents.RowAdded += HandleIPInterfaceChanged;
            _ipInterfaceEvents.RowChanged += HandleIPInterfaceChanged;
            _ipInterfaceEvents.RowRemoved += HandleIPInterfaceChanged;
            SystemEvents.PowerModeChanged += HandlePowerModeChanged;
        }

        public event EventHandler<PrimaryNetworkInterfaceChangedEventArgs>? PrimaryIPv4NetworkInterfaceChanged;

        public event EventHandler<PrimaryNetworkInterfaceChangedEventArgs>? PrimaryIPv4HardwareNetworkInterfaceChanged;

        public NetworkInterfaceIndex PrimaryIPv4NetworkInterface
        {
            get
            {
                lock (_sync) return _primary;
            }
        }

        public NetworkInterfaceIndex PrimaryIPv4HardwareNetworkInterface
        {
            get
            {
                lock (_sync) return _primaryHardware;
            }
        }

        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
            _ipInterfaceEvents.RowRemoved -= HandleIPInterfaceChanged;
            _ipInterfaceEvents.RowChanged -= HandleIPInterfaceChanged;
            _ipInterfaceEvents.RowAdded -= HandleIPInterfaceChanged;
            _routingTableEvents.RowRemoved -= HandleRouteChanged;
            _routingTableEvents.RowChanged -= HandleRouteChanged;
            _routingTableEvents.RowAdded -= HandleRouteChanged;
        }

        private static (NetworkInterfaceIndex Primary, NetworkInterfaceIndex Hardware) ReadPrimary()
        {
            return NetworkExtension.TryGetPrimaryNetworkInterfaceIndex(out var index)
                ? (index, index.GetTheLowestInterfaceInStack())
                : (NetworkInterfaceIndex.Unknown, NetworkInterfaceIndex.Unknown);
        }

        private void HandleRouteChanged(object? sender, ValueEventArgs<IPForwardRow> e) => Update();

        private void HandleIPInterfaceChanged(object? sender, ValueEventArgs<IPInterfaceRow> e) => Update();

        private void HandlePowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.StatusChange) return;

            lock (_sync) _sleeping = e.Mode == PowerModes.Suspend;
            Update();
        }

        private void Update()
        {
            PrimaryNetworkInterfaceChangedEventArgs? primaryChanged = null, hardwareChanged = null;
            lock (_sync)
            {
                var (primary, hardware) = ReadPrimary();
                if (primary != _primary)
                {
                    primaryChanged = new PrimaryNetworkInterfaceChangedEventArgs(_primary, primary, _sleeping);
                    _primary = primary;
                }

                if (hardware != _primaryHardware)
                {
                    hardwareChanged = new PrimaryNetworkInterfaceChangedEventArgs(_primaryHardware, hardware, _sleeping);
                    _primaryHardware = hardware;
                }
            }

            if (primaryChanged != null)
            {
                Logger.Info("Primary IPv4 interface changed from {0} to {1}.", (int)primaryChanged.OldValue, (int)primaryChanged.NewValue);
                PrimaryIPv4NetworkInterfaceChanged.SafeInvoke(this, primaryChanged);
            }

            if (hardwareChanged != null)
            {
                Logger.Info("Primary IPv4 hardware interface changed from {0} to {1}.", (int)hardwareChanged.OldValue, (int)hardwareChanged.NewValue);
                PrimaryIPv4HardwareNetworkInterfaceChanged.SafeInvoke(this, hardwareChanged);
            }
        }
    }
}
