namespace Foundation.Common.Networking.Wireless.Notification.MediaSpecific
{
    // Subtypes of MediaSpecificNotification (WLAN_NOTIFICATION_SOURCE_MSM). The code tells them apart by
    // type only; they carry no data of their own.
    public sealed class AdapterRemovedNotification : MediaSpecificNotification { }
    public sealed class AssociatedNotification : MediaSpecificNotification { }
    public sealed class AssociatingNotification : MediaSpecificNotification { }
    public sealed class AuthenticatingNotification : MediaSpecificNotification { }
    public sealed class Code59Notification : MediaSpecificNotification { }
    public sealed class ConnectedNotification : MediaSpecificNotification { }
    public sealed class DeviceDisconnectedNotification : MediaSpecificNotification { }
    public sealed class DisassociatingNotification : MediaSpecificNotification { }
    public sealed class LinkDegradedNotification : MediaSpecificNotification { }
    public sealed class LinkImprovedNotification : MediaSpecificNotification { }
    public sealed class OperationModeChangedNotification : MediaSpecificNotification { }
    public sealed class PeerJoinedNotification : MediaSpecificNotification { }
    public sealed class PeerLeftNotification : MediaSpecificNotification { }
    public sealed class RadioStateChangedNotification : MediaSpecificNotification { }
    public sealed class RoamingEndNotification : MediaSpecificNotification { }
    public sealed class RoamingStartNotification : MediaSpecificNotification { }
    public sealed class SignalQualityChangedNotification : MediaSpecificNotification { }
}
