/*
 * Server entry as deserialized from the Ookla CLI JSON, used both in server lists and inside
 * results.
 */
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaServer : ISpeedtestServer
    {

        /// <summary>
        /// The executor's default server uses Id 0, which leaves out the -s argument so that the
        /// CLI picks a server itself; any other value is passed as -s.
        /// </summary>
        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "country")]
        public string Country { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "port")]
        public long Port { get; set; }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }
    }
}
