using System;
using System.Collections.Generic;

namespace Foundation.Annotations
{
    /// <summary>
    /// Argument checks; each returns the value it checked so it can be used in an assignment.
    /// NotNull is also an extension: value.NotNull(nameof(value)).
    /// </summary>
    public static class Check
    {
        public static T NotNull<T>([ValidatedNotNull] this T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            return value;
        }

        public static string NotEmpty([ValidatedNotNull] string value, string name)
        {
            if (string.IsNullOrEmpty(NotNull(value, name)))
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
            return value;
        }

        public static void InRange<T>(ref T value, string name, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
            {
                throw new ArgumentOutOfRangeException(name, value, $"The value must be within [{min}, {max}].");
            }
        }

        public static IEnumerable<T> HasNoNulls<T>([ValidatedNotNull] IEnumerable<T> items, string name) where T : class
        {
            foreach (var item in NotNull(items, name))
            {
                if (item == null)
                {
                    throw new ArgumentException("The collection must not hold null.", name);
                }
            }
            return items;
        }
    }
}

namespace Foundation
{
    /// <summary>
    /// These two live in the enclosing namespace: files that import both Foundation.Annotations and
    /// JetBrains.Annotations would otherwise see two of each.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}
