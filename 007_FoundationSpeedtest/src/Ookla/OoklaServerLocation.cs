/*
 * Server list printed by the Ookla CLI's -L -f json call; the executor reads one line into this
 * class and returns its Servers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaServerLocation
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [DataMember(Name = "servers")]
        public IReadOnlyCollection<OoklaServer> Servers { get; set; }
    }
}
