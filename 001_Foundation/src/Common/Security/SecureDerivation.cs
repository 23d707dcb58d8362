using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Foundation.Annotations;

namespace Foundation.Common.Security
{
    /// <summary>
    /// Turns a text into another that does not reveal it (HMAC-SHA256 keyed by the entropy), e.g. to
    /// store values under names that say nothing of what they hold. The same entropy and text give
    /// the same result.
    /// </summary>
    public sealed class DeriveSecureString
    {
        private readonly byte[] _entropy;
        private readonly int _length;

        /// <param name="length">Bytes of the hash kept, 1 to 32; the result has twice as many hex digits.</param>
        public DeriveSecureString([NotNull] byte[] entropy, int length)
        {
            _entropy = (byte[]) Check.NotNull(entropy, nameof(entropy)).Clone();
            Check.InRange(ref length, nameof(length), 1, 32);
            _length = length;
        }

        public string DeriveString([NotNull] string value)
        {
            using (var hmac = new HMACSHA256(_entropy))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(Check.NotNull(value, nameof(value))));
                var result = new StringBuilder(_length * 2);
                for (var i = 0; i < _length; i++)
                {
                    result.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return result.ToString();
            }
        }
    }

    public static class ObjectProtector
    {
        /// <summary>PBKDF2 (RFC 2898) over the password and salt; the salt needs 8 bytes at least.</summary>
        public static DeriveBytes CreateDeriveBytes([NotNull] string password, [NotNull] byte[] salt, int iterations)
        {
            return new Rfc2898DeriveBytes(Check.NotNull(password, nameof(password)), Check.NotNull(salt, nameof(salt)), iterations);
        }
    }
}
