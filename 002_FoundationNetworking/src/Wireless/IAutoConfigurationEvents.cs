using System;
using Foundation.Common;
using Foundation.Common.Networking.Wireless.Notification.AutoConfiguration;

namespace Foundation.Networking.Wireless
{
    /// <summary>The auto configuration module's WLAN notifications, one event per kind.</summary>
    public interface IAutoConfigurationEvents : IDisposable
    {
        event ValueEventHandler<AdhocNetworkStateChangedNotification> AdhocNetworkStateChanged;

        event ValueEventHandler<AutoConfigurationDisabledNotification> AutoConfigurationDisabled;

        event ValueEventHandler<AutoConfigurationEnabledNotification> AutoConfigurationEnabled;

        event ValueEventHandler<BackgroundScanDisabledNotification> BackgroundScanDisabled;

        event ValueEventHandler<BackgroundScanEnabledNotification> BackgroundScanEnabled;

        event ValueEventHandler<BssTypeChangedNotification> BssTypeChanged;

        event ValueEventHandler<ConnectionAttemptFailedNotification> ConnectionAttemptFailed;

        event ValueEventHandler<ConnectionCompletedNotification> ConnectionCompleted;

        event ValueEventHandler<ConnectionStartedNotification> ConnectionStarted;

        event ValueEventHandler<DisconnectingNotification> Disconnecting;

        event ValueEventHandler<FilterListChangedNotification> FilterListChanged;

        event ValueEventHandler<InterfaceArrivedNotification> InterfaceArrived;

        event ValueEventHandler<InterfaceRemovedNotification> InterfaceRemoved;

        event ValueEventHandler<NetworkAvailableNotification> NetworkAvailable;

        event ValueEventHandler<NetworkNotAvailableNotification> NetworkNotAvailable;

        event ValueEventHandler<OperationalStateChangedNotification> OperationalStateChanged;

        event ValueEventHandler<PowerSettingChangedNotification> PowerSettingChanged;

        event ValueEventHandler<ProfileBlockedNotification> ProfileBlocked;

        event ValueEventHandler<ProfileChangedNotification> ProfileChanged;

        event ValueEventHandler<ProfileNameChangedNotification> ProfileNameChanged;

        event ValueEventHandler<ProfilesExhaustedNotification> ProfilesExhausted;

        event ValueEventHandler<ProfileUnblockedNotification> ProfileUnblocked;

        event ValueEventHandler<ScanCompletedNotification> ScanCompleted;

        event ValueEventHandler<ScanFailedNotification> ScanFailed;

        event ValueEventHandler<ScanListRefreshedNotification> ScanListRefreshed;

        event ValueEventHandler<ScreenPowerChangedNotification> ScreenPowerChanged;

        event ValueEventHandler<ServiceDisconnectedNotification> ServiceDisconnected;
    }
}
