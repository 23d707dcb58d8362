namespace Foundation.Tracking
{
    using System.Collections.Generic;

    /// <summary>Tracks named events with their properties; Flush sends what is queued.</summary>
    public interface IEventTracker
    {
        void Track(string eventName, IReadOnlyDictionary<string, object> properties = null);

        void Flush();
    }

    public enum StartReasonExtended
    {
        Installation
    }

    public enum UserTypeEx
    {
        New,
        Returning
    }

    public enum StartTypeEx
    {
        Graceful,
        Ungraceful
    }

    /// <summary>The service's start, tracked once per start.</summary>
    public interface IAppStartEvent
    {
        StartReasonExtended Reason { get; set; }
        UserTypeEx First { get; set; }
        StartTypeEx Graceful { get; set; }
        long InstallationTime { get; set; }
        long Uptime { get; set; }
        string InternetExplorerVersion { get; set; }
        string FrameworkVersion { get; set; }
        Common.DynamicBag Details { get; set; }
    }

    /// <summary>When the product was installed.</summary>
    public interface IInstallInfoService
    {
        System.DateTimeOffset InstallationTime { get; }
    }
}

namespace Foundation.Premium
{
    using System;
    using Foundation.Common;
    using Calnoren.Common.Rpc;

    /// <summary>Asks the UI to show an upsell, and records the UI's answer.</summary>
    public interface IUpsellRequestsManager
    {
        event EventHandler<ValueEventArgs<UpsellRequest>> UpsellRequested;

        void RequestUpsell(UpsellRequest request);

        void TryRequestUpsell(UpsellRequest request);

        void ConfirmRequest(UpsellRequest request);
    }
}

namespace Foundation.Promotions
{
    /// <summary>Where the promotions come from.</summary>
    public interface IPromotionsConfiguration
    {
    }
}

namespace Foundation.Vpn.BandwidthLimit
{
    using System;
    using Foundation.Common;
    using Calnoren.Common.Rpc;

    public enum NetworkProtocol
    {
        Unknown,
        Tcp,
        Udp
    }

    public interface IBandwidthService
    {
        event EventHandler<ValueEventArgs<BandwidthEvent>> BandwidthEvent;
        event EventHandler<ValueEventArgs<BandwidthStatus>> BandwidthStatusChanged;
        event EventHandler<ValueEventArgs<UserTrafficStatistics[]>> TrafficStatisticsChanged;
        event EventHandler<ValueEventArgs<double>> SpeedChanged;
    }

    public interface IBandwidthInfoConfigurationProvider
    {
    }
}

namespace Foundation.Vpn.Analytics
{
    using System;
    using System.Threading.Tasks;

    public interface ILatencyService
    {
        TimeSpan Latency { get; }

        Task UpdateLatency();
    }

    public interface IConnectedTimeService
    {
        TimeSpan ConnectedTime { get; }

        void ResetClockState();
    }

    public interface IServerLoadService
    {
    }
}

namespace Foundation.Update
{
    /// <summary>Updates of the .NET Framework the service runs on.</summary>
    public interface IFrameworkUpdateService
    {
    }
}

namespace Foundation.ServiceDiscovery.VirtualLocations
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>A location the VPN connects to; a country holds its cities.</summary>
    public sealed class VirtualLocation
    {
        [JsonProperty("code")] public string Code { get; set; }

        [JsonProperty("children")] public List<VirtualLocation> Children { get; set; }
    }

    /// <summary>The service-discovery section listing the virtual locations.</summary>
    public sealed class VirtualLocationsSettings
    {
        [JsonProperty("locations")] public List<VirtualLocation> Locations { get; set; } = new List<VirtualLocation>();
    }
}

namespace Foundation.Sdk
{
    /// <summary>The product's settings that have a default in the product.</summary>
    public interface IProductSettings
    {
        string DefaultVirtualLocationCode { get; }
    }

    /// <summary>What of the product is known before it runs.</summary>
    public interface IStaticProductInfo
    {
        string FullImageName { get; }

        string DisplayName { get; }
    }
}
