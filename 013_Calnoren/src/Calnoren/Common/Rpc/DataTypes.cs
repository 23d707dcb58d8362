namespace Calnoren.Common.Rpc
{
    using System;
    using System.Runtime.Serialization;
    using Foundation.NotificationChannel;

    public enum ConnectionReason
    {
        MainScreen,
        Shortcut,
        Invalidate,
        ErrorReport,
        FirstRun,
        DesktopIcon
    }

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public enum ConnectionFailedState
    {
        Undefined,
        Unknown,
        IpCollision,
        AdapterDisabled,
        AdapterUnavailable,
        AdapterSleeping,
        AdapterFailed,
        NoInternetConnection
    }

    public enum NetworkEvent
    {
        ConnectionBroken,
        UnexpectedError
    }

    public enum UpsellRequest
    {
        VpnOff,
        DownloadView,
        ConnectionsView
    }

    [DataContract]
    public sealed class NetworkEventArgs
    {
        [DataMember] public NetworkEvent Event { get; set; }
        [DataMember] public ConnectionFailedState FailedState { get; set; }
    }

    [DataContract]
    public sealed class NetworkAdapterChangedEventArgs
    {
        public NetworkAdapterChangedEventArgs(bool isAdapterAvailable)
        {
            IsAdapterAvailable = isAdapterAvailable;
        }

        [DataMember] public bool IsAdapterAvailable { get; private set; }
    }

    /// <summary>The protocol names the general settings hold.</summary>
    public static class ProtocolType
    {
        public const string Hydra = "Hydra";
    }

    [DataContract]
    public sealed class BypassDomain
    {
        [DataMember] public string Domain { get; set; }
        [DataMember] public bool IsActive { get; set; }
    }

    [DataContract]
    public sealed class GeneralSettingsData
    {
        [DataMember] public string VpnProtocol { get; set; } = ProtocolType.Hydra;
        [DataMember] public bool BypassDomains { get; set; }
        [DataMember] public BypassDomain[] BypassDomainsList { get; set; } = new BypassDomain[0];
    }

    /// <summary>On which networks the VPN is turned on by itself.</summary>
    [DataContract]
    public sealed class NetworkTrigger
    {
        [DataMember] public bool Other { get; set; }
        [DataMember] public bool SafeWifiHotspots { get; set; }
        [DataMember] public bool UnsafeWifiHotspots { get; set; }
    }

    [DataContract]
    public sealed class NetworkSettingsData
    {
        [DataMember] public NetworkTrigger AutoOn { get; set; } = new NetworkTrigger();
    }

    /// <summary>The catalog keys of the service's settings.</summary>
    public static class DefaultValueKeys
    {
        public const string NetworkSettings = "NetworkSettingsData";
        public const string GeneralSettings = "GeneralSettingsData";
    }

    /// <summary>The keys of the states QueryServiceState answers.</summary>
    public static class KeyedValues
    {
        public static readonly Guid QUICK_LOCATION = new Guid("6f0d1a52-4c2e-4b8e-9a51-3c7d2f1e0b01");
    }

    [DataContract]
    [KnownType(typeof(string[]))]
    public sealed class KeyedValueMetadata
    {
        [DataMember] public Guid Key { get; set; }
        [DataMember] public object Value { get; set; }
    }

    [DataContract]
    [KnownType(typeof(string[]))]
    public sealed class ConfigurablePropertyMetadata
    {
        [DataMember] public string Scope { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public object Value { get; set; }
    }

    [DataContract]
    public sealed class ClientState
    {
        [DataMember] public bool GdprPolicyAccepted { get; set; }
    }

    /// <summary>The product bundle's flags; Display shows the bundle offer.</summary>
    [DataContract]
    public sealed class BundleState : IEquatable<BundleState>
    {
        public static readonly BundleState Display = FromFlags(1);

        [DataMember] public uint Flags { get; set; }

        public static BundleState FromFlags(uint flags) => new BundleState {Flags = flags};

        public bool Equals(BundleState other) => other != null && other.Flags == Flags;

        public override bool Equals(object obj) => Equals(obj as BundleState);

        public override int GetHashCode() => Flags.GetHashCode();

        public static bool operator ==(BundleState left, BundleState right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(BundleState left, BundleState right) => !(left == right);
    }

    [DataContract]
    public sealed class FirstRunState
    {
        [DataMember] public bool ShowLicenseAgreement { get; set; }
        [DataMember] public bool ShowPrivacyPolicy { get; set; }
        [DataMember] public string PrivacyPolicyUrl { get; set; }
        [DataMember] public string PrivacyPolicyLocalUrl { get; set; }

        public override string ToString() => $"{ShowLicenseAgreement}, {ShowPrivacyPolicy}, {PrivacyPolicyUrl}, {PrivacyPolicyLocalUrl}";
    }

    [DataContract]
    public sealed class TrialwareStatus
    {
        [DataMember] public bool IsTrial { get; set; }
        [DataMember] public int DaysLeft { get; set; }
    }

    [DataContract]
    public sealed class ApplicationUpdateStatus
    {
        [DataMember] public bool IsAvailable { get; set; }
    }

    [DataContract]
    public sealed class WlanNetworkAdapterInfo
    {
        public WlanNetworkAdapterInfo(string name, bool isSafe)
        {
            Name = name;
            IsSafe = isSafe;
        }

        [DataMember] public string Name { get; private set; }
        [DataMember] public bool IsSafe { get; private set; }
    }

    [DataContract]
    public sealed class SignInInfo
    {
        [DataMember] public string Login { get; set; }
        [DataMember] public string Password { get; set; }
    }

    [DataContract]
    public sealed class ReferrerStatus
    {
        [DataMember] public string Referrer { get; set; }
    }

    [DataContract]
    public sealed class BandwidthData
    {
        [DataMember] public long RX { get; set; }
        [DataMember] public long TX { get; set; }
    }

    [DataContract]
    public sealed class Option
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Label { get; set; }
    }

    [DataContract]
    public sealed class BandwidthItem
    {
        [DataMember] public string Category { get; set; }
        [DataMember] public DateTime Date { get; set; }
        [DataMember] public long Value { get; set; }
        [DataMember] public Option[] Options { get; set; }
    }

    [DataContract]
    public sealed class BandwidthStatus
    {
        [DataMember] public string UserId { get; set; }
        [DataMember] public BandwidthItem[] Bandwidth { get; set; }
    }

    [DataContract]
    public sealed class BandwidthEvent
    {
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public sealed class UserTrafficStatistics
    {
        [DataMember] public long Received { get; set; }
        [DataMember] public long Sent { get; set; }
    }
}

namespace Calnoren.Common.Rpc.Promotions
{
    using System;
    using System.Runtime.Serialization;
    using Newtonsoft.Json;

    /// <summary>A promotion as service discovery's section "promotions" lists it: running from Start until End.</summary>
    [DataContract]
    public sealed class Promotion
    {
        [DataMember, JsonProperty("id")] public string Id { get; set; }
        [DataMember, JsonProperty("title")] public string Title { get; set; }
        [DataMember, JsonProperty("money_saving_amount")] public double MoneySavingAmount { get; set; }
        [DataMember, JsonProperty("start")] public DateTimeOffset Start { get; set; }
        [DataMember, JsonProperty("end")] public DateTimeOffset End { get; set; }
    }
}

namespace Calnoren.Common.Rpc.Imc
{
    using System.Runtime.Serialization;
    using Foundation.NotificationChannel;

    /// <summary>A notification pushed by the notification server.</summary>
    [DataContract]
    public sealed class NotificationMetadata : MessageBase
    {
        public override int MessageType => 1;

        [DataMember(Name = "text")] public string Text { get; set; }
    }

    /// <summary>A marketing message pushed by the notification server.</summary>
    [DataContract]
    public sealed class MarketingMessage : MessageBase
    {
        public override int MessageType => 2;

        [DataMember(Name = "text")] public string Text { get; set; }
    }
}

namespace Calnoren.Common.Support.Zendesk
{
    using System.Runtime.Serialization;

    [DataContract] public sealed class Section { [DataMember] public long Id { get; set; } [DataMember] public string Name { get; set; } }
    [DataContract] public sealed class Article { [DataMember] public long Id { get; set; } [DataMember] public string Title { get; set; } [DataMember] public string Body { get; set; } [DataMember] public int VoteSum { get; set; } }

    /// <summary>A vote on an article: Value 1 up, -1 down.</summary>
    [DataContract] public sealed class Vote { [DataMember] public long Id { get; set; } [DataMember] public long ArticleId { get; set; } [DataMember] public int Value { get; set; } }

    /// <summary>A support ticket: its description is its first comment.</summary>
    [DataContract] public sealed class TicketRequest { [DataMember] public long Id { get; set; } [DataMember] public string Subject { get; set; } [DataMember] public string Description { get; set; } [DataMember] public string Email { get; set; } [DataMember] public string Status { get; set; } }
    [DataContract] public sealed class ArticleComment { [DataMember] public string Body { get; set; } }
}

namespace Calnoren.Common.Support.Review
{
    using System.Runtime.Serialization;

    /// <summary>A review of the product: Rating 1 to 5.</summary>
    [DataContract] public sealed class Review { [DataMember] public int Rating { get; set; } [DataMember] public string Comment { get; set; } }
    [DataContract] public sealed class SubmitReviewResponse { [DataMember] public bool Success { get; set; } [DataMember] public long Id { get; set; } }
}
