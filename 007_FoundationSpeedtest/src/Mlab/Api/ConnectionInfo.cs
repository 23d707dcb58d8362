/*
 * Record for a measurement's ConnectionInfo object, mapping Client, Server and the JSON field
 * UUID, which is stored as Id.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Mlab.Api
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    internal record ConnectionInfo
    {
        [DataMember(Name = "Client")] 
        public string Client { get; init; }

        [DataMember(Name = "Server")] 
        public string Server { get; init; }

        [DataMember(Name = "UUID")] 
        public string Id { get; init; }
    }
}
