/*
 * Holds a static route as its destination prefix, optional gateway and interface index, and is
 * marked serializable so a set of them can be stored and read back. Equality and the hash code
 * both cover all three properties. That lets a HashSet find and remove an entry built fresh from
 * the same values. A null gateway is a valid value and equals only another null gateway.
 */
using System;
using System.Net;
using System.Reflection;
using Foundation.Annotations;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.Routing
{
    /// <summary>
    ///     Represents a routing table entry that was
    ///     added by another instance of this bundle.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    internal sealed class StaticRouteEntry :
        IEquatable<StaticRouteEntry>
    {
        public StaticRouteEntry(IPNetworkPrefix destinationNetwork, [CanBeNull] IPAddress? gateway, NetworkInterfaceIndex interfaceIndex)
        {
            DestinationNetwork = destinationNetwork;
            Gateway = gateway;
            InterfaceIndex = interfaceIndex;
        }

        [PublicAPI]
        public IPNetworkPrefix DestinationNetwork { get; }

        [PublicAPI]
        [CanBeNull]
        public IPAddress? Gateway { get; }

        [PublicAPI]
        public NetworkInterfaceIndex InterfaceIndex { get; }

        #region Equality members

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            
            // An object of another type, or null, casts to null and so compares unequal.
            var entry = obj as StaticRouteEntry;

            // ReSharper disable once PossibleNullReferenceException
            return entry != null && Equals(entry);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The three hashes are combined with the multiplier 397 and XOR, and a null gateway
            // adds 0. This must stay in step with Equals: a field added to one belongs in the
            // other.
            return
                ((DestinationNetwork.GetHashCode() * 397) ^
                  (Gateway != null ? Gateway.GetHashCode() : 0))
                * 397 ^ InterfaceIndex.GetHashCode();
        }

        /// <inheritdoc />
        public bool Equals(StaticRouteEntry? other)
        {
            if (other is null) return false;

            if (ReferenceEquals(this, other)) return true;

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (!DestinationNetwork.Equals(other.DestinationNetwork))
                return false;

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (!Equals(Gateway, other.Gateway))
                return false;

            // This is reached only when prefix and gateway already match; the static object.Equals
            // used for the gateway treats two nulls as equal.
            return InterfaceIndex.Equals(other.InterfaceIndex);
        }

        #endregion
    }
}
