using System;
using Foundation.Annotations;

namespace Foundation.Common.Data
{
    public static class ValueProvider
    {
        /// <summary>A provider of one fixed value.</summary>
        public static IValueProvider<T> Create<T>(T value) => new FixedValueProvider<T>(value);

        /// <summary>A provider that calls the getter at each read of Value.</summary>
        public static IValueProvider<T> Create<T>([NotNull] Func<T> getter) => new GetterValueProvider<T>(Check.NotNull(getter, nameof(getter)));

        /// <summary>A getter's value, for a state read through an object-typed holder.</summary>
        public static IValueProvider<T> Create<TState, T>([NotNull] Func<T> getter) => Create(getter);

        /// <summary>The first provider's value unless it is null, else the second's.</summary>
        public static IValueProvider<T> Coalesce<T>([NotNull] IValueProvider<T> first, [NotNull] IValueProvider<T> second) where T : class
        {
            Check.NotNull(first, nameof(first));
            Check.NotNull(second, nameof(second));
            return Create(() => first.Value ?? second.Value);
        }

        /// <summary>The source's value mapped by the projection at each read.</summary>
        public static IValueProvider<TResult> Project<T, TResult>([NotNull] this IValueProvider<T> source, [NotNull] Func<T, TResult> projection)
        {
            Check.NotNull(source, nameof(source));
            Check.NotNull(projection, nameof(projection));
            return Create(() => projection(source.Value));
        }

        private sealed class FixedValueProvider<T> : IValueProvider<T>
        {
            public FixedValueProvider(T value)
            {
                Value = value;
            }

            public T Value { get; }

            public override string ToString() => Convert.ToString(Value);
        }

        private sealed class GetterValueProvider<T> : IValueProvider<T>
        {
            private readonly Func<T> _getter;

            public GetterValueProvider(Func<T> getter)
            {
                _getter = getter;
            }

            public T Value => _getter();
        }
    }

    public static class ValueProviderExtensions
    {
        /// <summary>
        /// Subscribes the handler if the provider also raises ValueChanged; disposing the
        /// unsubscriber detaches it. Otherwise returns false and a null unsubscriber.
        /// </summary>
        public static bool TryObserveValueChanged<T>([NotNull] this IValueProvider<T> provider, [NotNull] EventHandler<ValueEventArgs<T>> handler, out IDisposable unsubscriber)
        {
            Check.NotNull(provider, nameof(provider));
            Check.NotNull(handler, nameof(handler));

            if (provider is IValueChangedProvider<T> changedProvider)
            {
                changedProvider.ValueChanged += handler;
                unsubscriber = Disposable.Create(() => changedProvider.ValueChanged -= handler);
                return true;
            }

            unsubscriber = null;
            return false;
        }
    }
}
