/*
 * Network interface section of the Ookla CLI JSON output, mapped by data contract names; the
 * result exposes only its external IP.
 */
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaInterface
    {

        [DataMember(Name = "internalIp")]
        public string InternalIp { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "macAddr")]
        public string MacAddr { get; set; }

        [DataMember(Name = "isVpn")]
        public bool IsVpn { get; set; }

        [DataMember(Name = "externalIp")]
        public string ExternalIp { get; set; }
    }
}
