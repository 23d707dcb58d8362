/*
 * One JSON line of Ookla CLI output, used both for progress lines and for the final result;
 * explicit interface members map its contract fields onto ISpeedtestResult.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaSpeedtestResult : ISpeedtestResult
    {
        public string SpeedTestServiceName { get; } = "ookla";


        /// <summary>
        /// Lines without a result section get the current local tick count instead, so their id
        /// differs with each read.
        /// </summary>
        string ISpeedtestResult.Id => Result?.Id.ToString(CultureInfo.InvariantCulture) ?? DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [DataMember(Name = "ping")]
        public OoklaPing Ping { get; set; }

        [DataMember(Name = "download")]
        public OoklaLoad Download { get; set; }

        [DataMember(Name = "upload")]
        public OoklaLoad Upload { get; set; }

        [DataMember(Name = "packetLoss")]
        public double PacketLoss { get; set; }

        [DataMember(Name = "isp")]
        public string Isp { get; set; }
        
        [DataMember(Name = "interface")]
        public OoklaInterface Interface { get; set; }

        [DataMember(Name = "server")]
        public OoklaServer Server { get; set; }

        [DataMember(Name = "result")]
        public OoklaResult Result { get; set; }

        /// <summary>
        /// Only the line of type "result", in any letter case, is final; progress lines carry other
        /// types.
        /// </summary>
        public bool IsFinal => string.Equals(Type, "result", StringComparison.OrdinalIgnoreCase);

        ISpeedtestServer ISpeedtestResult.Server => Server;

        ISpeedTestPingResult ISpeedtestResult.Ping => Ping;

        /// <summary>
        /// Null when the line has no interface section.
        /// </summary>
        string ISpeedtestResult.ExternalIp => Interface?.ExternalIp;

        ISpeedTestSpeedResult ISpeedtestResult.Download => Download;

        ISpeedTestSpeedResult ISpeedtestResult.Upload => Upload;

        string ISpeedtestResult.InternetServiceProvider => Isp;
    }
}
