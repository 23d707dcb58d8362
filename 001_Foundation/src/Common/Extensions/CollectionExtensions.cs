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

        public static T NotNull<T>([ValidatedNotNull] this T value, string name) => Check.NotNull(value, name);
    }
}
