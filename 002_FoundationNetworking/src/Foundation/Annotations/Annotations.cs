/*
 * Attribute types that only mark code for tools and analyzers. None of them does anything at run
 * time beyond storing the type it is given.
 */
using FA = Foundation.Annotations;

namespace Foundation.Annotations
{
    using System;
    using System.Diagnostics;

    /// <summary>
    ///   Forces compiler to reference types, if they only used within resharper's comments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public ForceAssemblyReferenceAttribute(Type forcedType)
        {
            ForcedType = forcedType;
            // Passes the stored type to an empty delegate so the constructor argument is visibly
            // consumed; the call has no effect.
            new Action<Type>(_ => { })(ForcedType);
        }

        public Type ForcedType { get; }
    }

    /// <summary>
    /// Conditional DEBUG means uses of this attribute reach metadata only when DEBUG is defined
    /// where it is applied.
    /// </summary>
    [Conditional("DEBUG"), AttributeUsage(AttributeTargets.Method)]
    sealed class InstanceInitializerAttribute : Attribute
    {
    }

    [Conditional("DEBUG"), AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    sealed class KeepNamespaceImportAttribute : Attribute
    {
        public KeepNamespaceImportAttribute(Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        public Type NamespaceType { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class ValidatedNotNullAttribute : Attribute
    {
    }
}
