/*
 * Thrown when the service answered with a WCF fault; the fault becomes the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Foundation.Rpc.Client
{
    [Serializable]
    public class ServiceFaultException : ServiceCommunicationException
    {
        public ServiceFaultException()
        {
        }

        public ServiceFaultException(string message) : base(message)
        {
        }

        public ServiceFaultException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that goes with the Serializable attribute.
        /// </summary>
        protected ServiceFaultException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
