using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Rpc.Client.Faults;

namespace Foundation.Rpc
{
    /// <summary>
    /// The part of a service contract every duplex service offers: a client subscribes its callback
    /// channel after opening and unsubscribes before closing. A product contract derives from it.
    /// </summary>
    [ServiceContract]
    public interface IChannel
    {
        [OperationContract]
        void SubscribeToEvents();

        [OperationContract]
        void UnsubscribeFromEvents();
    }

    /// <summary>
    /// The callback contract: the service sends each event to the client as one Callback.
    /// </summary>
    [ServiceContract]
    public interface ICallbackChannel
    {
        [OperationContract(IsOneWay = true)]
        void SendCallback(Callback callback);
    }

    /// <summary>
    /// The object whose add_/remove_ event accessors stand behind the events of the proxied
    /// contract.
    /// </summary>
    public interface ICallbackEvents
    {
    }

    [ServiceContract]
    public interface ICommandQueryChannel
    {
        [OperationContract]
        Response SendQuery(Query query);

        /// <summary>The task form of SendQuery: one operation on the wire.</summary>
        [OperationContract]
        Task<Response> SendQueryAsync(Query query);
    }

    /// <summary>
    /// Base of the events the service sends. Its subclasses, from any loaded assembly, are its
    /// known types: Mono's WCF ignores [ServiceKnownType] on callback operations.
    /// </summary>
    [DataContract]
    [KnownType(nameof(GetKnownTypes))]
    public class Callback
    {
        private static IEnumerable<Type> GetKnownTypes()
        {
            return LoadedTypes().Where(x => x.IsSubclassOf(typeof(Callback)) && !x.ContainsGenericParameters);
        }

        internal static IEnumerable<Type> LoadedTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                            .Where(x => !x.IsDynamic)
                            .SelectMany(x =>
                            {
                                try
                                {
                                    return x.GetTypes();
                                }
                                catch (ReflectionTypeLoadException ex)
                                {
                                    return ex.Types.Where(t => t != null).ToArray();
                                }
                            });
        }
    }

    [DataContract]
    public class Query
    {
    }

    [DataContract]
    public class Response
    {
    }

    /// <summary>
    /// The detail of the fault a service operation ends with; Details may carry a more specific
    /// detail object, which the client maps to its own exception type. The detail types of the
    /// fault exceptions in any loaded assembly are its known types: Mono's WCF ignores
    /// [ServiceKnownType] on faults as well.
    /// </summary>
    [DataContract]
    [KnownType(nameof(GetKnownTypes))]
    public class GenericOperationFault
    {
        private static IEnumerable<Type> GetKnownTypes()
        {
            return Callback.LoadedTypes()
                           .Select(x => x.GetCustomAttribute<FaultExceptionAttribute>(false)?.DetailType)
                           .Where(x => x != null);
        }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public object Details { get; set; }

        public override string ToString()
        {
            return Operation + ": " + Message;
        }
    }
}
