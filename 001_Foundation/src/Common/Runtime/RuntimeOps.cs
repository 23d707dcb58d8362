/*
 * Forwards property-bag lookups, writes, deletes, class checks and class promotions to the
 * matching DynamicBag members. Each method is marked obsolete as an error and hidden from editors,
 * so source that calls one by name does not compile; TypeCache holds this class's type, so the
 * methods can still be found by reflection.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Common.Runtime
{
    internal static class RuntimeOps {
        #region Property bags

        /// <summary>
        /// Returns the bag's lookup result unchanged and hands any found value out through value.
        /// </summary>
        [System.Obsolete("do not use this method", true), EditorBrowsable(EditorBrowsableState.Never)]
        public static bool PropertyBagTryGetValue(DynamicBag dynamicBag, object indexClass, int index, string name, bool ignoreCase, out object value)
            => dynamicBag.TryGetValue(indexClass, index, name, ignoreCase, out value);

        /// <summary>
        /// The value passed in is returned whatever TrySetValue does, so the caller gets the
        /// assigned value as the result of the set.
        /// </summary>
        [System.Obsolete("do not use this method", true), EditorBrowsable(EditorBrowsableState.Never)]
        public static object PropertyBagTrySetValue(DynamicBag dynamicBag, object indexClass, int index, object value, string name, bool ignoreCase) {
            dynamicBag.TrySetValue(indexClass, index, value, name, ignoreCase, false);
            return value;
        }

        /// <summary>
        /// Passes DynamicBag.Uninitialized as the last argument of the delete.
        /// </summary>
        [System.Obsolete("do not use this method", true), EditorBrowsable(EditorBrowsableState.Never)]
        public static bool PropertyBagTryDeleteValue(DynamicBag dynamicBag, object indexClass, int index, string name, bool ignoreCase)
            => dynamicBag.TryDeleteValue(indexClass, index, name, ignoreCase, DynamicBag.Uninitialized);

        /// <summary>
        /// True only when the bag's Class equals the given version object.
        /// </summary>
        [System.Obsolete("do not use this method", true), EditorBrowsable(EditorBrowsableState.Never)]
        public static bool PropertyBagCheckVersion(DynamicBag dynamicBag, object version)
            => dynamicBag.Class == version;

        [System.Obsolete("do not use this method", true), EditorBrowsable(EditorBrowsableState.Never)]
        public static void PropertyBagPromoteClass(DynamicBag dynamicBag, object oldClass, object newClass)
            => dynamicBag.PromoteClass(oldClass, newClass);

        #endregion
    }
}
