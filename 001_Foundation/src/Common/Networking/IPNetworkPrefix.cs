using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// An IP network in CIDR form ("10.0.0.0/8"), with value equality. Serializable, and convertible to
    /// and from its text so that serializers store it as a string.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(IPNetworkPrefixConverter))]
    public struct IPNetworkPrefix : IEquatable<IPNetworkPrefix>
    {
        private readonly byte[] _address;
        private readonly int _prefixLength;

        public IPNetworkPrefix(IPAddress address, int prefixLength)
        {
            if (address == null) throw new ArgumentNullException(nameof(address));

            var bits = address.AddressFamily == AddressFamily.InterNetwork ? 32
                : address.AddressFamily == AddressFamily.InterNetworkV6 ? 128
                : throw new ArgumentException("Only IPv4 and IPv6 addresses form a prefix.", nameof(address));
            if (prefixLength < 0 || prefixLength > bits)
            {
                throw new ArgumentOutOfRangeException(nameof(prefixLength), prefixLength, $"The prefix length must be within [0, {bits}].");
            }

            _address = address.GetAddressBytes();
            _prefixLength = prefixLength;
        }

        public IPAddress Address => new IPAddress(_address ?? new byte[4]);

        public int PrefixLength => _prefixLength;

        public AddressFamily AddressFamily => Address.AddressFamily;

        /// <summary>Whether the address lies within this network.</summary>
        public bool Contains(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily) return false;

            var bytes = address.GetAddressBytes();
            var network = _address ?? new byte[4];
            for (var bit = 0; bit < _prefixLength; bit++)
            {
                var mask = 0x80 >> (bit % 8);
                if ((bytes[bit / 8] & mask) != (network[bit / 8] & mask)) return false;
            }

            return true;
        }

        public static IPNetworkPrefix Parse(string text)
        {
            if (!TryParse(text, out var prefix))
            {
                throw new FormatException($"'{text}' is not an IP network prefix such as 10.0.0.0/8.");
            }

            return prefix;
        }

        public static bool TryParse(string text, out IPNetworkPrefix prefix)
        {
            prefix = default;
            var slash = text?.IndexOf('/') ?? -1;
            if (slash < 0
                || !IPAddress.TryParse(text.Substring(0, slash), out var address)
                || !int.TryParse(text.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length > (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))
            {
                return false;
            }

            prefix = new IPNetworkPrefix(address, length);
            return true;
        }

        public bool Equals(IPNetworkPrefix other)
        {
            if (_prefixLength != other._prefixLength) return false;

            var mine = _address ?? new byte[4];
            var theirs = other._address ?? new byte[4];
            if (mine.Length != theirs.Length) return false;
            for (var i = 0; i < mine.Length; i++)
            {
                if (mine[i] != theirs[i]) return false;
            }

            return true;
        }

        public override bool Equals(object obj) => obj is IPNetworkPrefix other && Equals(other);

        public override int GetHashCode()
        {
            var hash = _prefixLength;
            foreach (var b in _address ?? new byte[4])
            {
                hash = hash * 31 + b;
            }

            return hash;
        }

        public static bool operator ==(IPNetworkPrefix left, IPNetworkPrefix right) => left.Equals(right);

        public static bool operator !=(IPNetworkPrefix left, IPNetworkPrefix right) => !left.Equals(right);

        public override string ToString() => Address + "/" + _prefixLength.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Converts an <see cref="IPNetworkPrefix"/> to and from its CIDR text.</summary>
    public sealed class IPNetworkPrefixConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text ? IPNetworkPrefix.Parse(text) : base.ConvertFrom(context, culture, value);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is IPNetworkPrefix prefix
                ? prefix.ToString()
                : base.ConvertTo(context, culture, value, destinationType);
    }
}
