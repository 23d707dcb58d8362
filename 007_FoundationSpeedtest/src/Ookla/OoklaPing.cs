/*
 * Ping section of the Ookla CLI JSON, giving latency, jitter and progress, and used directly as
 * the ping result.
 */
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaPing : ISpeedTestPingResult
    {
        [DataMember(Name = "jitter")]
        public double Jitter { get; set; }

        [DataMember(Name = "latency")]
        public double Latency { get; set; }

        [DataMember(Name = "progress")]
        public double Progress { get; set; }
    }
}
