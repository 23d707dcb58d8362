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
        Foundation.Common.Data.DynamicBag Details { get; set; }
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

namespace Calnoren.Service.Backend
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

namespace Calnoren.Service.Backend
{
    /// <summary>Updates of the .NET Framework the service runs on.</summary>
    public interface IFrameworkUpdateService
    {
    }
}

namespace Foundation.ServiceDiscovery.VirtualLocations
{
    using System.Collections.Generic;
    using Foundation.ServiceDiscovery;
    using Newtonsoft.Json;

    /// <summary>A location the VPN connects to; a country holds its cities.</summary>
    public sealed class VirtualLocation
    {
        [JsonProperty("code")] public string Code { get; set; }

        [JsonProperty("children")] public List<VirtualLocation> Children { get; set; }
    }

    /// <summary>The service-discovery section listing the virtual locations.</summary>
    [ServiceDiscoverySection("virtual_locations")]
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

namespace Foundation.Vpn
{
    using System.Runtime.Serialization;

    /// <summary>Why the VPN is disconnected for a suspend.</summary>
    public enum SuspendCause
    {
        UNSPECIFIED
    }

    /// <summary>How the VPN's network interface is set up; Collision marks an address that collided with the LAN's.</summary>
    [DataContract]
    public sealed class VpnInterfaceConfiguration
    {
        public static readonly VpnInterfaceConfiguration Default = new VpnInterfaceConfiguration();

        [DataMember] public bool Collision { get; private set; }

        public static Builder CreateBuilder(VpnInterfaceConfiguration configuration) => new Builder(configuration ?? Default);

        public sealed class Builder
        {
            private bool _collision;

            internal Builder(VpnInterfaceConfiguration configuration)
            {
                _collision = configuration.Collision;
            }

            public Builder WithCollision(bool collision)
            {
                _collision = collision;
                return this;
            }

            public VpnInterfaceConfiguration Build() => new VpnInterfaceConfiguration {Collision = _collision};
        }
    }
}

namespace Foundation.Analytics.Identification
{
    using System;
    using Foundation.Common.Data;

    /// <summary>Who analytics events are from.</summary>
    public interface IAnalyticsIdentification
    {
    }

    public interface IAnalyticsIdentificationFactory
    {
        /// <summary>An identification from the machine's id and the device hash.</summary>
        IAnalyticsIdentification Mixed(IValueProvider<Guid> machineGuid, IValueProvider<string> deviceHash);
    }
}

namespace Foundation.Analytics.GA.Parameters
{
    using Foundation.Analytics.Identification;

    /// <summary>What a Google Analytics client sends with each hit.</summary>
    public abstract class BaseGoogleAnalyticsParameters
    {
        public abstract IAnalyticsIdentification Identification { get; }

        public abstract string TrackingId { get; }
    }
}

namespace Foundation.Common.Security
{
    using System;

    /// <summary>The machine's id Windows keeps under HKLM\SOFTWARE\Microsoft\Cryptography.</summary>
    public static class MachineGuid
    {
        public static Guid Value
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return Guid.Parse((string) key?.GetValue("MachineGuid") ?? throw new InvalidOperationException("The machine has no MachineGuid."));
                }
            }
        }
    }
}
