using System;
using Foundation.Annotations;

namespace Foundation.Common.Extensions
{
    /// <summary>
    /// An array lent for the length of a using block, of exactly the asked length. It is a fresh
    /// array each time (no pool is kept here); Dispose lets go of it.
    /// </summary>
    public static class DisposableBuffer
    {
        public static DisposableBuffer<T> Rent<T>(int length)
        {
            Check.InRange(ref length, nameof(length), 0, int.MaxValue);
            return new DisposableBuffer<T>(new T[length]);
        }
    }

    public sealed class DisposableBuffer<T> : IDisposable
    {
        private T[] _array;

        internal DisposableBuffer(T[] array)
        {
            _array = array;
        }

        public int Length => Array.Length;

        public T[] Array => _array ?? throw new ObjectDisposedException(nameof(DisposableBuffer<T>));

        public static implicit operator T[](DisposableBuffer<T> buffer) => buffer?.Array;

        public void Dispose() => _array = null;
    }
}
