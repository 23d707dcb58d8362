using System;
using Foundation.Annotations;

namespace Foundation.Common.Data
{
    public static class ValueChangeNotification
    {
        /// <summary>
        /// The provider as the raiser of its ValueChanged; ArgumentException if it raises none.
        /// </summary>
        public static IValueChangedProvider<T> WithChangeNotification<T>([ValidatedNotNull] this IValueProvider<T> provider)
        {
            return Check.NotNull(provider, nameof(provider)) as IValueChangedProvider<T> ??
                   throw new ArgumentException($"The value provider ({provider.GetType()}) raises no ValueChanged.", nameof(provider));
        }
    }
}
