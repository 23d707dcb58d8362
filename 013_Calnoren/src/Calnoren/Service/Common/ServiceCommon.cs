namespace Calnoren.Service.Common
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;
    using Foundation.Common.Data.Persistence.Registry;
    using Foundation.Common.Serialization;
    using Foundation.Sdk;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support;
    using Calnoren.Service.Application;
    using ServiceHost.Product;

    /// <summary>The names of the service's values in its registry container.</summary>
    public static class RegistryKeys
    {
        public const string ServiceContainer = "TelroLix.VPN.Service";
        public const string GdprPolicyAccepted = "GdprPolicyAccepted";
        public const string PremiumPaidOnly = "PaidOnly";
        public const string CredentialsPreferences = "CredentialsPreferences";
        public const string QuickLocations = "QuickLocations";
        public const string VirtualLocation = "VirtualLocation1";
        public const string PrivacyPolicyUrl = "PrivacyPolicyUrl";
        public const string PrivacyPolicyLocalUrl = "PrivacyPolicyLocalUrl";
        public const string TrialStatus = "TrialStatus";
        public const string InstalledVersion = "InstalledVersion";
    }

    public static class Consts
    {
        public const string VpnOffRequestDatetimeRegistryKey = "VpnOffRequestDatetime";
    }

    public static class Constants
    {
        public const string ProtocolHydraUdp = ProtocolType.Hydra;

        public static class Event
        {
            public const string GlobalProperties = "GlobalProperties";
        }
    }

    /// <summary>The quirk keys the service reads.</summary>
    public static class Quirk
    {
        public const string ManagementChannelVariant = "management-channel-variant";
    }

    /// <summary>The application's settings as the UI's first-run, quick-location and trial jobs see them.</summary>
    public sealed class ApplicationSettings
    {
        public string[] QuickLocations { get; set; }
        public bool ShowPrivacyPolicy { get; set; }
        public string PrivacyPolicyUrl { get; set; }
        public string PrivacyPolicyLocalUrl { get; set; }
        public TrialwareStatus TrialStatus { get; set; }
        public string DefaultVpnLocation { get; set; }
    }

    /// <summary>
    /// Reads and writes <see cref="ApplicationSettings"/> in the service's registry container, each
    /// setting under the value the service's own valuables use: the quick locations as a JSON list in
    /// "QuickLocations", the default location in "VirtualLocation1", and the privacy policy shown
    /// until "GdprPolicyAccepted" is set.
    /// </summary>
    public sealed class SettingsAccessor
    {
        private static readonly SemaphoreSlim Updates = new SemaphoreSlim(1, 1);

        private readonly IDataContainer _container;

        public SettingsAccessor(IDataContainer container)
        {
            _container = container;
        }

        /// <summary>The settings in the service's container as it is now (opened at each use, so a key made anew is seen).</summary>
        public static SettingsAccessor Instance => new SettingsAccessor(new DataContainerCatalog(new RegistryDataContainerFactory()).SystemDataContainer.Open(RegistryKeys.ServiceContainer));

        public ApplicationSettings Read()
        {
            return new ApplicationSettings
            {
                QuickLocations = _container.TryRead(RegistryKeys.QuickLocations, out string quick) && !string.IsNullOrEmpty(quick) ? quick.FromJson<string[]>() : new string[0],
                ShowPrivacyPolicy = !(_container.TryRead(RegistryKeys.GdprPolicyAccepted, out Bool accepted) && accepted),
                PrivacyPolicyUrl = _container.TryRead(RegistryKeys.PrivacyPolicyUrl, out string url) ? url : null,
                PrivacyPolicyLocalUrl = _container.TryRead(RegistryKeys.PrivacyPolicyLocalUrl, out string localUrl) ? localUrl : null,
                TrialStatus = _container.TryRead(RegistryKeys.TrialStatus, out TrialwareStatus trial) ? trial : new TrialwareStatus(),
                DefaultVpnLocation = _container.TryRead(RegistryKeys.VirtualLocation, out string location) ? location : null
            };
        }

        public Task<ApplicationSettings> ReadAsync() => Task.Run(Read);

        /// <summary>Applies the change to the settings read now and writes back what it changed.</summary>
        public async Task<DataOutcome> UpdateAsync(Action<ApplicationSettings, CancellationToken> change)
        {
            await Updates.WaitAsync().ConfigureAwait(false);
            try
            {
                var before = Read();
                var after = Read();
                change(after, CancellationToken.None);
                var written = true;
                if (!after.QuickLocations.SequenceEqual(before.QuickLocations))
                {
                    written &= _container.TryWrite(RegistryKeys.QuickLocations, Newtonsoft.Json.JsonConvert.SerializeObject(after.QuickLocations));
                }

                if (after.DefaultVpnLocation != before.DefaultVpnLocation)
                {
                    written &= _container.TryWrite(RegistryKeys.VirtualLocation, after.DefaultVpnLocation);
                }

                if (after.TrialStatus != before.TrialStatus)
                {
                    written &= DataContainerExtensions.TryWrite(_container, RegistryKeys.TrialStatus, after.TrialStatus);
                }

                return new DataOutcome(written ? Flaw.None : Flaw.Failed);
            }
            finally
            {
                Updates.Release();
            }
        }
    }

    /// <summary>Whether this start is the first after an install or an update, from the version stored at the last start.</summary>
    public interface IFirstRunService
    {
        bool IsFirstInstall { get; }

        bool IsFirstUpdate { get; }

        /// <summary>Ends the first run: from now on neither holds.</summary>
        void Reset();
    }

    internal sealed class FirstRunService : IFirstRunService
    {
        private int _ended;

        public FirstRunService(IDataContainer container, IProductInstance productInstance)
        {
            var services = container.Open(RegistryKeys.ServiceContainer);
            var current = productInstance.Version.ToString();
            var stored = services.TryRead(RegistryKeys.InstalledVersion, out string version) ? version : null;
            IsFirstInstallAtStart = stored == null;
            IsFirstUpdateAtStart = stored != null && stored != current;
            services.TryWrite(RegistryKeys.InstalledVersion, current);
        }

        private bool IsFirstInstallAtStart { get; }

        private bool IsFirstUpdateAtStart { get; }

        public bool IsFirstInstall => IsFirstInstallAtStart && Volatile.Read(ref _ended) == 0;

        public bool IsFirstUpdate => IsFirstUpdateAtStart && Volatile.Read(ref _ended) == 0;

        public void Reset() => Interlocked.Exchange(ref _ended, 1);
    }

    /// <summary>Whether the service is running, and whether its last run ended gracefully.</summary>
    public interface IGracefulChecker
    {
        bool IsRunning { get; set; }

        bool IsGraceful { get; }
    }

    /// <summary>The product's bundle flags, carried by the client tag's suffix.</summary>
    internal static class ProductInstanceExtensions
    {
        public static uint GetBundleState(this IProductInstance productInstance)
        {
            var tag = (productInstance as NativeProductInstance)?.Tag?.Value;
            return uint.TryParse(ManagementChannelImpl.GetTagSuffix(tag), out var flags) ? flags : 0;
        }
    }
}

namespace Calnoren.Service.Common
{
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Data.Persistence;
    using Calnoren.Common.Rpc;

    public static class Settings
    {
        public const string NotificationsEnabled = "NotificationsEnabled";

        /// <summary>Gives the notification settings their defaults when a UI connects and none are stored: notifications on.</summary>
        public static Task UpdateNotificationSettings(IDataContainer container)
        {
            return Task.Run(() =>
            {
                if (!container.TryRead(NotificationsEnabled, out Bool _))
                {
                    DataContainerExtensions.TryWrite(container, NotificationsEnabled, Bool.True);
                }
            });
        }
    }

    /// <summary>The credentials stored for a sign-in at the service's next start.</summary>
    public sealed class CredentialsPreferences
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public SignInInfo ToSignInInfo() => new SignInInfo {Login = Login, Password = Password};
    }
}

namespace Calnoren.Service.Backend.VpnConnection
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using Foundation.Common.Rpc.Subscription;

    /// <summary>The VPN server the connection goes through.</summary>
    public sealed class VpnNetworkAdapter
    {
        public VpnNetworkAdapter(IPEndPoint remoteEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; }
    }

    public static class VpnServerNetworkSelector
    {
        /// <summary>The current connection's server; set by the connection service while connected.</summary>
        public static VpnNetworkAdapter CurrentVpnNetworkAdapter { get; internal set; }
    }

    public static class SubscriptionStatusExtensions
    {
        /// <summary>The status a query brought; the query stored it in the service's subscription, whose change raises the events.</summary>
        public static async Task<SubscriptionStatus> StatusChange(this Task<SubscriptionStatus> status) => await status;
    }
}

namespace Foundation.Vpn
{
    using Foundation.Common.Rpc.Subscription;

    public static class HydraExtensions
    {
        /// <summary>A package that pays for the VPN: the Premium package.</summary>
        public static bool IsPaidVpnPackage(SubscriptionPackage package) => package.Id == PackageId.Premium;

        /// <summary>A package whose traffic is paid for: one that has not expired.</summary>
        public static bool IsTrafficPaidPackage(SubscriptionPackage package) => !package.HasExpired;
    }
}

namespace Foundation.Promotions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Foundation.ServiceDiscovery;
    using Calnoren.Common.Rpc.Promotions;
    using Newtonsoft.Json;

    /// <summary>The promotions running now.</summary>
    public interface IPromotionsService
    {
        Task<IEnumerable<Promotion>> GetActivePromotionsAsync();

        Task<double> GetActiveTopMoneySavingAmount();
    }

    /// <summary>The service-discovery section listing the promotions.</summary>
    [ServiceDiscoverySection("promotions")]
    public sealed class PromotionsSettings
    {
        [JsonProperty("promotions")] public List<Promotion> Promotions { get; set; } = new List<Promotion>();
    }

    /// <summary>The promotions of service discovery's section that run now; the top saving is 0 while none runs.</summary>
    internal sealed class PromotionsService : IPromotionsService
    {
        private readonly IServiceConfigurationDiscoverer<PromotionsSettings> _settings;

        public PromotionsService(IServiceConfigurationDiscoverer<PromotionsSettings> settings)
        {
            _settings = settings;
        }

        public async Task<IEnumerable<Promotion>> GetActivePromotionsAsync()
        {
            var now = DateTimeOffset.UtcNow;
            return (await _settings.QueryConfigurationAsync(default).ConfigureAwait(false)).Promotions.Where(x => x.Start <= now && now < x.End).ToList();
        }

        public async Task<double> GetActiveTopMoneySavingAmount() => (await GetActivePromotionsAsync().ConfigureAwait(false)).Select(x => x.MoneySavingAmount).DefaultIfEmpty().Max();
    }
}

namespace Foundation.Sdk
{
    using System;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;

    public static class InstanceIds
    {
        /// <summary>The prefix of the version 3 device hash.</summary>
        public const string V3 = "v3";
    }

    public static class InstanceIdVersionFactory
    {
        /// <summary>The device hash's version stored in the container ("InstanceIdVersion"), 4 when none is.</summary>
        public static IValueProvider<byte> CreateVersionProvider(IDataContainer container)
        {
            return ValueProvider.Create(() => container.TryRead("InstanceIdVersion", out int version) ? (byte) Math.Max(0, Math.Min(255, version)) : (byte) 4);
        }
    }

    public static class TracingIdFactory
    {
        /// <summary>The service tag of a client tag "service-suffix": the part before the suffix.</summary>
        public static string ClientTagToServiceTag(string clientTag)
        {
            if (string.IsNullOrWhiteSpace(clientTag))
            {
                return string.Empty;
            }

            var separator = clientTag.IndexOf('-');
            return separator < 0 ? clientTag : clientTag.Substring(0, separator);
        }
    }
}

namespace Calnoren.Service.Application
{
    /// <summary>The labels of the bandwidth items.</summary>
    internal static class Strings
    {
        public const string Streaming_Market_Unlimited = "Unlimited";
        public const string Streaming_Country_Unlimited = "Unlimited in the country";
        public const string Streaming_Service_Unlimited = "Unlimited for the service";
        public const string Streaming_Protocol_Unlimited = "Unlimited for the protocol";
    }

    /// <summary>The categories of the bandwidth items.</summary>
    internal static class Categories
    {
        public const string Market = "Market";
        public const string Country = "Country";
        public const string Service = "Service";
        public const string Internet = "Internet";
        public const string Gaming = "Gaming";
    }
}
