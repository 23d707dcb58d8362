using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.HostedNetwork;

namespace Foundation.Networking.Wireless
{
    /// <summary>The hosted network's WLAN notifications, one event per kind.</summary>
    public interface IHostedNetworkEvents : IDisposable
    {
        event ValueEventHandler<HostedNetworkRadioStateChangedNotification> HostedNetworkRadioStateChanged;

        event ValueEventHandler<HostedNetworkPeerStateChangedNotification> PeerStateChanged;

        event ValueEventHandler<HostedNetworkStateChangedNotification> StateChanged;
    }
}
