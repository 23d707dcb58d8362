/*
 * Turns a sequence into bracketed, comma-separated text, and a null sequence into the text null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Common.Extensions
{
    public static class FormatExtensions
    {
        private const string Null = "null";

        public static string Format<T>([CanBeNull] this IEnumerable<T> items)
        {
            return items == null ? Null : "[" + String.Join(", ", items) + "]";
        }

        [NotNull]
        public static string Format<T>([CanBeNull] this IEnumerable<T> items, [Localizable(false)] char quote)
        {
            if (items is null)
            {
                return Null;
            }

            var joined = String.Join(quote + ", " + quote, items);
            if (String.IsNullOrEmpty(joined))
            {
                return "[]";
            }

            return "[" + quote + joined + quote + "]";

        }

        [NotNull]
        public static string Format([CanBeNull] this IEnumerable<Uri> uris)
        {
            if (ReferenceEquals(uris, null))
            {
                return Null;
            }

            // Prints each Uri's OriginalString, the text it was created from, inside single
            // quotes.
            return $"[{String.Join(", ", uris.Select(x => $"'{x.OriginalString}'"))}]";


        }
    }
}
