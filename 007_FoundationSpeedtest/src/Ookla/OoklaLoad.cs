/*
 * Download or upload section of the Ookla CLI JSON, deserialized by contract name and used
 * directly as the speed result for that phase.
 */
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaLoad : ISpeedTestSpeedResult
    {
        [DataMember(Name = "bandwidth")]
        public long Bandwidth { get; set; }

        [DataMember(Name = "bytes")]
        public long Bytes { get; set; }

        [DataMember(Name = "elapsed")]
        public long Elapsed { get; set; }

        [DataMember(Name = "progress")]
        public double Progress { get; set; }
    }
}
