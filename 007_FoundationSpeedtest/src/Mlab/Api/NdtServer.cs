using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Mlab.Api
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    internal sealed class NdtServer
    {
        [DataMember(Name = "machine")] 
        public string Machine { get; init; }

        [DataMember(Name = "location")] 
        public NdtServerLocation Location { get; init; }

        [DataMember(Name = "urls")]
        public IReadOnlyDictionary<string, string> Urls { get; init; }
    }
}
