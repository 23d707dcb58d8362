namespace Calnoren.Common.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Rpc;
    using Calnoren.Common.Rpc.Promotions;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;

    /// <summary>
    /// What the UI calls on the service. The events come back through <see cref="IManagementEvents"/>
    /// once the client has called <see cref="IChannel.SubscribeToEvents"/>.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IManagementEvents))]
    public interface IManagementChannel : IChannel
    {
        // Connection
        [OperationContract] Task Connect(ConnectionReason reason);
        [OperationContract] Task ConnectTo(string location, ConnectionReason reason);
        [OperationContract] Task Disconnect(ConnectionReason reason);
        [OperationContract(Name = "ConnectAsync")] Task ConnectAsync(ConnectionReason reason);
        [OperationContract(Name = "ConnectToAsync")] Task ConnectToAsync(string location, ConnectionReason reason);
        [OperationContract(Name = "DisconnectAsync")] Task DisconnectAsync(ConnectionReason reason);
        [OperationContract] ConnectionState GetConnectionState();
        [OperationContract] Task<IEnumerable<string>> GetVpnProtocolOptionsAsync();
        [OperationContract] Task<IEnumerable<string>> GetSupportedDNNSServiceProtocolsAsync();

        // Locations
        [OperationContract] Task<string[]> GetAvailableVirtualLocations();
        [OperationContract] Task<string> GetVirtualLocation();
        [OperationContract] Task SetVirtualLocation(string location);
        [OperationContract] Task PreselectVirtualLocation(string location);
        [OperationContract] Task<string[]> QueryVirtualLocationCodes();
        [OperationContract] Task<string[]> GetQuickLocations();
        [OperationContract] Task<bool> UpdateQuickLocations(string quickLocation);

        // Account, purchase and bundle
        [OperationContract] Task<SubscriptionStatus> SignIn(SignInInfo info);
        [OperationContract] Task<SubscriptionStatus> SignOut();
        [OperationContract] Task<SubscriptionStatus> QuerySubscription(bool invalidate);
        [OperationContract] Task<SubscriptionStatus> QuerySubscriptionStatus(bool invalidate);
        [OperationContract] Task<ReferrerStatus> QueryReferrer();
        [OperationContract] Task<ReferrerStatus> SetReferrer(string referrer);
        [OperationContract] Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate);
        [OperationContract] Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details);
        [OperationContract] Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept);
        [OperationContract] Task ConfirmUpsellRequest(UpsellRequest request);
        [OperationContract] Task<TrialwareStatus> GetTrialwareStatus();
        [OperationContract] Task<BundleState> GetBundleState();
        [OperationContract] Task<bool> SetBundleState(BundleState state);

        // Settings and state
        [OperationContract] GeneralSettingsData GetGeneralSettings();
        [OperationContract] void SetGeneralSettings(GeneralSettingsData settings);
        [OperationContract] NetworkSettingsData GetNetworkSettings();
        [OperationContract] void SetNetworkSettings(NetworkSettingsData settings);
        [OperationContract] ConfigurablePropertyMetadata[] GetAdvancedConfiguration();
        [OperationContract] void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties);
        [OperationContract] KeyedValueMetadata[] QueryUserSettings(Guid[] keys);
        [OperationContract] void UpdateUserSettings(KeyedValueMetadata[] settings);
        [OperationContract] Task<ClientState> GetClientState();
        [OperationContract] Task<bool> SetClientState(ClientState state);
        [OperationContract] Task UpdateCurrentLocalization(string code);
        [OperationContract] KeyedValueMetadata[] QueryServiceState(Guid[] keys);
        [OperationContract] bool IsFeatureEnabled(FeatureKey featureKey);
        [OperationContract] void SetFeatureState(KeyedValueMetadata[] values);
        [OperationContract] Task<string> GetBlockedDomainsFeatureValue();
        [OperationContract] Task<string> GetBlockedNetworksFeatureValue();

        // First run and opt-in
        [OperationContract] Task<FirstRunState> GetFirstRunState();
        [OperationContract] Task<bool> GetGdprPolicyAccepted();
        [OperationContract] Task AcceptGdprPolicy(bool accept);
        [OperationContract] void ResetOptin();
        [OperationContract] Task<bool> UpdateSurveyMonkeyStatus();

        // Help centre and reviews
        [OperationContract] Task<Section[]> GetSections(string locale);
        [OperationContract] Task<Article[]> GetArticles(long sectionId, string locale);
        [OperationContract] Task<Vote> CreateVote(Vote vote);
        [OperationContract] Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest);
        [OperationContract] Task<ArticleComment> CreateComment(ArticleComment articleComment);
        [OperationContract] Task<Section[]> SafeGetSections(string locale);
        [OperationContract] Task<Article[]> SafeGetArticlesBy(long sectionId, string locale);
        [OperationContract] Task<Vote> Vote(Vote vote);
        [OperationContract] Task<TicketRequest> RequestZendeskTicket(TicketRequest ticketRequest);
        [OperationContract] Task<SubmitReviewResponse> SubmitRating(Review review);
        [OperationContract] Task<SubmitReviewResponse> SubmitReview(Review review);

        // Promotions and ads
        [OperationContract] Task<Promotion[]> GetPromotions();
        [OperationContract(Name = "GetPromotionsAsync")] Task<Promotion[]> GetPromotionsAsync();
        [OperationContract] Task<double> GetTopMoneySavingAmountAsync();
        [OperationContract] Task PauseAdvertisements();
        [OperationContract] Task ResumeAdvertisements();

        // Traffic, latency and network
        [OperationContract] Task<BandwidthStatus> QueryBandwidthFor24Hours();
        [OperationContract] Task<UserTrafficStatistics[]> GetUserTrafficStatistics();
        [OperationContract] Task<BandwidthData> GetBandwidthData();
        [OperationContract] Task UpdateLatency();
        [OperationContract] TimeSpan GetCurrentLatency();
        [OperationContract] TimeSpan GetCurrentConnectedTime();
        [OperationContract] Task<double> GetServerLoad();
        [OperationContract] Task<string> GetIPv4Address();
        [OperationContract] Task<string> GetISPName();
        [OperationContract] Task<string> GetIPAddressAsync();
        [OperationContract] Task<string> GetInternetServiceProviderAsync();
        [OperationContract] Task<bool> GetIsInternetConnected();
        [OperationContract] Task<WlanNetworkAdapterInfo> GetActiveWlanAdapterInfo();
        [OperationContract] WlanNetworkAdapterInfo GetWlanAdapterInfoForPrimaryInterface();

        // Service
        [OperationContract] Task<ApplicationUpdateStatus> GetUpdateStatus();
        [OperationContract] Task<bool> Update();
        [OperationContract] Task<bool> CheckHeartbeat(bool communicationLayerOnly);
        [OperationContract] string GetVersion();
        [OperationContract] string GetDeviceHash();
        [OperationContract] Task TrackEvent(string eventName, string eventBody);
    }

    /// <summary>The events the service sends to a subscribed UI.</summary>
    [ServiceContract]
    public interface IManagementEvents
    {
        [OperationContract(IsOneWay = true)] void OnConnectionStateChanged(ConnectionState state);
        [OperationContract(IsOneWay = true)] void OnVirtualLocationChanged(string location);
        [OperationContract(IsOneWay = true)] void OnNetworkEvent(NetworkEventArgs args);
        [OperationContract(IsOneWay = true)] void OnAdapterChanged(NetworkAdapterChangedEventArgs args);
        [OperationContract(IsOneWay = true)] void OnHardwareAdapterChanged(Foundation.Common.Networking.NetworkInterfaceIndex oldValue, Foundation.Common.Networking.NetworkInterfaceIndex newValue, bool sleeping);
        [OperationContract(IsOneWay = true)] void OnBandwidthEvent(BandwidthEvent bandwidthEvent);
        [OperationContract(IsOneWay = true)] void OnBandwidthStatusChanged(BandwidthStatus status);
        [OperationContract(IsOneWay = true)] void OnBandwidthDataChanged(BandwidthData data);
        [OperationContract(IsOneWay = true)] void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics);
        [OperationContract(IsOneWay = true)] void OnSpeedChanged(double speed);
        [OperationContract(IsOneWay = true)] void OnSubscriptionChanged(SubscriptionStatus status);
        [OperationContract(IsOneWay = true)] void OnTrialwareStatusChanged(TrialwareStatus status);
        [OperationContract(IsOneWay = true)] void OnUpsellRequested(UpsellRequest request);
        [OperationContract(IsOneWay = true)] void OnGdprPolicyAcceptedChanged(bool accepted);
        [OperationContract(IsOneWay = true)] void OnDeviceHashChanged(string deviceHash);
        [OperationContract(IsOneWay = true)] void OnNotification(Imc.NotificationMetadata notification);
        [OperationContract(IsOneWay = true)] void OnMarketingMessage(Imc.MarketingMessage message);
    }
}
