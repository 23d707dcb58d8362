namespace Foundation.Common.Networking.Wireless.Notification.AutoConfiguration
{
    /// <summary>Notifications of the auto configuration module (WLAN_NOTIFICATION_SOURCE_ACM).</summary>
    public abstract class AutoConfigurationNotification : WlanNotification
    {
    }

    // The code tells these apart by type only; they carry no data of their own.
    public sealed class AdhocNetworkStateChangedNotification : AutoConfigurationNotification { }
    public sealed class AutoConfigurationDisabledNotification : AutoConfigurationNotification { }
    public sealed class AutoConfigurationEnabledNotification : AutoConfigurationNotification { }
    public sealed class BackgroundScanDisabledNotification : AutoConfigurationNotification { }
    public sealed class BackgroundScanEnabledNotification : AutoConfigurationNotification { }
    public sealed class BssTypeChangedNotification : AutoConfigurationNotification { }
    public sealed class ConnectionAttemptFailedNotification : AutoConfigurationNotification { }
    public sealed class ConnectionCompletedNotification : AutoConfigurationNotification { }
    public sealed class ConnectionStartedNotification : AutoConfigurationNotification { }
    public sealed class DisconnectingNotification : AutoConfigurationNotification { }
    public sealed class FilterListChangedNotification : AutoConfigurationNotification { }
    public sealed class InterfaceArrivedNotification : AutoConfigurationNotification { }
    public sealed class InterfaceRemovedNotification : AutoConfigurationNotification { }
    public sealed class NetworkAvailableNotification : AutoConfigurationNotification { }
    public sealed class NetworkNotAvailableNotification : AutoConfigurationNotification { }
    public sealed class OperationalStateChangedNotification : AutoConfigurationNotification { }
    public sealed class PowerSettingChangedNotification : AutoConfigurationNotification { }
    public sealed class ProfileBlockedNotification : AutoConfigurationNotification { }
    public sealed class ProfileChangedNotification : AutoConfigurationNotification { }
    public sealed class ProfileNameChangedNotification : AutoConfigurationNotification { }
    public sealed class ProfilesExhaustedNotification : AutoConfigurationNotification { }
    public sealed class ProfileUnblockedNotification : AutoConfigurationNotification { }
    public sealed class ScanCompletedNotification : AutoConfigurationNotification { }
    public sealed class ScanFailedNotification : AutoConfigurationNotification { }
    public sealed class ScanListRefreshedNotification : AutoConfigurationNotification { }
    public sealed class ScreenPowerChangedNotification : AutoConfigurationNotification { }
    public sealed class ServiceDisconnectedNotification : AutoConfigurationNotification { }
}
