/*
 * Wraps DateTime, DateTimeOffset and TimeSpan in sealed reference types, TimePoint, TimeOffset and
 * TimeDuration, which convert implicitly to and from the wrapped struct. They can therefore stand
 * in for the struct while also allowing null. Each keeps its struct in a get-only Value that only
 * constructors set, and equality, hashing, comparison and formatting all forward to it. Ordering
 * puts null below every instance: CompareTo(null) is 1, and the relational operators agree, so
 * null < x is true and null > x is false. Serialization stores the struct as long integers under
 * fixed names, which the private serialization constructors read back.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Common
{
    /// <summary>
    /// Reference-type wrapper for DateTime that also implements IConvertible. Every member reads
    /// the single DateTime in Value, and DebuggerDisplay shows that value.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Value}")]
    public sealed class TimePoint : IComparable, IConvertible, IComparable<TimePoint>, IEquatable<TimePoint>, IFormattable, ISerializable
    {
        /// <summary>
        /// Leaves Value at default(DateTime), which equals DateTime.MinValue, so new TimePoint()
        /// compares equal to MinValue.
        /// </summary>
        public TimePoint() {}

        public TimePoint([NotNull] DateTime value)
            => Value = value;

        /// <summary>
        /// Serialization constructor that reads back the long GetObjectData wrote under the name
        /// Value. Both sides use nameof(Value), so renaming the property changes the stored key.
        /// Data written under the old key then fails in GetInt64 with a SerializationException.
        /// </summary>
        private TimePoint([NotNull] SerializationInfo info, [NotNull] StreamingContext context)
        {
            var rawValue = info.GetInt64(nameof(Value));

            // ToBinary and FromBinary keep the Kind. A Local value is stored relative to UTC and
            // comes back as local time in the zone of the machine that reads it.
            Value = DateTime.FromBinary(rawValue);
        }

        /// <summary>
        /// Each read builds a new instance through the implicit conversion, so two reads never
        /// return the same reference even when the times match.
        /// </summary>
        [NotNull]
        public static TimePoint Now
            => DateTime.Now;

        [NotNull]
        public static TimePoint UtcNow
            => DateTime.UtcNow;

        /// <summary>
        /// Created once and shared. Value has no setter, so no holder of this instance can change
        /// it.
        /// </summary>
        [NotNull]
        public static readonly TimePoint MinValue = DateTime.MinValue;

        [NotNull]
        public static readonly TimePoint MaxValue = DateTime.MaxValue;

        /// <summary>
        /// The only state. As a get-only auto-property it is assigned only in constructors, so an
        /// instance keeps one value for its whole life.
        /// </summary>
        private DateTime Value { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

        /// <summary>
        /// Unwraps to DateTime, passing a null source to Check.NotNull before Value is read. The
        /// reverse conversion below never produces null.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator DateTime([NotNull] TimePoint source)
            => Check.NotNull(source, nameof(source)).Value;
        
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator TimePoint([NotNull] DateTime source)
            => new TimePoint(source);
        
        /// <summary>
        /// Delegates to the static Equals, so two nulls are equal and null never equals an
        /// instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimePoint left, TimePoint right)
            => Equals(left, right);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimePoint left, TimePoint right)
            => !(left == right);
        
        /// <summary>
        /// Null sorts below every instance. null &lt; x is true, null &lt; null is false, and x
        /// &lt; null is false because CompareTo(null) returns 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(TimePoint left, TimePoint right)
            => ReferenceEquals(left, null) ? !ReferenceEquals(right, null) : left.CompareTo(right) < 0;
        
        /// <summary>
        /// A null left side makes the result true, including null &lt;= null. x &lt;= null is false
        /// because CompareTo gives 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(TimePoint left, TimePoint right)
            => ReferenceEquals(left, null) || left.CompareTo(right) <= 0;
        
        /// <summary>
        /// When left is null, the null-conditional yields null and the int pattern fails, so the
        /// result is false. x &gt; null is true because CompareTo(null) is 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(TimePoint left, TimePoint right)
            => left?.CompareTo(right) is int x && x > 0;
        
        /// <summary>
        /// null &gt;= null is true, null &gt;= x is false, and x &gt;= null is true, which matches
        /// the other three operators.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(TimePoint left, TimePoint right)
            => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.CompareTo(right) >= 0;

        /// <summary>
        /// ReferenceEquals first settles both-null and same-instance; the second test rejects a
        /// single null. DateTime == then compares Ticks only and ignores Kind, so a Utc value and a
        /// Local value with equal ticks count as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimePoint left, TimePoint right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Value == right.Value;
        }

        /// <summary>
        /// Parse and ParseExact let DateTime's exceptions, such as FormatException for text that
        /// does not match, pass to the caller unchanged.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimePoint Parse([NotNull] string source, [CanBeNull] IFormatProvider provider)
            => new TimePoint(DateTime.Parse(source, provider));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimePoint Parse([NotNull] string source, [CanBeNull] IFormatProvider provider, DateTimeStyles styles)
            => new TimePoint(DateTime.Parse(source, provider, styles));
        
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimePoint ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider)
            => new TimePoint(DateTime.ParseExact(source, format, provider));
        
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimePoint ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, DateTimeStyles style)
            => new TimePoint(DateTime.ParseExact(source, format, provider, style));
        
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimePoint ParseExact([NotNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, DateTimeStyles style)
            => new TimePoint(DateTime.ParseExact(source, formats, provider, style));
        
        /// <summary>
        /// On failure result is null, not a default TimePoint, so check the return value before
        /// using result. On success the DateTime is wrapped through the implicit conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] out TimePoint result)
        {
            if (DateTime.TryParse(source, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        /// <summary>
        /// Same pattern as above, with provider and styles passed straight through to
        /// DateTime.TryParse.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimePoint result)
        {
            if (DateTime.TryParse(source, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Same pattern again, with the text required to match format exactly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimePoint result)
        {
            if (DateTime.TryParseExact(source, format, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimePoint result)
        {
            if (DateTime.TryParseExact(source, formats, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Hashes Value, the same field Equals compares, so equal instances hash alike.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
            => Value.GetHashCode();

        /// <summary>
        /// Uses the current culture's default pattern, so the text can change with the thread's
        /// culture. TimeOffset.ToString uses the invariant culture instead.
        /// </summary>
        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override string ToString()
            => Value.ToString();

        /// <summary>
        /// Only another TimePoint can be equal here; a boxed DateTime holding the same value
        /// returns false.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals([CanBeNull] object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is TimePoint value && value.Value == Value;
        }

        /// <summary>
        /// Any obj that is not a TimePoint becomes null through as, so it compares as 1, the same
        /// as null.
        /// </summary>
        [System.Diagnostics.Contracts.Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo(object obj)
            => CompareTo(obj as TimePoint);

        /// <summary>
        /// A null other gives 1, in line with the operators that put null below every instance.
        /// </summary>
        [System.Diagnostics.Contracts.Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo([CanBeNull] TimePoint other)
            => ReferenceEquals(other, null) ? 1 : Value.CompareTo(other.Value);

        /// <summary>
        /// Uses the general date and time pattern of the given provider.
        /// </summary>
        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] IFormatProvider provider)
            => Value.ToString(provider);

        /// <summary>
        /// Reports DateTime as the type code, so code that switches on TypeCode treats a TimePoint
        /// as a date value.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
        [SuppressMessage("ReSharper", "ExhaustiveSwitchStatementMissingCases")]
        public TypeCode GetTypeCode()
            => TypeCode.DateTime;

        /// <summary>
        /// other == null calls this class's ==, which reaches the static Equals. That method
        /// settles null with ReferenceEquals and never calls back into this method.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimePoint other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return other.Value == Value;
        }

        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] string format, [CanBeNull] IFormatProvider formatProvider)
            => Value.ToString(format, formatProvider);

        /// <summary>
        /// Writes Value.ToBinary under the name Value. The key and the encoding must match what the
        /// serialization constructor reads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetObjectData([NotNull] SerializationInfo info, StreamingContext context)
        {
            Check.NotNull(info, nameof(info));
            
            info.AddValue(nameof(Value), Value.ToBinary());
        }

        /// <summary>
        /// This member and the numeric ones below pass Value to the Convert overloads for DateTime.
        /// Those overloads throw InvalidCastException, and the provider is never used.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IConvertible.ToBoolean(IFormatProvider provider)
            => Convert.ToBoolean(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        char IConvertible.ToChar(IFormatProvider provider)
            => Convert.ToChar(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        sbyte IConvertible.ToSByte(IFormatProvider provider)
            => Convert.ToSByte(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        byte IConvertible.ToByte(IFormatProvider provider)
            => Convert.ToByte(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        short IConvertible.ToInt16(IFormatProvider provider)
            => Convert.ToInt16(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        ushort IConvertible.ToUInt16(IFormatProvider provider)
            => Convert.ToUInt16(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IConvertible.ToInt32(IFormatProvider provider)
            => Convert.ToInt32(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        uint IConvertible.ToUInt32(IFormatProvider provider)
            => Convert.ToUInt32(Value);
        
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IConvertible.ToInt64(IFormatProvider provider)
            => Convert.ToInt64(Value);
        
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        ulong IConvertible.ToUInt64(IFormatProvider provider)
            => Convert.ToUInt64(Value);
        
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        float IConvertible.ToSingle(IFormatProvider provider)
            => Convert.ToSingle(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        double IConvertible.ToDouble(IFormatProvider provider)
            => Convert.ToDouble(Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        decimal IConvertible.ToDecimal(IFormatProvider provider)
            => Convert.ToDecimal(Value);

        /// <summary>
        /// The one direct conversion: it returns the wrapped value, which also lets
        /// Convert.ToDateTime accept a TimePoint.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        DateTime IConvertible.ToDateTime(IFormatProvider provider)
            => Value;
        
        /// <summary>
        /// Hands off to DateTime's own IConvertible.ToType, so the supported target types are the
        /// ones DateTime accepts.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        object IConvertible.ToType(Type type, IFormatProvider provider)
            => ((IConvertible)Value).ToType(type, provider);
    }

    /// <summary>
    /// Reference-type wrapper for DateTimeOffset. Unlike TimePoint, it also compares and tests
    /// equality directly against a DateTimeOffset, and it does not implement IConvertible.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Value}")]
    public sealed class TimeOffset : IComparable, IComparable<TimeOffset>, IEquatable<TimeOffset>, IComparable<DateTimeOffset>, IEquatable<DateTimeOffset>, IFormattable, ISerializable
    {
        /// <summary>
        /// Value stays at default(DateTimeOffset), which equals DateTimeOffset.MinValue.
        /// </summary>
        public TimeOffset() {}
        
        public TimeOffset([NotNull] DateTimeOffset value)
            => Value = value;
        
        /// <summary>
        /// DateTimeOffset takes the offset from the Kind: zero for Utc, and the local zone's offset
        /// for Local or Unspecified.
        /// </summary>
        public TimeOffset([NotNull] DateTime dateTime)
            => Value = new DateTimeOffset(dateTime);
        
        /// <summary>
        /// DateTimeOffset throws an ArgumentException, or a subclass of it, in two cases. One is an
        /// offset that is not whole minutes or lies beyond 14 hours either way. The other is an
        /// offset that conflicts with a Utc or Local Kind.
        /// </summary>
        public TimeOffset([NotNull] DateTime dateTime, [NotNull] TimeSpan offset)
            => Value = new DateTimeOffset(dateTime, offset);

        /// <summary>
        /// Rebuilds the value from the two longs GetObjectData wrote: the clock time and the offset
        /// ticks. The keys come from nameof of the public DateTime and Offset properties, so
        /// renaming either property changes the stored names.
        /// </summary>
        private TimeOffset([NotNull] SerializationInfo info, [NotNull] StreamingContext context)
        {
            var rawDateTime = info.GetInt64(nameof(DateTime));
            var rawOffset = info.GetInt64(nameof(Offset));

            // Value.DateTime was stored with Kind Unspecified, and this DateTimeOffset constructor
            // accepts that Kind with any valid offset.
            Value = new DateTimeOffset(DateTime.FromBinary(rawDateTime), TimeSpan.FromTicks(rawOffset));
        }
        
        [NotNull]
        public static TimeOffset Now
            => DateTimeOffset.Now;

        [NotNull]
        public static TimeOffset UtcNow
            => DateTimeOffset.UtcNow;

        [NotNull]
        public static readonly TimeOffset MinValue = DateTimeOffset.MinValue;

        [NotNull]
        public static readonly TimeOffset MaxValue = DateTimeOffset.MaxValue;

        /// <summary>
        /// The wall-clock time with the offset dropped, with Kind Unspecified. For 12:00 at +02:00
        /// this is 12:00, not the UTC time 10:00.
        /// </summary>
        [NotNull]
        public DateTime DateTime => Value.DateTime;
        
        [NotNull]
        public TimeSpan Offset => Value.Offset;

        /// <summary>
        /// The only state; it is get-only and assigned only in constructors.
        /// </summary>
        private DateTimeOffset Value { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator DateTimeOffset([NotNull] TimeOffset source)
            => Check.NotNull(source, nameof(source)).Value;

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator TimeOffset([NotNull] DateTimeOffset source)
            => new TimeOffset(source);

        /// <summary>
        /// Drops the offset through Value.DateTime. Combined with the conversion below, a Utc
        /// DateTime at 10:00 gets offset zero and comes back as 10:00 with Kind Unspecified, so
        /// Kind does not survive the round trip.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator DateTime([NotNull] TimeOffset source)
            => Check.NotNull(source, nameof(source)).Value.DateTime;

        /// <summary>
        /// Goes through the DateTime constructor, so a Local or Unspecified value takes on the
        /// local zone's offset.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator TimeOffset([NotNull] DateTime source)
            => new TimeOffset(source);
        
        /// <summary>
        /// All three == forms compare instants through DateTimeOffset ==, which uses UTC time. So
        /// 12:00+02:00 equals 10:00+00:00 even though their Offset values differ.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeOffset left, TimeOffset right)
            => Equals(left, right);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(DateTimeOffset left, TimeOffset right)
            => Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeOffset left, DateTimeOffset right)
            => Equals(left, right);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeOffset left, TimeOffset right)
            => !(left == right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(DateTimeOffset left, TimeOffset right)
            => !(left == right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeOffset left, DateTimeOffset right)
            => !(left == right);

        /// <summary>
        /// Null sorts below every instance, as in TimePoint: null &lt; x is true, and x &lt; null
        /// is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(TimeOffset left, TimeOffset right)
            => ReferenceEquals(left, null) ? !ReferenceEquals(right, null) : left.CompareTo(right) < 0;

        /// <summary>
        /// A struct is never null, so only a null right side needs handling, and it gives false.
        /// right.CompareTo(left) &gt; 0 is the mirror image of left &lt; right.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(DateTimeOffset left, TimeOffset right)
            => !ReferenceEquals(right, null) && right.CompareTo(left) > 0;

        /// <summary>
        /// A null TimeOffset counts as less than any DateTimeOffset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(TimeOffset left, DateTimeOffset right)
            => ReferenceEquals(left, null) || left.CompareTo(right) < 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(TimeOffset left, TimeOffset right)
            => ReferenceEquals(left, null) || left.CompareTo(right) <= 0;

        /// <summary>
        /// Gives false for a null right side; otherwise it mirrors the check through
        /// right.CompareTo(left) &gt;= 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(DateTimeOffset left, TimeOffset right)
            => !ReferenceEquals(right, null) && right.CompareTo(left) >= 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(TimeOffset left, DateTimeOffset right)
            => ReferenceEquals(left, null) || left.CompareTo(right) <= 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(TimeOffset left, TimeOffset right)
            => left?.CompareTo(right) is int x && x > 0;

        /// <summary>
        /// Any DateTimeOffset is greater than a null TimeOffset, which matches the null-lowest
        /// rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(DateTimeOffset left, TimeOffset right)
            => ReferenceEquals(right, null) || right.CompareTo(left) < 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(TimeOffset left, DateTimeOffset right)
            => !ReferenceEquals(left, null) && left.CompareTo(right) > 0;

        /// <summary>
        /// null &gt;= null is true and null &gt;= x is false; otherwise the result comes from
        /// CompareTo.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(TimeOffset left, TimeOffset right)
            => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.CompareTo(right) >= 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(DateTimeOffset left, TimeOffset right)
            => ReferenceEquals(right, null) || right.CompareTo(left) <= 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(TimeOffset left, DateTimeOffset right)
            => !ReferenceEquals(left, null) && left.CompareTo(right) >= 0;
        
        /// <summary>
        /// Same null handling as TimePoint.Equals: reference checks first, then DateTimeOffset ==
        /// on the instants.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeOffset left, TimeOffset right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Value == right.Value;
        }
        
        /// <summary>
        /// Only a null TimeOffset gives false; otherwise the two instants are compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(DateTimeOffset left, TimeOffset right)
        {
            if (ReferenceEquals(right, null))
            {
                return false;
            }

            return left == right.Value;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeOffset left, DateTimeOffset right)
          {
            if (ReferenceEquals(left, null))
            {
                return false;
            }

            return left.Value == right;
        }

        /// <summary>
        /// Without a provider, DateTimeOffset.Parse uses the current culture, and text that carries
        /// no offset gets the local zone's offset.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset Parse([NotNull] string source)
            => new TimeOffset(DateTimeOffset.Parse(source));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset Parse([NotNull] string source, [CanBeNull] IFormatProvider provider)
            => new TimeOffset(DateTimeOffset.Parse(source, provider));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset Parse([NotNull] string source, [CanBeNull] IFormatProvider provider, DateTimeStyles style)
            => new TimeOffset(DateTimeOffset.Parse(source, provider, style));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider)
            => new TimeOffset(DateTimeOffset.ParseExact(source, format, provider));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, DateTimeStyles style)
            => new TimeOffset(DateTimeOffset.ParseExact(source, format, provider, style));
        
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeOffset ParseExact([NotNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, DateTimeStyles style)
            => new TimeOffset(DateTimeOffset.ParseExact(source, formats, provider, style));

        /// <summary>
        /// On failure result is null rather than a default TimeOffset, so test the return value
        /// first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] out TimeOffset result)
        {
            if (DateTimeOffset.TryParse(source, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimeOffset result)
        {
            if (DateTimeOffset.TryParse(source, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimeOffset result)
        {
            if (DateTimeOffset.TryParseExact(source, format, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, DateTimeStyles styles, [CanBeNull] out TimeOffset result)
        {
            if (DateTimeOffset.TryParseExact(source, formats, provider, styles, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        /// <summary>
        /// Hashes Value, which DateTimeOffset hashes by its UTC time. This matches the
        /// instant-based equality, so 12:00+02:00 and 10:00+00:00 hash alike.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
            => Value.GetHashCode();

        /// <summary>
        /// Formats with the invariant culture, so the text does not depend on the thread's culture.
        /// </summary>
        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override string ToString()
            => Value.ToString(CultureInfo.InvariantCulture);
        
        /// <summary>
        /// Accepts a boxed DateTimeOffset as well as a TimeOffset, and compares either one as an
        /// instant. Any other type gives false.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals([CanBeNull] object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj switch
            {
                TimeOffset value      => value.Value == Value,
                DateTimeOffset value  => value == Value,
                
                _ => false,
            };
        }

        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] IFormatProvider provider)
            => Value.ToString(provider);

        /// <summary>
        /// Any obj that is not a TimeOffset becomes null through as, so it compares as 1.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo(object obj)
            => CompareTo(obj as TimeOffset);

        /// <summary>
        /// Compares instants, not clock times: 12:00+02:00 against 10:00+00:00 gives 0.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo(DateTimeOffset other)
            => Value.CompareTo(other);
        
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo([CanBeNull] TimeOffset other)
            => ReferenceEquals(other, null) ? 1 : Value.CompareTo(other.Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(DateTimeOffset other)
            => Value == other;

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimeOffset other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // other != null resolves to the TimeOffset-to-TimeOffset operator, which ends in
            // ReferenceEquals, so this method does not recurse.
            return other != null && Value == other.Value;
        }

        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] string format, [CanBeNull] IFormatProvider formatProvider)
            => Value.ToString(format, formatProvider);
        
        /// <summary>
        /// Writes the clock time through ToBinary and the offset as ticks. The serialization
        /// constructor reads these same two names back.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetObjectData([NotNull] SerializationInfo info, StreamingContext context)
        {
            Check.NotNull(info, nameof(info));
            
            info.AddValue(nameof(DateTime), Value.DateTime.ToBinary());
            info.AddValue(nameof(Offset), Value.Offset.Ticks);
        }
    }

    /// <summary>
    /// Reference-type wrapper for TimeSpan. It uses the same null ordering and the same kind of
    /// serialization as TimePoint, but has no IConvertible.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Value}")]
    public sealed class TimeDuration : IComparable, IComparable<TimeDuration>, IEquatable<TimeDuration>, IFormattable, ISerializable
    {

        /// <summary>
        /// Value stays at default(TimeSpan), which equals TimeSpan.Zero, so new TimeDuration()
        /// equals Zero.
        /// </summary>
        public TimeDuration() {}
        
        public TimeDuration([NotNull] TimeSpan value)
            => Value = value;
        
        /// <summary>
        /// Reads back the tick count that GetObjectData wrote under the name Value.
        /// </summary>
        private TimeDuration([NotNull] SerializationInfo info, [NotNull] StreamingContext context)
        {
            var rawValue = info.GetInt64(nameof(Value));

            Value = TimeSpan.FromTicks(rawValue);
        }

        [NotNull]
        public static readonly TimeDuration Zero = TimeSpan.Zero;

        /// <summary>
        /// TimeSpan.MinValue is the most negative duration, so a TimeDuration may be negative.
        /// </summary>
        [NotNull]
        public static readonly TimeDuration MinValue = TimeSpan.MinValue;

        [NotNull]
        public static readonly TimeDuration MaxValue = TimeSpan.MaxValue;

        private TimeSpan Value { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }
    
        /// <summary>
        /// Passes a null source to Check.NotNull before Value is read.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator TimeSpan([NotNull] TimeDuration source)
            => Check.NotNull(source, nameof(source)).Value;
    
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator TimeDuration([NotNull] TimeSpan source)
            => new TimeDuration(source);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeDuration left, TimeDuration right)
            => Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeDuration left, TimeDuration right)
            => !(left == right);

        /// <summary>
        /// Null sorts below every instance: null &lt; x is true, null &lt; null is false, and x
        /// &lt; null is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(TimeDuration left, TimeDuration right)
            => ReferenceEquals(left, null) ? !ReferenceEquals(right, null) : left.CompareTo(right) < 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(TimeDuration left, TimeDuration right)
            => ReferenceEquals(left, null) || left.CompareTo(right) <= 0;

        /// <summary>
        /// False whenever left is null; x &gt; null is true because CompareTo(null) is 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(TimeDuration left, TimeDuration right)
            => left?.CompareTo(right) is int x && x > 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(TimeDuration left, TimeDuration right)
            => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.CompareTo(right) >= 0;

        /// <summary>
        /// Reference checks settle null and same-instance; otherwise the tick counts of the two
        /// values are compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeDuration left, TimeDuration right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Value == right.Value;
        }

        /// <summary>
        /// Without a provider the current culture is used. TimeSpan's FormatException or
        /// OverflowException pass through to the caller.
        /// </summary>
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeDuration Parse([NotNull] string source)
            => new TimeDuration(TimeSpan.Parse(source));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeDuration Parse([NotNull] string source, [CanBeNull] IFormatProvider provider)
            => new TimeDuration(TimeSpan.Parse(source, provider));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeDuration ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider)
            => new TimeDuration(TimeSpan.ParseExact(source, format, provider));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeDuration ParseExact([NotNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, TimeSpanStyles style)
            => new TimeDuration(TimeSpan.ParseExact(source, format, provider, style));

        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeDuration ParseExact([NotNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, TimeSpanStyles style)
            => new TimeDuration(TimeSpan.ParseExact(source, formats, provider, style));

        /// <summary>
        /// On failure result is null rather than Zero, so test the return value first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParse(source, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse([CanBeNull] string source, [CanBeNull] IFormatProvider provider, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParse(source, provider, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParseExact(source, format, provider, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParseExact(source, formats, provider, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull] string format, [CanBeNull] IFormatProvider provider, TimeSpanStyles style, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParseExact(source, format, provider, style, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseExact([CanBeNull] string source, [NotNull, ItemNotNull] string[] formats, [CanBeNull] IFormatProvider provider, TimeSpanStyles style, [CanBeNull] out TimeDuration result)
        {
            if (TimeSpan.TryParseExact(source, formats, provider, style, out var temp))
            {
                result = temp;
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Uses TimeSpan's constant format, which does not depend on culture. One day, two hours,
        /// three minutes and four seconds prints as 1.02:03:04.
        /// </summary>
        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override string ToString()
            => Value.ToString();

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
            => Value.GetHashCode();

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals([CanBeNull] object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is TimeDuration value && value.Value == Value;
        }

        /// <summary>
        /// Takes TimeSpan format strings such as c, g or G, or a custom one; a format TimeSpan does
        /// not accept throws FormatException.
        /// </summary>
        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] string format)
            => Value.ToString(format);

        /// <summary>
        /// Any obj that is not a TimeDuration becomes null through as, so it compares as 1.
        /// </summary>
        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo(object obj)
            => CompareTo(obj as TimeDuration);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo([CanBeNull] TimeDuration other)
            => ReferenceEquals(other, null) ? 1 : Value.CompareTo(other.Value);

        [Pure]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals([CanBeNull] TimeDuration other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other != null && other.Value == Value;
        }

        [Pure]
        [NotNull]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString([CanBeNull] string format, [CanBeNull] IFormatProvider formatProvider)
            => Value.ToString(format, formatProvider);

        /// <summary>
        /// Stores Value.Ticks under the name Value, and TimeSpan.FromTicks in the serialization
        /// constructor restores it exactly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetObjectData([NotNull] SerializationInfo info, StreamingContext context)
        {
            Check.NotNull(info, nameof(info));
            
            info.AddValue(nameof(Value), Value.Ticks);
        }
    }
}
