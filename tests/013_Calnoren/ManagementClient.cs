extern alias service;

using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Foundation.Common.Networking;
using Foundation.Rpc;
using service::Calnoren.Common.Rpc;
using service::Calnoren.Common.Rpc.Imc;
using service::Foundation.Common.Rpc.Subscription;

namespace Tests.Service
{
    /// <summary>A WCF client of the started service, as the README's lines make one.</summary>
    internal static class ManagementClient
    {
        /// <summary>A management address on a free port of this machine.</summary>
        public static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return $"net.tcp://127.0.0.1:{port}/ManagementChannel";
        }

        /// <summary>The opened factory goes to the test, which aborts it: an open duplex client keeps a pool thread receiving under Mono.</summary>
        public static IManagementChannel Connect(string address, IManagementEvents events, Action<ICommunicationObject> opened, int sendTimeoutSeconds = 10)
        {
            var factory = new DuplexChannelFactory<IManagementChannel>(new InstanceContext(events), new NetTcpBinding(SecurityMode.None) {SendTimeout = TimeSpan.FromSeconds(sendTimeoutSeconds)},
                                                                       new EndpointAddress(address));
            TaskOperations.Apply(factory.Endpoint);
            opened(factory);
            return factory.CreateChannel();
        }
    }

    /// <summary>The service's events, dropped; a test overrides those it watches.</summary>
    internal class ManagementEvents : IManagementEvents
    {
        public virtual void OnConnectionStateChanged(ConnectionState state) { }
        public virtual void OnVirtualLocationChanged(string location) { }
        public virtual void OnNetworkEvent(NetworkEventArgs args) { }
        public virtual void OnAdapterChanged(NetworkAdapterChangedEventArgs args) { }
        public virtual void OnHardwareAdapterChanged(NetworkInterfaceIndex oldValue, NetworkInterfaceIndex newValue, bool sleeping) { }
        public virtual void OnBandwidthEvent(BandwidthEvent bandwidthEvent) { }
        public virtual void OnBandwidthStatusChanged(BandwidthStatus status) { }
        public virtual void OnBandwidthDataChanged(BandwidthData data) { }
        public virtual void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics) { }
        public virtual void OnSpeedChanged(double speed) { }
        public virtual void OnSubscriptionChanged(SubscriptionStatus status) { }
        public virtual void OnTrialwareStatusChanged(TrialwareStatus status) { }
        public virtual void OnUpsellRequested(UpsellRequest request) { }
        public virtual void OnGdprPolicyAcceptedChanged(bool accepted) { }
        public virtual void OnDeviceHashChanged(string deviceHash) { }
        public virtual void OnNotification(NotificationMetadata notification) { }
        public virtual void OnMarketingMessage(MarketingMessage message) { }
    }
}
