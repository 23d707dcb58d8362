/*
 * Holds a byte count and elapsed time in microseconds, mapped to the JSON names NumBytes and
 * ElapsedTime.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Mlab.Api
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    internal sealed class AppInfo
    {
        [DataMember(Name = "ElapsedTime")]
        public long ElapsedMicroseconds { get; set; }

        [DataMember(Name = "NumBytes")]
        public long ByteCount { get; set; }
    }
}
