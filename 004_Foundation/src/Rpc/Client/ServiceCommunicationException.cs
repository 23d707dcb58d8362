/*
 * Base type for the RPC client's errors, so a single catch covers both faults and unavailability.
 */
using System;
using System.Runtime.Serialization;

namespace Foundation.Rpc.Client
{
    [Serializable]
    public class ServiceCommunicationException : Exception
    {
        public ServiceCommunicationException()
        {
        }

        public ServiceCommunicationException(string message) : base(message)
        {
        }

        public ServiceCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that goes with the Serializable attribute.
        /// </summary>
        protected ServiceCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
