using System.Collections.Generic;

namespace Foundation.Common.Extensions
{
    /// <summary>
    /// Provides helper methods for key value pair.
    /// </summary>
    public static class KeyValuePairExtensions
    {
        /// <summary>
        /// Deconstructs the specified key value pair.
        /// </summary>
        /// <typeparam name="T1">The key type.</typeparam>
        /// <typeparam name="T2">The value type.</typeparam>
        /// <param name="pair">The key value pair.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public static void Deconstruct<T1, T2>(this KeyValuePair<T1, T2> pair, out T1 key, out T2 value)
        {
            // Lets dictionary entries be unpacked as "var (key, value)" in foreach loops on this
            // framework.
            key = pair.Key;
            value = pair.Value;
        }
    }
}
