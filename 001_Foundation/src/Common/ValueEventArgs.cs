/*
 * Carries one value, fixed at construction, to event subscribers; the Emit helpers create it from
 * a plain value.
 */
using System;
using System.Diagnostics;
using Foundation.Common.Data;

namespace Foundation.Common
{
    public class ValueEventArgs<T> : EventArgs, IValueProvider<T>
    {
        private readonly T value;

        public ValueEventArgs(T value)
        {
            this.value = value;
        }

        public T Value
        {
            [DebuggerStepThrough]
            get { return value; }
        }
    }
}
