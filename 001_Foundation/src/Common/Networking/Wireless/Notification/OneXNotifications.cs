namespace Foundation.Common.Networking.Wireless.Notification.OneX
{
    // Subtypes of OneXNotification (WLAN_NOTIFICATION_SOURCE_ONEX). The code tells them apart by type
    // only; they carry no data of their own.
    public sealed class AuthenticationRestartedNotification : OneXNotification { }
    public sealed class StatusChangedNotification : OneXNotification { }
}
