namespace ServiceHost
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceProcess;
    using Foundation.Common.Debugging;
    using Foundation.Common.Extensions;
    using Foundation.Rpc;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Wcf;
    using Calnoren.Service.Application;
    using NLog;
    using ServiceDiagnostics;

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new VpnService());
        }
    }

    /// <summary>The Windows service: starts the management host, hands it the power events, stops it.</summary>
    internal sealed class VpnService : ServiceBase
    {
        private ManagementHost _host;

        public VpnService()
        {
            ServiceName = typeof(VpnService).Assembly.GetProductName();
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            _host = ManagementHost.Start();
        }

        protected override void OnStop()
        {
            _host?.Dispose();
            _host = null;
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            _host?.Channel.HandlePowerEvent(powerStatus);
            return true;
        }
    }

    /// <summary>
    /// Creates the management channel and offers it to the UI over WCF: a duplex net.tcp endpoint at
    /// the address of the quirk service/address (net.tcp://127.0.0.1:18733/ManagementChannel when
    /// unset). A client channel's first message raises ChannelConnected, and its fault ChannelFaulted.
    /// </summary>
    internal sealed class ManagementHost : IChannelEvents, IDisposable
    {
        public const string DefaultAddress = "net.tcp://127.0.0.1:18733/ManagementChannel";

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly System.ServiceModel.ServiceHost _serviceHost;

        private ManagementHost()
        {
            Channel = new ManagementChannelImpl(this);
            _serviceHost = new System.ServiceModel.ServiceHost(Channel);
            var endpoint = _serviceHost.AddServiceEndpoint(typeof(IManagementChannel), new NetTcpBinding(SecurityMode.None), Address);
            endpoint.Behaviors.Add(new ClientChannelWatcher(this));
            TaskOperations.Apply(endpoint);
            _serviceHost.Open();
            Logger.Info("Management channel open at {0}.", Address);
        }

        public event EventHandler ChannelConnected;

        public event EventHandler ChannelFaulted;

        public static string Address => Quirks.Instance["service"].Get<string>("address").Value ?? DefaultAddress;

        public ManagementChannelImpl Channel { get; }

        /// <summary>Sets up the boot error handling, then creates the channel and opens its host.</summary>
        public static ManagementHost Start()
        {
            ExceptionTrackingService.SetupBootErrorHandling();
            return new ManagementHost();
        }

        public void Dispose()
        {
            try
            {
                _serviceHost.Close(TimeSpan.FromSeconds(5));
            }
            catch (CommunicationException)
            {
                _serviceHost.Abort();
            }
            catch (System.TimeoutException)
            {
                _serviceHost.Abort();
            }

            Channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private sealed class ClientChannelWatcher : IEndpointBehavior, IDispatchMessageInspector
        {
            private readonly ManagementHost _host;
            private readonly HashSet<IClientChannel> _channels = new HashSet<IClientChannel>();

            public ClientChannelWatcher(ManagementHost host)
            {
                _host = host;
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                lock (_channels)
                {
                    if (!_channels.Add(channel))
                    {
                        return null;
                    }
                }

                channel.Faulted += (s, e) => _host.ChannelFaulted?.Invoke(_host, EventArgs.Empty);
                channel.Closed += (s, e) =>
                {
                    lock (_channels)
                    {
                        _channels.Remove(channel);
                    }
                };
                _host.ChannelConnected?.Invoke(_host, EventArgs.Empty);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }
    }
}
