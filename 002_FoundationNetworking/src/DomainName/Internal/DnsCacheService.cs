/*
 * Clears the DNS cache on request by forwarding the call to DnsCache.Clear.
 */
using Foundation.Common.Networking;

namespace Foundation.Networking.DomainName.Internal
{
    /// <inheritdoc />
    internal sealed class DnsCacheService : IDnsCacheService
    {
        /// <inheritdoc />
        public void ClearCache()
        {
            DnsCache.Clear();
        }
    }
}
