using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Common
{
    /// <summary>
    /// Provides one value of a fixed list at a time; Cycle moves to the next, after the last back
    /// to the first, and raises ValueChanged.
    /// </summary>
    public sealed class CyclingValueProvider<T> : IValueProvider<T>, IValueChangedProvider<T>, IDisposable
    {
        private readonly T[] _values;
        private int _index;

        public CyclingValueProvider([NotNull] IEnumerable<T> values)
        {
            _values = Check.NotNull(values, nameof(values)).ToArray();
            if (_values.Length == 0)
            {
                throw new ArgumentException("At least one value is needed.", nameof(values));
            }
        }

        public event EventHandler<ValueEventArgs<T>> ValueChanged;

        public T Value => _values[Volatile.Read(ref _index) % _values.Length];

        public void Cycle()
        {
            var index = Interlocked.Increment(ref _index);
            ValueChanged.SafeEmit(this, _values[index % _values.Length]);
        }

        public void Dispose()
        {
            ValueChanged = null;
        }
    }
}
