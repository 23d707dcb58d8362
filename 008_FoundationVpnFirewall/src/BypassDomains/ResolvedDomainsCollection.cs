using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Foundation.Vpn.Firewall.BypassDomains
{
    /// <summary>
    /// The routed addresses per answered domain name (case-insensitive). Enumerating gives every
    /// address once. Not thread-safe: the owner locks.
    /// </summary>
    internal sealed class ResolvedDomainsCollection : IEnumerable<IPAddress>
    {
        private readonly Dictionary<string, HashSet<IPAddress>> _addresses =
            new Dictionary<string, HashSet<IPAddress>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The domains with addresses, read when enumerated (so the collection may change while it is).</summary>
        public IEnumerable<string> Domains
        {
            get
            {
                foreach (var domain in _addresses.Keys.ToArray())
                {
                    yield return domain;
                }
            }
        }

        public void Add(string domain, IPAddress address)
        {
            if (!_addresses.TryGetValue(domain, out var addresses))
            {
                _addresses.Add(domain, addresses = new HashSet<IPAddress>());
            }

            addresses.Add(address);
        }

        /// <summary>
        /// The domain's addresses that no other domain holds: those whose routes go with it. (Two
        /// names often share an address; its route stays while one of them holds it.)
        /// </summary>
        public IEnumerable<IPAddress> GetAddresses(string domain) =>
            _addresses.TryGetValue(domain, out var addresses)
                ? addresses.Where(address => !_addresses.Any(x => x.Value != addresses && x.Value.Contains(address))).ToArray()
                : new IPAddress[0];

        public void Remove(string domain) => _addresses.Remove(domain);

        public void Clear() => _addresses.Clear();

        public IEnumerator<IPAddress> GetEnumerator() => _addresses.Values.SelectMany(x => x).Distinct().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
