using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Foundation.Networking.DomainName.Internal
{
    /// <summary>
    /// Reads DNS response messages (RFC 1035 section 4.1): the question names, and the A and AAAA
    /// records of the answer section as name-address pairs. Other record types (CNAME, ...) are
    /// skipped; the authority and additional sections are not read.
    /// </summary>
    internal sealed class DnsPacketParser : IDnsPacketParser
    {
        private const int HeaderLength = 12;
        private const int MaxNameLength = 255;
        private const int MaxLabelLength = 63;
        private const ushort TypeA = 1;
        private const ushort TypeAaaa = 28;
        private const ushort ClassInternet = 1;

        /// <inheritdoc />
        public DnsResponse ParseResponse(ReadOnlySpan<byte> packet)
        {
            if (packet.Length < HeaderLength) throw Invalid("The message is shorter than a DNS header.");

            // Header: ID, flags (QR is the top bit), QDCOUNT, ANCOUNT, NSCOUNT, ARCOUNT.
            if ((packet[2] & 0x80) == 0) throw Invalid("The message is a query, not a response.");

            var questionCount = ReadUInt16(packet, 4);
            var answerCount = ReadUInt16(packet, 6);
            var offset = HeaderLength;

            var questions = new List<string>(questionCount);
            for (var i = 0; i < questionCount; i++)
            {
                questions.Add(ReadName(packet, ref offset));
                Require(packet, offset, 4);
                offset += 4; // QTYPE, QCLASS
            }

            var answers = new List<DnsAnswer>();
            for (var i = 0; i < answerCount; i++)
            {
                var name = ReadName(packet, ref offset);
                Require(packet, offset, 10);
                var type = ReadUInt16(packet, offset);
                var recordClass = ReadUInt16(packet, offset + 2);
                var dataLength = ReadUInt16(packet, offset + 8); // after TTL
                offset += 10;
                Require(packet, offset, dataLength);

                if (recordClass == ClassInternet && (type == TypeA || type == TypeAaaa))
                {
                    var expectedLength = type == TypeA ? 4 : 16;
                    if (dataLength != expectedLength)
                    {
                        throw Invalid($"An address record holds {dataLength} bytes instead of {expectedLength}.");
                    }

                    answers.Add(new DnsAnswer(name, new IPAddress(packet.Slice(offset, dataLength).ToArray())));
                }

                offset += dataLength;
            }

            return new DnsResponse(questions, answers);
        }

        /// <summary>
        /// Reads a domain name at the offset and moves the offset past it. Names may end in a pointer
        /// to an earlier name (message compression); a pointer must point backwards, and the name's
        /// length is bounded, so a pointer loop ends in InvalidDataException.
        /// </summary>
        private static string ReadName(ReadOnlySpan<byte> packet, ref int offset)
        {
            var name = new StringBuilder();
            var position = offset;
            var end = -1; // where the name ends in the message, once a pointer was followed
            var length = 0;

            while (true)
            {
                Require(packet, position, 1);
                var labelLength = packet[position];

                if (labelLength == 0)
                {
                    position++;
                    break;
                }

                switch (labelLength & 0xC0)
                {
                    case 0xC0:
                        Require(packet, position, 2);
                        var target = ((labelLength & 0x3F) << 8) | packet[position + 1];
                        if (target >= position) throw Invalid("A name pointer does not point backwards.");

                        if (end < 0) end = position + 2;
                        position = target;
                        continue;
                    case 0x00:
                        break;
                    default:
                        throw Invalid("A name uses an unknown label type.");
                }

                Require(packet, position + 1, labelLength);
                length += labelLength + 1;
                if (labelLength > MaxLabelLength || length > MaxNameLength) throw Invalid("A name is too long.");

                if (name.Length > 0) name.Append('.');
                foreach (var b in packet.Slice(position + 1, labelLength))
                {
                    name.Append((char)b);
                }

                position += 1 + labelLength;
            }

            offset = end >= 0 ? end : position;
            return name.ToString();
        }

        private static ushort ReadUInt16(ReadOnlySpan<byte> packet, int offset) =>
            (ushort)((packet[offset] << 8) | packet[offset + 1]);

        private static void Require(ReadOnlySpan<byte> packet, int offset, int count)
        {
            if (offset + count > packet.Length) throw Invalid("The message ends too early.");
        }

        private static InvalidDataException Invalid(string message) => new InvalidDataException("Not a valid DNS response: " + message);
    }
}
