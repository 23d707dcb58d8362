using System;

namespace Foundation.Networking.DomainName
{
    public interface IDnsPacketParser
    {
        /// <summary>
        /// Parses a DNS response message (the payload of a UDP datagram, RFC 1035 section 4).
        /// Throws System.IO.InvalidDataException when the bytes are not a well-formed response.
        /// </summary>
        DnsResponse ParseResponse(ReadOnlySpan<byte> packet);
    }
}
