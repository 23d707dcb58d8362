using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
    /// <summary>
    ///     Specifies that generated code needs the namespace of the <see cref="NamespaceType" />. Use this to annotate a class or struct that needs to indirectly reference another type through code generation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    [Conditional("DEBUG")]
    internal sealed class KeepNamespaceImportAttribute : Attribute
    {
        /// <summary>
        /// Because of the Conditional attribute, uses of this attribute are kept only in builds
        /// where DEBUG is defined.
        /// </summary>
        public KeepNamespaceImportAttribute([NotNull] Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        public Type NamespaceType { get; }
    }
}
