/*
 * Splits hosted network notifications by concrete subtype into three events: radio state, peer
 * state and overall state changes. Each typed instance goes through the base class's Emit helper.
 * Notifications from other families are ignored, but a hosted network subtype with no case here
 * throws ArgumentOutOfRangeException.
 */
using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.HostedNetwork;
using JetBrains.Annotations;

namespace Foundation.Networking.Wireless
{
    internal sealed class HostedNetworkEvents : WirelessEventsBase, IHostedNetworkEvents
    {
        public HostedNetworkEvents([NotNull] IWlanService wlanService)
            : base(wlanService)
        {
        }

        /// <inheritdoc />
        public event ValueEventHandler<HostedNetworkRadioStateChangedNotification> HostedNetworkRadioStateChanged;

        /// <inheritdoc />
        public event ValueEventHandler<HostedNetworkPeerStateChangedNotification> PeerStateChanged;

        /// <inheritdoc />
        public event ValueEventHandler<HostedNetworkStateChangedNotification> StateChanged;

        /// <inheritdoc />
        protected override void HandleNotificationArrived(object sender, ValueEventArgs<Common.Networking.Wireless.Notification.WlanNotification> e)
        {
            switch (e.Value)
            {
                // Matching the family base type first means only hosted network notifications can
                // reach the throwing default; any other value, or null, leaves the method
                // silently.
                case HostedNetworkNotification notification:
                    switch (notification)
                    {
                        // A peer state change is raised on PeerStateChanged, and a radio state
                        // change on HostedNetworkRadioStateChanged, even though the arms list them
                        // in a different order than the events.
                        case HostedNetworkPeerStateChangedNotification peerStateChangedNotification:
                            this.Emit(this.PeerStateChanged, peerStateChangedNotification);
                            break;
                        case HostedNetworkRadioStateChangedNotification radioNotification:
                            this.Emit(this.HostedNetworkRadioStateChanged, radioNotification);
                            break;
                        case HostedNetworkStateChangedNotification stateChanged:
                            this.Emit(this.StateChanged, stateChanged);
                            break;
                        // Reached by a hosted network subtype missing from the arms above. The
                        // exception propagates out of the handler, so a new subtype needs both an
                        // event and a case here.
                        default:
                            throw new ArgumentOutOfRangeException(nameof(notification), notification, "Unexpected hosted network notification type.");
                    }
                    break;
            }
        }
    }
}
