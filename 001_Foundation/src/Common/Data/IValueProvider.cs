using System;

namespace Foundation.Common.Data
{
    public interface IValueProvider<out T>
    {
        T Value { get; }
    }

    public interface IValueChangedProvider<T>
    {
        event EventHandler<ValueEventArgs<T>> ValueChanged;
    }
}

namespace Foundation.Common
{
    public delegate void ValueEventHandler<T>(object sender, ValueEventArgs<T> e);
}
