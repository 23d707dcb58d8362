/*
 * Answers questions about Type objects. These cover whether a type is exactly one of the types
 * held in TypeCache, whether it decays to a plain .NET type, and what type code, converter, C#
 * display name, or clone and seal capability it has. The generic methods memoize their answers in
 * the nested Cache<T>, whose static fields exist once per closed T and use null or TypeCode.Empty
 * to mean "not yet computed". Decay unwraps the wrapper types (Bool, Integer, LongInteger,
 * DoublePrecision, TimePoint, TimeOffset, TimeDuration) into their plain .NET values. CheckValue
 * walks a value, including the elements of arrays, to decide whether it is of an accepted kind.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.CodeDom;
using System.Reflection;
using System.Net;
using Foundation.Annotations;
using Microsoft.CSharp;
using Foundation.Common.Reflection;

namespace Foundation.Common.Reflection
{
    /// <summary>
    /// Provides type traits and conversion helpers for .NET.
    /// </summary>
    public static class TypeTraits
    {
        /// <summary>
        /// A single shared provider renders type names in C# syntax for GetPrettyTypeName.
        /// </summary>
        private static readonly CSharpCodeProvider CSharpCodeProvider = new CSharpCodeProvider();

        #region Equality Traits

        /// <summary>
        /// Most checks below compare by exact Type identity, so a derived type or null never
        /// matches. IsPropertyBag and IsCollectionOfObject use IsAssignableFrom instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsObject(Type type)
        {
            return type == TypeCache.Object;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsString(Type type)
        {
            return type == TypeCache.String;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsBoolean(Type type)
        {
            return type == TypeCache.Boolean;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsBool(Type type)
        {
            return type == TypeCache.Bool;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsChar(Type type)
        {
            return type == TypeCache.Char;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsInteger(Type type)
        {
            return type == TypeCache.Integer;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsLongInteger(Type type)
        {
            return type == TypeCache.LongInteger;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDoublePrecision(Type type)
        {
            return type == TypeCache.DoublePrecision;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsByteArray(Type type)
        {
            return type == TypeCache.ByteArray;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDuration(Type type)
        {
            // Returns true for either the framework TimeSpan or TimeDuration.
            return type == TypeCache.TimeSpan || type == TypeCache.TimeDuration;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTimeSpan(Type type)
        {
            return type == TypeCache.TimeSpan;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTimeDuration(Type type)
        {
            return type == TypeCache.TimeDuration;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTime(Type type)
        {
            return type == TypeCache.DateTime
                || type == TypeCache.DateTimeOffset
                || type == TypeCache.TimePoint
                || type == TypeCache.TimeOffset;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDateTime(Type type)
        {
            return type == TypeCache.DateTime;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDateTimeOffset(Type type)
        {
            return type == TypeCache.DateTimeOffset;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTimePoint(Type type)
        {
            return type == TypeCache.TimePoint;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTimeOffset(Type type)
        {
            return type == TypeCache.TimeOffset;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsGuid(Type type)
        {
            return type == TypeCache.Guid;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsIPAddress(Type type)
        {
            return type == TypeCache.IPAddress;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsUri(Type type)
        {
            return type == TypeCache.Uri;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsVersion(Type type)
        {
            return type == TypeCache.Version;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDynamicBag(Type type)
        {
            return type == TypeCache.DynamicBag;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPropertyBag(Type type)
        {
            // IsAssignableFrom accepts PropertyBag itself and any type that derives from or
            // implements it. A null type gives false.
            return TypeCache.PropertyBag.IsAssignableFrom(type);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCollectionOfObject(Type type)
        {
            return TypeCache.ICollectionOfObject.IsAssignableFrom(type);
        }

        public static string GetPrettyTypeName<T>()
        {
            string prettyTypeName;

            // A null cache value means the name is not yet computed. Concurrent first calls may
            // each compute the name, but they all store the same string, so whichever store
            // happens last leaves the same value.
            if ((prettyTypeName = Cache<T>.PrettyTypeName) != null)
                return prettyTypeName;

            // GetTypeOutput gives the C# spelling, such as keywords for built-in types and angle
            // brackets for generic arguments, rather than the reflection name.
            prettyTypeName = CSharpCodeProvider.GetTypeOutput(new CodeTypeReference(typeof(T)));
            Cache<T>.PrettyTypeName = prettyTypeName;

            return prettyTypeName;
        }

        public static TypeCode GetTypeCode<T>()
        {
            TypeCode type;

            // TypeCode.Empty marks "not computed". It cannot collide with a real result, because
            // GetTypeCode returns Empty only for a null type, never for typeof(T).
            if ((type = Cache<T>.TypeCode) != TypeCode.Empty)
                return type;

            type = GetTypeCode(typeof(T));
            Cache<T>.TypeCode = type;

            return type;
        }

        public static TypeCode GetTypeCode(Type type)
        {
            if (type == null)
                return TypeCode.Empty;

            // Type.GetTypeCode reports Object for any non-primitive struct or class, including the
            // wrapper types, so those are remapped below.
            TypeCode code = Type.GetTypeCode(type);

            // Each wrapper maps to the code of the primitive it decays to; for example,
            // typeof(Integer) gives Int32 instead of Object. TimeOffset and TimeDuration are not
            // remapped and stay Object.
            if (code == TypeCode.Object)
            {
                if (type == TypeCache.Bool)
                    return TypeCode.Boolean;
                if (type == TypeCache.Integer)
                    return TypeCode.Int32;
                if (type == TypeCache.LongInteger)
                    return TypeCode.Int64;
                if (type == TypeCache.DoublePrecision)
                    return TypeCode.Double;
                if (type == TypeCache.TimePoint)
                    return TypeCode.DateTime;
            }

            return code;
        }

        public static TypeConverter GetConverter<T>()
        {
            TypeConverter converter;

            if ((converter = Cache<T>.TypeConverter) != null)
                return converter;

            // TypeDescriptor.GetConverter returns a converter even for types with none registered,
            // so after the first call the cached value is non-null.
            converter = TypeDescriptor.GetConverter(typeof(T));
            Cache<T>.TypeConverter = converter;

            return converter;
        }

        public static bool HasStringRoundtripTypeConverter<T>()
        {
            // The result is cached as Bool so that null can mean "not yet computed". The implicit
            // conversion to bool happens on return.
            Bool canRoundtrip = Cache<T>.CanStringRoundtrip;
            if (canRoundtrip != null)
                return canRoundtrip;

            TypeConverter converter = GetConverter<T>();
            // Both directions are required. A converter that only parses strings, or only formats
            // them, does not count as a round trip.
            Boolean roundtrip = converter.CanConvertFrom(TypeCache.String) && converter.CanConvertTo(TypeCache.String);

            Cache<T>.CanStringRoundtrip = roundtrip;
            return roundtrip;
        }

        public static bool IsCloneable(Type type)
        {
            Check.NotNull(type, "type");

            // A type counts as cloneable only if it implements the generic clone interface with
            // itself as the argument, such as class A implementing it for A. Implementing it for
            // another type B does not count.
            return type.GetInterfaces().Any(x => IsCloneableOf(x, type));
        }

        public static bool IsCloneable<T>() where T : class
        {
            Bool cached;
            if ((cached = Cache<T>.IsCloneable) != null)
                return cached;

            bool isCloneable = TypeTraits.IsCloneable(typeof(T));
            Cache<T>.IsCloneable = isCloneable;

            return isCloneable;
        }

        /// <summary>
        /// Each closed Cache&lt;T&gt; has its own static fields, so values for different T never
        /// mix. The volatile fields make a value stored by one thread visible to other threads
        /// without locking.
        /// </summary>
        private static class Cache<T>
        {
            // ReSharper disable StaticFieldInGenericType
            public static volatile Bool IsCloneable;
            public static volatile Bool IsSealable;
            public static volatile TypeConverter TypeConverter;
            public static volatile Bool CanStringRoundtrip;
            public static volatile TypeCode TypeCode;
            public static volatile string PrettyTypeName;
            // ReSharper restore StaticFieldInGenericType
        }

        #endregion

        #region Decay Traits

        public static bool CanDecayToWellKnownType(Type type)
        {
            return CanDecayToPrimitiveType(type)
                || CanDecayToSystemType(type);
        }

        public static bool CanDecayToPrimitiveType(Type type)
        {
            return type == TypeCache.Bool
                || type == TypeCache.Integer
                || type == TypeCache.LongInteger
                || type == TypeCache.DoublePrecision;
        }

        /// <summary>
        /// Covers every primitive decay plus the three time wrappers, which are exactly the seven
        /// types that Decay unwraps.
        /// </summary>
        public static bool CanDecayToSystemType(Type type)
        {
            return CanDecayToPrimitiveType(type)
                || type == TypeCache.TimePoint
                || type == TypeCache.TimeOffset
                || type == TypeCache.TimeDuration;
        }

        public static object Decay(object item)
        {
            // Convert.GetTypeCode returns Empty for null, the value's own code for IConvertible
            // values, and Object otherwise. Each case unwraps only when the runtime type is the
            // matching wrapper. For example, an Integer holding 5 returns int 5, while a plain int
            // 5 also reports Int32 but fails the is-test and is returned unchanged.
            switch (Convert.GetTypeCode(item))
            {
                case TypeCode.Boolean:
                    if (item is Bool) return (bool)(Bool)item;
                    break;

                case TypeCode.Int32:
                    if (item is Integer) return (int)(Integer)item;
                    break;

                case TypeCode.Int64:
                    if (item is LongInteger) return (long)(LongInteger)item;
                    break;

                case TypeCode.Double:
                    if (item is DoublePrecision) return (double)(DoublePrecision)item;
                    break;

                case TypeCode.DateTime:
                    if (item is TimePoint) return (DateTime)(TimePoint)item;
                    break;

                // Values that are not IConvertible land here, and TimeOffset and TimeDuration are
                // matched by exact type. The item is non-null here, since null reports Empty.
                case TypeCode.Object:
                    Type type = item.GetType();
                    if (type == TypeCache.TimeOffset) return (DateTimeOffset)(TimeOffset)item;
                    if (type == TypeCache.TimeDuration) return (TimeSpan)(TimeDuration)item;
                    break;
            }

            // Null, values that are already plain, and anything unrecognised are returned as
            // given.
            return item;
        }

        public static bool CheckValue(object value)
        {
            // The first switch settles null (accepted), DBNull (rejected) and any other value with
            // a non-Object code (accepted). Only values reporting Object go on, with their code
            // remapped through GetTypeCode.
            TypeCode code = Convert.GetTypeCode(value);
            Type type;

            switch (code)
            {
                case TypeCode.Empty: return true;
                case TypeCode.DBNull: return false;
                case TypeCode.Object: type = value.GetType(); code = GetTypeCode(type); break;
                default: return true;
            }

            switch (code)
            {
                // Example: a TimeOffset stays Object after remapping and passes
                // IsWellKnownSystemType through IsTime. An int[] passes because each element
                // reports Int32. An empty array passes because All over no elements is true.
                case TypeCode.Object:
                    if (IsWellKnownSystemType(type)) return true;
                    if (IsDynamicBag(type)) return true;
                    // Recurses into each element, so nested arrays are checked to any depth. One
                    // rejected element rejects the whole array.
                    if (type.IsArray) return ((Array)value).Cast<object>().All(CheckValue);
                    break;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsWellKnownSystemType(Type type)
        {
            // Groups the types CheckValue accepts as leaf values: the four time types, the two
            // duration types, Guid, IPAddress, Uri, Version and String.
            return IsTime(type) || IsDuration(type) || IsGuid(type) || IsIPAddress(type) || IsUri(type) || IsVersion(type) || IsString(type);
        }
        #endregion

        #region Sealable traits

        internal static bool IsSealable(Type type)
        {
            // Only an exact match on the ISealable interface counts. GetInterfaces also lists
            // interfaces inherited from base types and from other interfaces.
            return type.GetInterfaces().Any(x => x == TypeCache.ISealable);
        }

        internal static bool IsSealable<T>() where T : class
        {
            // The field is read twice. Since it only ever changes from null to the same computed
            // value, both reads agree once it is set.
            if (Cache<T>.IsSealable != null)
                return Cache<T>.IsSealable;

            Boolean isSealable = TypeTraits.IsSealable(typeof(T));
            Cache<T>.IsSealable = isSealable;

            return isSealable;
        }
        #endregion

        #region Helpers

        private static bool IsCloneableOf(Type itf, Type arg)
        {
            // The interface must be constructed from the generic definition held in
            // TypeCache.ICloneableGeneric, and its first type argument must be arg.
            if (itf.IsGenericType && itf.GetGenericTypeDefinition() == TypeCache.ICloneableGeneric && itf.GetGenericArguments()[0] == arg)
                return true;

            return false;
        }
        #endregion
    }
}
