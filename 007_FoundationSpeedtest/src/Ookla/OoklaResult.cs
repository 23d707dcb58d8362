/*
 * Identifier and link from the final Ookla output line; its Id becomes the result's id.
 */
using System;
using System.Runtime.Serialization;

namespace Foundation.Speedtest.Ookla
{
    [DataContract]
    internal class OoklaResult
    {

        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "url")]
        public Uri Url { get; set; }
    }
}
