using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.MediaSpecific;

namespace Foundation.Networking.Wireless
{
    /// <summary>The media-specific module's WLAN notifications, one event per kind.</summary>
    public interface IMediaSpecificEvents : IDisposable
    {
        event ValueEventHandler<AdapterRemovedNotification> AdapterRemoved;

        event ValueEventHandler<AssociatedNotification> Associated;

        event ValueEventHandler<AssociatingNotification> Associating;

        event ValueEventHandler<AuthenticatingNotification> Authenticating;

        event ValueEventHandler<Code59Notification> Code59Arrived;

        event ValueEventHandler<ConnectedNotification> Connected;

        event ValueEventHandler<DeviceDisconnectedNotification> DeviceDisconnected;

        event ValueEventHandler<DisassociatingNotification> Disassociating;

        event ValueEventHandler<LinkDegradedNotification> LinkDegraded;

        event ValueEventHandler<LinkImprovedNotification> LinkImproved;

        event ValueEventHandler<OperationModeChangedNotification> OperationModeChanged;

        event ValueEventHandler<PeerJoinedNotification> PeerJoined;

        event ValueEventHandler<PeerLeftNotification> PeerLeft;

        event ValueEventHandler<RadioStateChangedNotification> RadioStateChanged;

        event ValueEventHandler<RoamingEndNotification> RoamingEnd;

        event ValueEventHandler<RoamingStartNotification> RoamingStart;

        event ValueEventHandler<SignalQualityChangedNotification> SignalQualityChanged;
    }
}
