namespace Calnoren.Service.Backend.Purchase
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using Foundation.Common.Data;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Composition;
    using Calnoren.Common.Rpc;

    /// <summary>The backend's purchase operations. Its billing decides on payments; the subscription follows the backend.</summary>
    public sealed class PurchaseFacade
    {
        private readonly BackendClient _backend;
        private readonly IValuable<SubscriptionConfiguration> _configuration;

        public PurchaseFacade(BackendClient backend, IValuable<SubscriptionConfiguration> configuration)
        {
            _backend = backend;
            _configuration = configuration;
        }

        public Task<SubscriptionStatus> QuerySubscription(IPAddress vpnServerAddress, bool invalidate) => _backend.QuerySubscription(invalidate, vpnServerAddress);

        /// <summary>Asks the backend and stores the answer in the service's "ConfigProvider".</summary>
        public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate) => _configuration.Value = await _backend.Post<SubscriptionConfiguration>("subscription-configuration", new {invalidate});

        public Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details) => _backend.Post<PurchaseReceipt>("payment", new {plan, details});

        public Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept) => _backend.Post<PurchaseReceipt>("upsell", new {product, accept});

        /// <summary>Asks for the configuration when none is stored yet.</summary>
        public Task UpdateSubscriptionConfigurationIfOutdated() => _configuration.Value == SubscriptionConfiguration.Undefined ? QuerySubscriptionConfiguration(true) : Task.CompletedTask;
    }

    public interface ITempFlagService
    {
        Task SetTempBundleFlagAsync(bool display);
    }

    public interface ILoginService
    {
        Task<ReferrerStatus> GetReferralInvitation();

        Task<ReferrerStatus> SetReferrer(string referrer);
    }

    public static class PurchaseServiceExtensions
    {
        public static ITempFlagService GetTempFlagService(IServiceRegistry registry) => registry.GetInstance<ITempFlagService>();

        public static ILoginService GetLoginService(IServiceRegistry registry) => registry.GetInstance<ILoginService>();
    }
}

namespace Calnoren.Service.Backend.Authentication
{
    using System.Threading.Tasks;
    using Foundation.Common.Rpc.Subscription;

    public interface IAuthenticationService
    {
        Task<SubscriptionStatus> SignIn(string login, string password);

        Task<SubscriptionStatus> SignOut();

        Task<SubscriptionStatus> QuerySubscription(bool invalidate);
    }
}

namespace Calnoren.Service.Backend.VpnConnection
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Composition;
    using Foundation.Vpn;
    using Calnoren.Common.Rpc;

    public sealed class VpnConnectionPreferences
    {
        public string ServerLocation { get; set; }

        public string ConnectionReason { get; set; }
    }

    /// <summary>The channel's VPN jobs over the VPN layer.</summary>
    public interface IVpnConnectionService
    {
        event EventHandler<ValueEventArgs<ConnectionState>> ConnectionStateChanged;

        ConnectionState ConnectionState { get; }

        IServiceRegistry ServiceRegistry { get; }

        Task Connect(string reason);

        Task Connect(string protocol, string reason);

        Task ConnectTo(string protocol, string location, string reason);

        Task ConnectToAsync(string location, string reason);

        Task Disconnect(string reason);

        Task Disconnect(string reason, bool userInitiated, bool applyWifiSettings);

        Task Disconnect(SuspendCause cause);

        Task DisconnectAsync(ConnectionReason reason);

        Task Reconnect();

        bool IsDisconnected();

        Task<string> GetProtocolAsync();

        IEnumerable<string> GetVpnProtocolOptions();

        Task<IEnumerable<string>> GetSupportedProtocolsAsync();

        void SetVpnConnectionPreferences(VpnConnectionPreferences preferences);
    }

    public static class VpnConnectionBackendExtensions
    {
        public static bool IsConnected(IVpnConnectionService service) => service.ConnectionState == ConnectionState.Connected;
    }
}

namespace Calnoren.Service.Backend.Tracking
{
    public static class EventNames
    {
        public const string CallbackChannelClosed = "CallbackChannelClosed";
    }
}

namespace Calnoren.Service.Backend.Tracking.Decorators
{
    using System;
    using System.Collections.Generic;
    using Foundation.Tracking;

    /// <summary>Creates the tracker it passes events to on the first event it tracks.</summary>
    public sealed class LazyEventTrackerDecorator : IEventTracker
    {
        private readonly Lazy<IEventTracker> _tracker;

        public LazyEventTrackerDecorator(Func<IEventTracker> factory)
        {
            // A failure to create the tracker is not kept: the next event tries again.
            _tracker = new Lazy<IEventTracker>(factory, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null) => _tracker.Value.Track(eventName, properties);

        public void Flush() => _tracker.Value.Flush();
    }
}
