/*
 * Exception for speed test failures, with the standard constructors, including the protected one
 * used when instances are deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Foundation.Speedtest
{
    [Serializable]
    public class SpeedtestException : Exception
    {
        public SpeedtestException() { }
        public SpeedtestException(string message) : base(message) { }
        public SpeedtestException(string message, Exception innerException) : base(message, innerException) { }
        protected SpeedtestException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
