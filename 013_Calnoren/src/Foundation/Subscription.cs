namespace Foundation.Common.Rpc.Subscription
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    public enum AccessType
    {
        Free,
        Trial,
        Paid
    }

    /// <summary>The products a subscription can hold.</summary>
    public enum PackageId
    {
        Premium
    }

    [DataContract]
    public sealed class SubscriptionPackage
    {
        [DataMember] public PackageId Id { get; set; }
        [DataMember] public DateTime ExpiresUtc { get; set; }

        public bool HasExpired => ExpiresUtc <= DateTime.UtcNow;
    }

    /// <summary>The user's subscription as the backend reports it.</summary>
    [DataContract]
    public sealed class SubscriptionStatus
    {
        public static readonly SubscriptionStatus Undefined = new SubscriptionStatus {IsAnonymous = true};

        /// <summary>Tells two statuses apart by all their data.</summary>
        public static readonly IEqualityComparer<SubscriptionStatus> DataContractComparer = new Comparer(x => x.AccessType + "|" + x.IsAnonymous + "|" + Describe(x, true));

        /// <summary>Tells two statuses apart by what they enable: access and the packages held.</summary>
        public static readonly IEqualityComparer<SubscriptionStatus> EnablementsComparer = new Comparer(x => x.AccessType + "|" + Describe(x, false));

        [DataMember] public AccessType AccessType { get; set; }
        [DataMember] public bool IsAnonymous { get; set; }
        [DataMember] public SubscriptionPackage[] Packages { get; set; } = new SubscriptionPackage[0];

        public SubscriptionPackage FindPackage(PackageId id) => Packages?.FirstOrDefault(x => x.Id == id);

        private static string Describe(SubscriptionStatus status, bool withExpiry)
        {
            return string.Join(",", (status.Packages ?? new SubscriptionPackage[0]).Select(x => withExpiry ? x.Id + "@" + x.ExpiresUtc.Ticks : x.Id.ToString()).OrderBy(x => x));
        }

        private sealed class Comparer : IEqualityComparer<SubscriptionStatus>
        {
            private readonly Func<SubscriptionStatus, string> _key;

            public Comparer(Func<SubscriptionStatus, string> key)
            {
                _key = key;
            }

            public bool Equals(SubscriptionStatus x, SubscriptionStatus y) => ReferenceEquals(x, y) || (x != null && y != null && _key(x) == _key(y));

            public int GetHashCode(SubscriptionStatus obj) => obj == null ? 0 : _key(obj).GetHashCode();
        }
    }

    [DataContract]
    public sealed class SubscriptionConfiguration
    {
        public static readonly SubscriptionConfiguration Undefined = new SubscriptionConfiguration();
    }

    [DataContract]
    public sealed class PurchaseReceipt
    {
    }

    [DataContract]
    public sealed class PaymentDetails
    {
    }

    [DataContract]
    public sealed class UpsellProduct
    {
    }

    /// <summary>Traffic counted over the sessions.</summary>
    [DataContract]
    public sealed class TrafficStatisticsData
    {
        public static TrafficStatisticsData Create() => new TrafficStatisticsData();
    }
}
