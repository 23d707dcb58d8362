using System;
using System.Globalization;

namespace Foundation.Common
{
    /// <summary>
    /// A nullable reference wrapper of a primitive value. It reports the type code of the value it
    /// wraps, which is how TypeTraits.Decay recognises it.
    /// </summary>
    public abstract class Primitive<T> : IConvertible, IEquatable<Primitive<T>> where T : struct, IConvertible, IEquatable<T>
    {
        protected Primitive(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public bool Equals(Primitive<T> other) => other != null && Value.Equals(other.Value);

        public override bool Equals(object obj) => Equals(obj as Primitive<T>);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public TypeCode GetTypeCode() => Value.GetTypeCode();

        bool IConvertible.ToBoolean(IFormatProvider provider) => Value.ToBoolean(provider);
        char IConvertible.ToChar(IFormatProvider provider) => Value.ToChar(provider);
        sbyte IConvertible.ToSByte(IFormatProvider provider) => Value.ToSByte(provider);
        byte IConvertible.ToByte(IFormatProvider provider) => Value.ToByte(provider);
        short IConvertible.ToInt16(IFormatProvider provider) => Value.ToInt16(provider);
        ushort IConvertible.ToUInt16(IFormatProvider provider) => Value.ToUInt16(provider);
        int IConvertible.ToInt32(IFormatProvider provider) => Value.ToInt32(provider);
        uint IConvertible.ToUInt32(IFormatProvider provider) => Value.ToUInt32(provider);
        long IConvertible.ToInt64(IFormatProvider provider) => Value.ToInt64(provider);
        ulong IConvertible.ToUInt64(IFormatProvider provider) => Value.ToUInt64(provider);
        float IConvertible.ToSingle(IFormatProvider provider) => Value.ToSingle(provider);
        double IConvertible.ToDouble(IFormatProvider provider) => Value.ToDouble(provider);
        decimal IConvertible.ToDecimal(IFormatProvider provider) => Value.ToDecimal(provider);
        DateTime IConvertible.ToDateTime(IFormatProvider provider) => Value.ToDateTime(provider);
        string IConvertible.ToString(IFormatProvider provider) => Value.ToString(provider);
        object IConvertible.ToType(Type conversionType, IFormatProvider provider) => Value.ToType(conversionType, provider);
    }

    public sealed class Bool : Primitive<bool>
    {
        public static readonly Bool True = new Bool(true);
        public static readonly Bool False = new Bool(false);

        private Bool(bool value) : base(value)
        {
        }

        public static implicit operator bool(Bool value) => Annotations.Check.NotNull(value, nameof(value)).Value;

        public static implicit operator Bool(bool value) => value ? True : False;

        public bool ToBool() => Value;
    }

    public sealed class Integer : Primitive<int>
    {
        public Integer(int value) : base(value)
        {
        }

        public static implicit operator int(Integer value) => Annotations.Check.NotNull(value, nameof(value)).Value;

        public static implicit operator Integer(int value) => new Integer(value);
    }

    public sealed class LongInteger : Primitive<long>
    {
        public LongInteger(long value) : base(value)
        {
        }

        public static implicit operator long(LongInteger value) => Annotations.Check.NotNull(value, nameof(value)).Value;

        public static implicit operator LongInteger(long value) => new LongInteger(value);
    }

    public sealed class DoublePrecision : Primitive<double>
    {
        public DoublePrecision(double value) : base(value)
        {
        }

        public static implicit operator double(DoublePrecision value) => Annotations.Check.NotNull(value, nameof(value)).Value;

        public static implicit operator DoublePrecision(double value) => new DoublePrecision(value);
    }
}
