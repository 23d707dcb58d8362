using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using Foundation.Common.Data;
using Foundation.Common.Runtime;

namespace Foundation.Common.Reflection {
    /// <summary>
    /// Known run-time types.
    /// </summary>
    public static class TypeCache {
        /// <summary>
        /// Type of <see cref="Object"/>
        /// </summary>
        public static readonly Type Object = typeof(object);

        /// <summary>
        /// Type of <see cref="Type"/>
        /// </summary>
        public static readonly Type Type = typeof(Type);

        /// <summary>
        /// Type of <see cref="Boolean"/>
        /// </summary>
        public static readonly Type Boolean = typeof(Boolean);

        /// <summary>
        /// Type of <see cref="String"/>
        /// </summary>
        public static readonly Type String = typeof(String);

        /// <summary>
        /// Type of <see cref="Char"/>
        /// </summary>
        public static readonly Type Char = typeof(Char);

        /// <summary>
        /// Type of <see cref="Byte"/>[]
        /// </summary>
        public static readonly Type ByteArray = typeof(byte[]);

        /// <summary>
        /// Type of <see cref="TimeSpan"/>
        /// </summary>
        public static readonly Type TimeSpan = typeof(TimeSpan);

        /// <summary>
        /// Type of <see cref="DateTime"/>
        /// </summary>
        public static readonly Type DateTime = typeof(DateTime);

        /// <summary>
        /// Type of <see cref="DateTimeOffset"/>
        /// </summary>
        public static readonly Type DateTimeOffset = typeof(DateTimeOffset);

        /// <summary>
        /// Type of <see cref="Guid"/>
        /// </summary>
        public static readonly Type Guid = typeof(Guid);


        #region C# Syntax Compatibility Support

        /// <summary>
        /// Type of void
        /// </summary>
        public static readonly Type Void = typeof(void);

        #endregion

        #region C# Value Types

        /// <summary>
        /// Type of <see cref="Bool"/>
        /// </summary>
        public static readonly Type Bool = typeof(Bool);

        /// <summary>
        /// Type of <see cref="Integer"/>
        /// </summary>
        public static readonly Type Integer = typeof(Integer);

        /// <summary>
        /// Type of <see cref="LongInteger"/>
        /// </summary>
        public static readonly Type LongInteger = typeof(LongInteger);

        /// <summary>
        /// Type of <see cref="DoublePrecision"/>
        /// </summary>
        public static readonly Type DoublePrecision = typeof(DoublePrecision);

        /// <summary>
        /// Type of <see cref="TimePoint"/>
        /// </summary>
        public static readonly Type TimePoint = typeof(TimePoint);

        /// <summary>
        /// Type of <see cref="TimeOffset"/>
        /// </summary>
        public static readonly Type TimeOffset = typeof(TimeOffset);

        /// <summary>
        /// Type of <see cref="TimeDuration"/>
        /// </summary>
        public static readonly Type TimeDuration = typeof(TimeDuration);

        #endregion

        #region Foundation Types

        /// <summary>
        /// Type of <see cref="DynamicBag"/>
        /// </summary>
        public static readonly Type DynamicBag = typeof(DynamicBag);

        #endregion

        #region System Types

        /// <summary>
        /// Cached type of a string-keyed dictionary of objects, the shape this code treats as a
        /// property bag.
        /// </summary>
        public static readonly Type PropertyBag = typeof(IDictionary<String, Object>);
        /// <summary>
        /// Cached type of the property bag helper class, for callers that need its members by
        /// reflection.
        /// </summary>
        public static readonly Type RuntimeOps = typeof(RuntimeOps);
        /// <summary>
        /// Open generic definition; compare it against GetGenericTypeDefinition() results, never
        /// against a closed ICollection&lt;T&gt;.
        /// </summary>
        public static readonly Type ICollectionGeneric = typeof(ICollection<>);
        /// <summary>
        /// Closed over Object only; an ICollection&lt;String&gt; is a different type and will not
        /// equal this one.
        /// </summary>
        public static readonly Type ICollectionOfObject = typeof(ICollection<Object>);
        public static readonly Type IEnumerable = typeof(IEnumerable);
        public static readonly Type IntPtr = typeof(IntPtr);
        public static readonly Type Int32 = typeof(Int32);
        public static readonly Type Int64 = typeof(Int64);
        public static readonly Type IFormattable = typeof(IFormattable);
        public static readonly Type Uri = typeof(System.Uri);
        public static readonly Type IPAddress = typeof(System.Net.IPAddress);
        public static readonly Type Version = typeof(Version);
        /// <summary>
        /// Open generic definition, like ICollectionGeneric; match it through
        /// GetGenericTypeDefinition().
        /// </summary>
        public static readonly Type ICloneableGeneric = typeof(ICloneable<>);
        public static readonly Type ISealable = typeof(ISealable);
        /// <summary>
        /// Fully qualified so it cannot be confused with the ISerializable field declared on this
        /// class.
        /// </summary>
        public static readonly Type ISerializable = typeof(System.Runtime.Serialization.ISerializable);
        /// <summary>
        /// Cached alongside SerializationInfo and StreamingContext so reflection lookups share one
        /// Type instance per entry.
        /// </summary>
        public static readonly Type GCHandle = typeof(GCHandle);
        public static readonly Type SerializationInfo = typeof(SerializationInfo);
        public static readonly Type StreamingContext = typeof(StreamingContext);

        #endregion

    }
}
