using System.Net;
using JetBrains.Annotations;
using Foundation.Annotations;

namespace Foundation.Networking.DomainName
{
    /// <summary>
    ///     Represents a DNS answer.
    /// </summary>
    public sealed class DnsAnswer
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DnsAnswer"/> class.
        /// </summary>
        /// <param name="domain">The domain name.</param>
        /// <param name="address">The IP address.</param>
        public DnsAnswer([NotNull] string domain, [NotNull] IPAddress address)
        {
            // Both values are required, and null throws.
            domain.NotNull(nameof(domain));
            address.NotNull(nameof(address));

            Domain = domain;
            Address = address;
        }

        /// <summary>
        ///     Gets the record domain name.
        /// </summary>
        [NotNull]
        public string Domain { get; }

        /// <summary>
        ///     Gets the record IP address.
        /// </summary>
        [NotNull]
        public IPAddress Address { get; }
    }
}
