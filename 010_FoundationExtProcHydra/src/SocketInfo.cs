using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Foundation.Annotations;

namespace Foundation.Common.Networking
{
    /// <summary>A socket by its local and remote end points and protocol; equal when all three are.</summary>
    public sealed class SocketInfo : IEquatable<SocketInfo>
    {
        public SocketInfo([NotNull] IPEndPoint localAddress, [NotNull] IPEndPoint remoteAddress, ProtocolType protocolType)
        {
            LocalAddress = Check.NotNull(localAddress, nameof(localAddress));
            RemoteAddress = Check.NotNull(remoteAddress, nameof(remoteAddress));
            ProtocolType = protocolType;
        }

        /// <summary>Any address, port 0: any remote end.</summary>
        public static IPEndPoint AnyEndPoint => new IPEndPoint(IPAddress.Any, 0);

        public IPEndPoint LocalAddress { get; }

        public IPEndPoint RemoteAddress { get; }

        public ProtocolType ProtocolType { get; }

        public void Deconstruct(out IPEndPoint localAddress, out IPEndPoint remoteAddress, out ProtocolType protocolType)
        {
            localAddress = LocalAddress;
            remoteAddress = RemoteAddress;
            protocolType = ProtocolType;
        }

        public bool Equals(SocketInfo other) =>
            other != null && ProtocolType == other.ProtocolType && LocalAddress.Equals(other.LocalAddress) && RemoteAddress.Equals(other.RemoteAddress);

        public override bool Equals(object obj) => Equals(obj as SocketInfo);

        public override int GetHashCode() => unchecked((LocalAddress.GetHashCode() * 397 ^ RemoteAddress.GetHashCode()) * 397 ^ (int) ProtocolType);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} --> {2}", ProtocolType, LocalAddress, RemoteAddress);
    }

    /// <summary>The bytes the tunnel received and transmitted.</summary>
    public struct TrafficCounters
    {
        public long Rx { get; set; }

        public long Tx { get; set; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "rx={0} tx={1}", Rx, Tx);
    }

    public static class IPEndPointExtensions
    {
        private const int AfInet = 2;
        private const int AfInet6 = 23;

        /// <summary>
        /// The end point of a Windows sockaddr: sockaddr_in (family 2, port in network order, 4
        /// address bytes) or sockaddr_in6 (family 23, port, flow info, 16 address bytes, scope id).
        /// </summary>
        public static IPEndPoint CreateFromBytes([NotNull] byte[] sockAddr)
        {
            Check.NotNull(sockAddr, nameof(sockAddr));
            if (sockAddr.Length < 2)
            {
                throw new ArgumentException("A sockaddr holds at least its family.", nameof(sockAddr));
            }

            var family = sockAddr[0] | sockAddr[1] << 8;
            switch (family)
            {
                case AfInet when sockAddr.Length >= 8:
                    return new IPEndPoint(new IPAddress(Slice(sockAddr, 4, 4)), Port(sockAddr));
                case AfInet6 when sockAddr.Length >= 24:
                    var scopeId = sockAddr.Length >= 28 ? BitConverter.ToUInt32(sockAddr, 24) : 0u;
                    return new IPEndPoint(new IPAddress(Slice(sockAddr, 8, 16), scopeId), Port(sockAddr));
                default:
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Not a sockaddr_in or sockaddr_in6 (family {0}, {1} bytes).", family, sockAddr.Length), nameof(sockAddr));
            }
        }

        private static int Port(byte[] sockAddr) => sockAddr[2] << 8 | sockAddr[3];

        private static byte[] Slice(byte[] bytes, int offset, int count)
        {
            var slice = new byte[count];
            Array.Copy(bytes, offset, slice, 0, count);
            return slice;
        }
    }
}
