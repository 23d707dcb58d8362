/*
 * City and country of a located server, read from its "location" object.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Mlab.Api
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    internal record NdtServerLocation
    {
        [DataMember(Name = "city")]
        public string City { get; init; }

        [DataMember(Name = "country")]
        public string Country { get; init; }
    }
}
