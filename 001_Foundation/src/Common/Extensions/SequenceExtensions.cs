using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Foundation.Annotations;

namespace Foundation.Common.Extensions
{
    public static class SequenceExtensions
    {
        [ThreadStatic]
        private static Random _random;

        public static ReadOnlyCollection<T> AsReadOnly<T>([ValidatedNotNull] this T[] items) => Array.AsReadOnly(Check.NotNull(items, nameof(items)));

        /// <summary>A read-only copy of the items.</summary>
        public static IReadOnlyList<T> ToReadOnlyList<T>([ValidatedNotNull] this IEnumerable<T> items) => Array.AsReadOnly(Check.NotNull(items, nameof(items)).ToArray());

        /// <summary>A copy of the items in random order (Fisher–Yates).</summary>
        public static IReadOnlyList<T> Shuffle<T>([ValidatedNotNull] this IEnumerable<T> items)
        {
            var result = Check.NotNull(items, nameof(items)).ToArray();
            var random = _random ?? (_random = new Random(Guid.NewGuid().GetHashCode()));
            for (var i = result.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (result[i], result[j]) = (result[j], result[i]);
            }

            return result;
        }
    }
}
