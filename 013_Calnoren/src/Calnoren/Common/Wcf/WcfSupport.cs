namespace Calnoren.Common.Wcf
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using Foundation.Rpc;
    using NLog;

    /// <summary>The fault of an operation that needs the internet when there is none.</summary>
    [DataContract]
    public sealed class NoInternetOperationFault
    {
        [DataMember] public string Operation { get; set; }
    }

    /// <summary>Raised by the host when a client's channel opens or faults.</summary>
    public interface IChannelEvents
    {
        event EventHandler ChannelConnected;

        event EventHandler ChannelFaulted;
    }

    /// <summary>A failure to send an event to one client.</summary>
    public sealed class DispatchExceptionEventArgs : EventArgs
    {
        public DispatchExceptionEventArgs(Exception exception, object source)
        {
            Exception = exception;
            Source = source;
        }

        public Exception Exception { get; }

        /// <summary>The client the event was sent to.</summary>
        public object Source { get; }
    }

    /// <summary>Marks a public member of the channel that is not offered over RPC.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProhibitRpcAttribute : Attribute
    {
    }

    /// <summary>The operation names and messages of the account faults.</summary>
    public static class FaultMessages
    {
        public const string SIGN_IN_STR = "SignIn";
        public const string SIGN_OUT_STR = "SignOut";
        public const string QUERY_SUBSCRIPTION_STATUS_STR = "QuerySubscriptionStatus";
        public const string SET_REFERRER_STR = "SetReferrer";
        public const string SIGN_IN_ALREADY_IN_PROGRESS = "A sign-in is already in progress.";
        public const string SIGN_OUT_ALREADY_IN_PROGRESS = "A sign-out is already in progress.";
    }

    /// <summary>
    /// Logs what an operation throws and sends the client a <see cref="GenericOperationFault"/> for an
    /// exception that is not a fault already, so the channel stays usable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorHandlerBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers)
            {
                (dispatcher as ChannelDispatcher)?.ErrorHandlers.Add(this);
            }
        }

        public bool HandleError(Exception error)
        {
            Logger.Error(error, "Operation failed.");
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is FaultException)
            {
                return;
            }

            var detail = new GenericOperationFault {Operation = OperationContext.Current?.IncomingMessageHeaders?.Action, Message = error.GetBaseException().Message};
            var faultException = new FaultException<GenericOperationFault>(detail, detail.ToString());
            fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
        }
    }
}

namespace Foundation.Common
{
    /// <summary>The level an operation's failure is logged at.</summary>
    public enum ExceptionLogLevel
    {
        Debug,
        Error
    }
}
