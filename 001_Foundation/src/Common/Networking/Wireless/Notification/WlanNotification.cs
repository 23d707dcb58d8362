namespace Foundation.Common.Networking.Wireless.Notification
{
    /// <summary>
    /// A notification of the WLAN service (Windows WLAN_NOTIFICATION_DATA). The subtype tells its
    /// source and code; the families below group them by source.
    /// </summary>
    public abstract class WlanNotification
    {
    }

    /// <summary>Notifications of the media-specific module (WLAN_NOTIFICATION_SOURCE_MSM).</summary>
    public abstract class MediaSpecificNotification : WlanNotification
    {
    }

    /// <summary>Notifications of the 802.1X module (WLAN_NOTIFICATION_SOURCE_ONEX).</summary>
    public abstract class OneXNotification : WlanNotification
    {
    }

    /// <summary>Notifications of the device service (WLAN_NOTIFICATION_SOURCE_DEVICE_SERVICE).</summary>
    public sealed class DeviceServiceNotification : WlanNotification
    {
    }

    /// <summary>Notifications of an independent hardware vendor (WLAN_NOTIFICATION_SOURCE_IHV).</summary>
    public sealed class IndependentHardwareVendorNotification : WlanNotification
    {
    }

    /// <summary>Notifications of Wi-Fi Direct (the virtual station source).</summary>
    public sealed class WiFiDirectNotification : WlanNotification
    {
    }
}
