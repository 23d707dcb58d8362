// Stand-in for the DNS client's cache flush behind Foundation.Common.Networking.DnsCache
// (DnsFlushResolverCache in dnsapi.dll). Mono resolves through the system resolver, which keeps no
// cache this process could flush, so a flush is only counted; tests read FlushCount.
using System.Threading;

namespace Foundation.Common.Networking
{
    public static class DnsCache
    {
        private static int _flushCount;

        /// <summary>How many times the cache has been flushed in this process.</summary>
        internal static int FlushCount => Volatile.Read(ref _flushCount);

        public static void Clear()
        {
            Interlocked.Increment(ref _flushCount);
        }
    }
}
