using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Foundation.Annotations;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class MethodInfoCache
    {
        private readonly Type _targetType;
        private readonly ConcurrentDictionary<string, MethodInfo> _cache;

        public MethodInfoCache(Type targetType)
        {
            Check.NotNull(targetType, nameof(targetType));
            _targetType = targetType;
            // Lookups ignore case, so names differing only in casing share the entry made by the
            // first request.
            _cache = new ConcurrentDictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public MethodInfo GetMethod(string name)
        {
            // A null result is cached as well, and Type.GetMethod throws AmbiguousMatchException
            // for overloaded names.
            // On an interface type GetMethod does not see the methods of its base interfaces, so
            // those are searched next.
            return _cache.GetOrAdd(name, x => _targetType.GetMethod(x) ?? _targetType.GetInterfaces().Select(i => i.GetMethod(x)).FirstOrDefault(m => m != null));
        }
    }
}
