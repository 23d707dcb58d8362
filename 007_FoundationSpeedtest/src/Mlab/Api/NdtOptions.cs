/*
 * Pairs a server with a byte limit for one test. A limit of 0 makes both transfer loops stop
 * before sending or receiving anything.
 */
using Foundation.Annotations;

namespace Foundation.Speedtest.Mlab.Api
{
    internal sealed class NdtOptions
    {
        public NdtOptions(NdtServer server, long bandwidthUsageLimit)
        {
            Check.NotNull(server, nameof(server));
            Check.InRange(ref bandwidthUsageLimit, nameof(bandwidthUsageLimit), min: 0, max: long.MaxValue);


            Server = server;
            BandwidthUsageLimit = bandwidthUsageLimit;
        }

        public NdtServer Server { get; init; }

        public long BandwidthUsageLimit { get; init; }
    }
}
