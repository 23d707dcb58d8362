using System;
using System.Collections.Generic;
using Foundation.Annotations;

namespace Foundation.Common.Vpn
{
    /// <summary>
    /// A virtual location by its code (e.g. "US", "USNYC"), with the codes of the locations inside it.
    /// Two locations are equal when their codes are, ignoring case. <see cref="Any"/> has the empty
    /// code: no location chosen.
    /// </summary>
    public sealed class VpnLocation : IEquatable<VpnLocation>
    {
        public static readonly VpnLocation Any = new VpnLocation(string.Empty);

        public VpnLocation([NotNull] string code) : this(code, null)
        {
        }

        public VpnLocation([NotNull] string code, string[] children)
        {
            Code = Check.NotNull(code, nameof(code));
            Children = children ?? new string[0];
        }

        public string Code { get; }

        public IReadOnlyList<string> Children { get; }

        public bool IsDefined => Code.Length != 0;

        public bool Equals(VpnLocation other) => other != null && StringComparer.OrdinalIgnoreCase.Equals(Code, other.Code);

        public override bool Equals(object obj) => Equals(obj as VpnLocation);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Code);

        public static bool operator ==(VpnLocation left, VpnLocation right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(VpnLocation left, VpnLocation right) => !(left == right);

        public override string ToString() => IsDefined ? Code : "*";
    }
}
