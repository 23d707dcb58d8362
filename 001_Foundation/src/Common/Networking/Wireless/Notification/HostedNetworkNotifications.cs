namespace Foundation.Common.Networking.Wireless.Notification.HostedNetwork
{
    /// <summary>Notifications of the hosted network (WLAN_NOTIFICATION_SOURCE_HNWK).</summary>
    public abstract class HostedNetworkNotification : WlanNotification
    {
    }

    // The code tells these apart by type only; they carry no data of their own.
    public sealed class HostedNetworkPeerStateChangedNotification : HostedNetworkNotification { }
    public sealed class HostedNetworkRadioStateChangedNotification : HostedNetworkNotification { }
    public sealed class HostedNetworkStateChangedNotification : HostedNetworkNotification { }
}
