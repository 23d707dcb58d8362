using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Foundation.Common.Data
{
    /// <summary>
    /// A bag of named values that can be used as a dictionary or as a dynamic object. Its Class is
    /// an identity that changes whenever the set of names changes, so a caller that cached where a
    /// name was can tell that the cache is stale.
    /// </summary>
    public sealed class DynamicBag : DynamicObject, IDictionary<string, object>
    {
        /// <summary>
        /// The value a deleted name is left with by callers that delete through RuntimeOps.
        /// </summary>
        internal static readonly object Uninitialized = new object();

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        internal object Class { get; private set; } = new object();

        public object this[string key]
        {
            get => _values[key];
            set
            {
                if (!_values.ContainsKey(key))
                {
                    Class = new object();
                }
                _values[key] = value;
            }
        }

        public ICollection<string> Keys => _values.Keys;

        public ICollection<object> Values => _values.Values;

        public int Count => _values.Count;

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;

        public void Add(string key, object value)
        {
            _values.Add(key, value);
            Class = new object();
        }

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public bool Remove(string key)
        {
            if (!_values.Remove(key))
            {
                return false;
            }
            Class = new object();
            return true;
        }

        public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);

        public void Clear()
        {
            _values.Clear();
            Class = new object();
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_values).Contains(item);

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_values).CopyTo(array, arrayIndex);

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_values).Contains(item) && Remove(item.Key);

        public override IEnumerable<string> GetDynamicMemberNames() => _values.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result) => TryGetValue(null, -1, binder.Name, binder.IgnoreCase, out result);

        public override bool TrySetMember(SetMemberBinder binder, object value) => TrySetValue(null, -1, value, binder.Name, binder.IgnoreCase, false);

        public override bool TryDeleteMember(DeleteMemberBinder binder) => TryDeleteValue(null, -1, binder.Name, binder.IgnoreCase, Uninitialized);

        /// <summary>
        /// The class and index are a cached position; a name lookup is the fallback when they are
        /// stale, so both give the same answer.
        /// </summary>
        internal bool TryGetValue(object indexClass, int index, string name, bool ignoreCase, out object value)
        {
            var key = FindKey(name, ignoreCase);
            value = null;
            return key != null && _values.TryGetValue(key, out value);
        }

        internal bool TrySetValue(object indexClass, int index, object value, string name, bool ignoreCase, bool add)
        {
            var key = FindKey(name, ignoreCase);
            if (key != null && add)
            {
                return false;
            }
            this[key ?? name] = value;
            return true;
        }

        internal bool TryDeleteValue(object indexClass, int index, string name, bool ignoreCase, object deleteValue)
        {
            var key = FindKey(name, ignoreCase);
            return key != null && Remove(key);
        }

        internal void PromoteClass(object oldClass, object newClass)
        {
            if (Class == oldClass)
            {
                Class = newClass;
            }
        }

        private string FindKey(string name, bool ignoreCase)
        {
            if (_values.ContainsKey(name))
            {
                return name;
            }
            return ignoreCase ? _values.Keys.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) : null;
        }
    }

    /// <summary>
    /// Marks a type that can clone itself as T; TypeTraits.IsCloneable looks for it.
    /// </summary>
    public interface ICloneable<T>
    {
    }

    /// <summary>
    /// Marks a type that can be sealed against change; TypeTraits.IsSealable looks for it.
    /// </summary>
    public interface ISealable
    {
    }
}
