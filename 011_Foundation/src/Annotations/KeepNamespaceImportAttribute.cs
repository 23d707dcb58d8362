using System;
using System.Diagnostics;
// ReSharper disable All

namespace Foundation.Annotations
{
    /// <summary>
    /// Used on types to keep namespace imports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    [Conditional("DEBUG")]
    sealed class KeepNamespaceImportAttribute : Attribute
    {
        /// <summary>
        /// Preserve imports of the namespace, which contains the given type.
        /// </summary>
        /// <param name="namespaceType">Type, from the namespace which to preserve imports of.</param>
        public KeepNamespaceImportAttribute(Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        /// <summary>
        /// Only the namespace of this type matters. Under Conditional("DEBUG") the attribute is
        /// absent from other builds.
        /// </summary>
        public Type NamespaceType { get; }
    }
}
