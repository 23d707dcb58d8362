/*
 * Root object of one measurement message. AppInfo is settable because both the downloader and the
 * uploader replace it with their own counts.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Mlab.Api
{
    [Obfuscation(Exclude = true)]
    [DataContract]
    internal sealed class MeasurementData
    {
        [DataMember(Name = "AppInfo")]
        public AppInfo AppInfo { get; set; }
        
        [DataMember(Name = "ConnectionInfo")]
        public ConnectionInfo ConnectionInfo { get; init; }
    }
}
