using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Threading;

namespace Foundation.Common.Data
{
    /// <summary>A value that can be read, written and observed.</summary>
    public interface IValuable<T> : IValueProvider<T>, IValueChangedProvider<T>
    {
        new T Value { get; set; }
    }

    public static class Valuable
    {
        /// <summary>A valuable held in memory only, starting at the given value.</summary>
        public static Valuable<T> Create<T>(T value)
        {
            var holder = new System.Runtime.CompilerServices.StrongBox<T>(value);
            return new Valuable<T>(() => holder.Value, x => holder.Value = x, null);
        }

        /// <summary>The provider as a valuable, when it is one.</summary>
        public static bool TryGetValuable<T>([NotNull] this IValueProvider<T> provider, out IValuable<T> valuable)
        {
            valuable = Check.NotNull(provider, nameof(provider)) as IValuable<T>;
            return valuable != null;
        }
    }

    /// <summary>
    /// A value read and written through a store; ValueChanged is raised after a write that changes
    /// the value, by the comparer given (the default comparer if none).
    /// </summary>
    public sealed class Valuable<T> : IValuable<T>
    {
        private readonly Func<T> _read;
        private readonly Action<T> _write;
        private readonly IEqualityComparer<T> _comparer;
        private readonly object _sync = new object();

        public Valuable([NotNull] Func<T> read, [NotNull] Action<T> write, IEqualityComparer<T> comparer)
        {
            _read = Check.NotNull(read, nameof(read));
            _write = Check.NotNull(write, nameof(write));
            _comparer = comparer ?? EqualityComparer<T>.Default;
        }

        public event EventHandler<ValueEventArgs<T>> ValueChanged;

        public T Value
        {
            get
            {
                lock (_sync)
                {
                    return _read();
                }
            }
            set
            {
                bool changed;
                lock (_sync)
                {
                    changed = !_comparer.Equals(_read(), value);
                    _write(value);
                }

                if (changed)
                {
                    ValueChanged?.Invoke(this, new ValueEventArgs<T>(value));
                }
            }
        }

        /// <summary>A view whose ValueChanged is raised only when the comparer tells the values apart.</summary>
        public IValueChangedProvider<T> CreateProxy([NotNull] IEqualityComparer<T> comparer)
        {
            return new Proxy(this, Check.NotNull(comparer, nameof(comparer)));
        }

        /// <summary>Waits until the value equals the one given: Success, or Timeout when the time runs out first.</summary>
        public async Task<ValueTaskResult> ChangesTo(T value, TimeSpan timeout)
        {
            var reached = new TaskCompletionSource<bool>();
            EventHandler<ValueEventArgs<T>> handler = (s, e) =>
            {
                if (_comparer.Equals(e.Value, value))
                {
                    reached.TrySetResult(true);
                }
            };
            ValueChanged += handler;
            try
            {
                if (_comparer.Equals(Value, value))
                {
                    return ValueTaskResult.Success;
                }

                var completed = await Task.WhenAny(reached.Task, Task.Delay(timeout)).ConfigureAwait(false);
                return completed == reached.Task ? ValueTaskResult.Success : ValueTaskResult.Timeout;
            }
            finally
            {
                ValueChanged -= handler;
            }
        }

        public override string ToString() => Convert.ToString(Value);

        private sealed class Proxy : IValueChangedProvider<T>
        {
            private readonly Valuable<T> _source;
            private readonly IEqualityComparer<T> _comparer;
            private T _last;
            private EventHandler<ValueEventArgs<T>> _handlers;

            public Proxy(Valuable<T> source, IEqualityComparer<T> comparer)
            {
                _source = source;
                _comparer = comparer;
                _last = source.Value;
                source.ValueChanged += OnSourceChanged;
            }

            public event EventHandler<ValueEventArgs<T>> ValueChanged
            {
                add => _handlers += value;
                remove => _handlers -= value;
            }

            private void OnSourceChanged(object sender, ValueEventArgs<T> e)
            {
                T previous;
                lock (this)
                {
                    previous = _last;
                    _last = e.Value;
                }

                if (!_comparer.Equals(previous, e.Value))
                {
                    _handlers?.Invoke(this, e);
                }
            }
        }
    }
}

namespace Foundation.Common.Threading
{
    public enum ValueTaskResult
    {
        Success,
        Timeout
    }
}
