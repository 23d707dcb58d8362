// The services the composition root's modules register for what the channel resolves.
namespace Calnoren.Service.Core
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Debugging;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Networking;
    using Foundation.Sdk;
    using Foundation.Sdk.Features.Toggling;
    using Foundation.ServiceDiscovery;
    using Foundation.ServiceDiscovery.Experiments;
    using Foundation.ServiceDiscovery.Features;
    using Foundation.Vpn;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Backend.Purchase;
    using ServiceHost.Product;
    using Section = Calnoren.Common.Support.Zendesk.Section;

    /// <summary>Resolves the product's own conditions: its channel and the backend's experiments.</summary>
    internal sealed class ProductConditionResolver : IFeatureConditionResolver
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IProductInstance _productInstance;
        private readonly IServiceConfigurationDiscoverer<ExperimentsData> _experiments;

        public ProductConditionResolver(IProductInstance productInstance, IServiceConfigurationDiscoverer<ExperimentsData> experiments)
        {
            _productInstance = productInstance;
            _experiments = experiments;
        }

        public bool CanProcess(IFeatureCondition condition) => condition is ChannelIsCondition || condition is ExperimentCondition;

        public bool Resolve(IFeatureCondition condition)
        {
            if (condition is ChannelIsCondition channel)
            {
                return string.Equals((_productInstance as NativeProductInstance)?.Channel?.Value, channel.Channel, StringComparison.OrdinalIgnoreCase);
            }

            var experiment = (ExperimentCondition) condition;
            Dictionary<string, bool> flags;
            try
            {
                flags = _experiments.QueryConfigurationAsync(default).GetAwaiter().GetResult().Flags;
            }
            catch (ServiceDiscoveryException ex)
            {
                // Without the backend's answer no experiment runs.
                Logger.Warn(ex, "The experiments are not known.");
                flags = null;
            }

            return experiment.Holds(flags);
        }
    }

    internal sealed class AuthenticationService : IAuthenticationService
    {
        private readonly BackendClient _backend;

        public AuthenticationService(BackendClient backend)
        {
            _backend = backend;
        }

        public async Task<SubscriptionStatus> SignIn(string login, string password)
        {
            var answer = await _backend.Post<SignInAnswer>("signin", new {login, password});
            _backend.Token = answer.Token;
            return _backend.Store(answer.Subscription);
        }

        public async Task<SubscriptionStatus> SignOut()
        {
            var status = await _backend.Post<SubscriptionStatus>("signout");
            _backend.Token = null;
            return _backend.Store(status);
        }

        public Task<SubscriptionStatus> QuerySubscription(bool invalidate) => _backend.QuerySubscription(invalidate, null);

        private sealed class SignInAnswer
        {
            public string Token { get; set; }

            public SubscriptionStatus Subscription { get; set; }
        }
    }

    internal sealed class TempFlagService : ITempFlagService
    {
        private readonly BackendClient _backend;

        public TempFlagService(BackendClient backend)
        {
            _backend = backend;
        }

        public Task SetTempBundleFlagAsync(bool display) => _backend.Post<object>("bundle-flag", new {display});
    }

    internal sealed class LoginService : ILoginService
    {
        private readonly BackendClient _backend;

        public LoginService(BackendClient backend)
        {
            _backend = backend;
        }

        public Task<ReferrerStatus> GetReferralInvitation() => _backend.Post<ReferrerStatus>("referrer");
        public Task<ReferrerStatus> SetReferrer(string referrer) => _backend.Post<ReferrerStatus>("referrer/set", new {referrer});
    }

    internal sealed class TicketService : ITicketService
    {
    }

    internal sealed class ReviewService : IReviewService
    {
    }

    /// <summary>The latency to the connected server: a TCP ping of its address (the quirk "vpn"/"latency"/"port", else TcpPing's port).</summary>
    internal sealed class LatencyService : ILatencyService
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IVpnConnectionManager _manager;

        public LatencyService(IVpnConnectionManager manager)
        {
            _manager = manager;
        }

        public TimeSpan Latency { get; private set; }

        public async Task UpdateLatency()
        {
            var server = _manager.ConnectionInfo?.ServerEndPoint.Address;
            if (server == null)
            {
                return;
            }

            try
            {
                var ping = new TcpPing();
                Latency = Quirks.Instance["vpn"]["latency"].Get<int?>("port").Value is int port ? await ping.SendAsync(server, port) : await ping.SendAsync(server);
            }
            catch (TcpPingException e)
            {
                Logger.Warn(e, "The server's latency is not known.");
            }
        }
    }

    /// <summary>How long the VPN has been connected: from the last Connected state or clock reset, zero while not connected.</summary>
    internal sealed class ConnectedTimeService : IConnectedTimeService
    {
        private readonly IVpnStateInfo _stateInfo;
        private DateTimeOffset _since;

        public ConnectedTimeService(IVpnStateInfo stateInfo)
        {
            _stateInfo = stateInfo;
            _stateInfo.StateChanged += (s, e) => ResetClockState();
        }

        public TimeSpan ConnectedTime => _stateInfo.State == VpnState.Connected ? DateTimeOffset.UtcNow - _since : TimeSpan.Zero;

        public void ResetClockState() => _since = DateTimeOffset.UtcNow;
    }

    internal sealed class ServerLoadService : IServerLoadService
    {
    }

    internal sealed class FrameworkUpdateService : IFrameworkUpdateService
    {
    }

    internal sealed class BandwidthService : Foundation.Vpn.BandwidthLimit.IBandwidthService
    {
        public event EventHandler<ValueEventArgs<BandwidthEvent>> BandwidthEvent;
        public event EventHandler<ValueEventArgs<BandwidthStatus>> BandwidthStatusChanged;
        public event EventHandler<ValueEventArgs<UserTrafficStatistics[]>> TrafficStatisticsChanged;
        public event EventHandler<ValueEventArgs<double>> SpeedChanged;
    }

    internal sealed class BandwidthInfoConfigurationProvider : Foundation.Vpn.BandwidthLimit.IBandwidthInfoConfigurationProvider
    {
    }
}

namespace Foundation.ServiceDiscovery.Features
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Foundation.Sdk.Features.Toggling;

    /// <summary>A condition on the backend's experiments (section "experiments", its "flags").</summary>
    public sealed class ExperimentCondition : IFeatureCondition
    {
        private readonly Func<IReadOnlyDictionary<string, bool>, bool> _holds;

        public ExperimentCondition(Func<IReadOnlyDictionary<string, bool>, bool> holds)
        {
            _holds = holds;
        }

        public bool Holds(IReadOnlyDictionary<string, bool> flags) => _holds(flags ?? new Dictionary<string, bool>());
    }

    public static class ConditionFactory
    {
        public static FeatureAvailability ExperimentIsEnabled(string name) => Create(x => x.TryGetValue(name, out var on) && on);

        public static FeatureAvailability ExperimentDefined(string name) => Create(x => x.ContainsKey(name));

        public static FeatureAvailability ExperimentEndsWithIsEnabled(string suffix) => Create(x => x.Any(e => e.Value && e.Key.EndsWith(suffix, StringComparison.Ordinal)));

        private static FeatureAvailability Create(Func<IReadOnlyDictionary<string, bool>, bool> holds) => new FeatureAvailability(new ExperimentCondition(holds));
    }
}

namespace Calnoren.Common
{
    using Foundation.Common;

    /// <summary>The product's features.</summary>
    public static class Feature
    {
        public static readonly FeatureKey AutomaticUpdate = (FeatureKey) nameof(AutomaticUpdate);
        public static readonly FeatureKey OnboardingAffiliates = (FeatureKey) nameof(OnboardingAffiliates);
        public static readonly FeatureKey DarkOnboarding = (FeatureKey) nameof(DarkOnboarding);
        public static readonly FeatureKey LightOnboarding = (FeatureKey) nameof(LightOnboarding);
        public static readonly FeatureKey BlueOnboarding = (FeatureKey) nameof(BlueOnboarding);
        public static readonly FeatureKey ProceedWithBasicSecondOptin = (FeatureKey) nameof(ProceedWithBasicSecondOptin);
        public static readonly FeatureKey Speedtest = (FeatureKey) nameof(Speedtest);
        public static readonly FeatureKey BypassProcess = (FeatureKey) nameof(BypassProcess);
        public static readonly FeatureKey CdmsPromotions = (FeatureKey) nameof(CdmsPromotions);
        public static readonly FeatureKey OnboardingAfterInstall = (FeatureKey) nameof(OnboardingAfterInstall);
        public static readonly FeatureKey Upsell = (FeatureKey) nameof(Upsell);
        public static readonly FeatureKey Promotions = (FeatureKey) nameof(Promotions);
    }
}
