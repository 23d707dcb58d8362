using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Foundation.Annotations;

namespace Foundation.Common.Data
{
    /// <summary>
    /// Named values shared between the service and the modules it composes, e.g. "HostProvider".
    /// </summary>
    public interface IValueProviderCatalog
    {
        /// <summary>
        /// The provider registered under the key: KeyNotFoundException if there is none,
        /// InvalidCastException if it does not provide a T.
        /// </summary>
        IValueProvider<T> Get<T>([NotNull] string key);
    }

    public interface IValueProviderRegistrar
    {
        /// <summary>A later registration under the same key replaces the earlier one.</summary>
        void Register<T>([NotNull] string key, [NotNull] IValueProvider<T> provider);
    }

    /// <summary>
    /// Holds the registered providers themselves, so one that also raises ValueChanged is observed
    /// through <see cref="ValueProviderExtensions.TryObserveValueChanged{T}"/>.
    /// </summary>
    public sealed class ValueProviderCatalog : IValueProviderCatalog, IValueProviderRegistrar
    {
        private readonly ConcurrentDictionary<string, object> _providers = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

        public void Register<T>(string key, IValueProvider<T> provider)
        {
            _providers[Check.NotEmpty(key, nameof(key))] = Check.NotNull(provider, nameof(provider));
        }

        public IValueProvider<T> Get<T>(string key)
        {
            if (!_providers.TryGetValue(Check.NotEmpty(key, nameof(key)), out var provider))
            {
                throw new KeyNotFoundException($"No value provider is registered under '{key}'.");
            }

            return provider as IValueProvider<T> ??
                   throw new InvalidCastException($"The value provider '{key}' ({provider.GetType()}) does not provide {typeof(T)}.");
        }
    }
}
