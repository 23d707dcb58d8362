using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Foundation.Annotations;

namespace Foundation.Common.Extensions
{
    public static class CollectionExtensions
    {
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>([ValidatedNotNull] this IEnumerable<T> items)
        {
            return new ReadOnlyCollection<T>(Check.NotNull(items, nameof(items)).ToList());
        }

        /// <summary>
        /// The capacity sizes the copy up front when the caller knows the count.
        /// </summary>
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>([ValidatedNotNull] this IEnumerable<T> items, int capacity)
        {
            var list = new List<T>(capacity);
            list.AddRange(Check.NotNull(items, nameof(items)));
            return new ReadOnlyCollection<T>(list);
        }

        [ThreadStatic]
        private static Random _random;

        /// <summary>
        /// One element picked uniformly at random; an empty list throws InvalidOperationException.
        /// </summary>
        public static T GetRandomElement<T>([ValidatedNotNull] this IReadOnlyList<T> items)
        {
            if (Check.NotNull(items, nameof(items)).Count == 0)
            {
                throw new InvalidOperationException("The list is empty.");
            }

            var random = _random ?? (_random = new Random(Guid.NewGuid().GetHashCode()));
            return items[random.Next(items.Count)];
        }
    }
}
