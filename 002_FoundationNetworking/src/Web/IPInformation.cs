/*
 * Data contract for an IP lookup reply, with a required "ip" member and optional "isp" and
 * "country_code" members. The address stays as text, and Address parses it on every read, throwing
 * when the text is null or not a valid address.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Foundation.Networking.Web
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    [DebuggerDisplay("{" + nameof(AddressInternal) + "}")]
    internal sealed class IPInformation : IIPInformation
    {
        [DataMember(Name = "ip", IsRequired = true)]
        public string AddressInternal { get; set; }

        public IPAddress Address => IPAddress.Parse(AddressInternal);

        [DataMember(Name = "isp", IsRequired = false)]
        public string InternetServiceProvider { get; set; }

        [DataMember(Name = "country_code", IsRequired = false)]
        public string CountryCode { get; set; }
    }
}
