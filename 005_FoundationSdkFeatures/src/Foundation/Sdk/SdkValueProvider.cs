/*
 * Holds string keys naming values the SDK provides, ranging from device and session identifiers to
 * subscription, connection and VPN interface data. Every constant is set with nameof, so its value
 * is exactly its own identifier.
 */
using System.Reflection;

namespace Foundation.Sdk
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public static class SdkValueProvider
    {
        /// <summary>
        /// Renaming any of these constants also changes the key it carries; for example, DeviceId
        /// holds the string "DeviceId".
        /// </summary>
        public const string LanguageCodeIso2 = nameof(LanguageCodeIso2);
        public const string DeviceId = nameof(DeviceId);
        public const string IsTrafficDiverted = nameof(IsTrafficDiverted);
        public const string BlockFilterState = nameof(BlockFilterState);
        public const string SubscriptionConfiguration = nameof(SubscriptionConfiguration);
        public const string SubscriptionStatus = nameof(SubscriptionStatus);
        public const string VirtualLocation = nameof(VirtualLocation);
        public const string Protocol = nameof(Protocol);
        public const string WasConnected = nameof(WasConnected);
        public const string ReconnectAutomatically = nameof(ReconnectAutomatically);
        public const string SessionId = nameof(SessionId);
        public const string TimeZone = nameof(TimeZone);
        public const string TrafficStatisticsData = nameof(TrafficStatisticsData);
        public const string GprTopic = nameof(GprTopic);
        public const string VpnInterfaceConfiguration = nameof(VpnInterfaceConfiguration);
    }
}
