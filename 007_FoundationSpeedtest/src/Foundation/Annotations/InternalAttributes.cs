using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
#pragma warning disable

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
#if PUBLICATTRIBUTES
    public
#else
    internal
#endif
    sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public ForceAssemblyReferenceAttribute(Type forcedType)
        {
            ForcedType = forcedType;

            // make sure Resharper can't discard this reference
            new Action<Type>(_ => { })(ForcedType);
        }

        public Type ForcedType { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
#if PUBLICATTRIBUTES
    public
#else
    internal
#endif
    sealed class ValidatedNotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("DEBUG")]
#if PUBLICATTRIBUTES
    public
#else
    internal
#endif
    sealed class InstanceInitializerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    [Conditional("DEBUG")]
#if PUBLICATTRIBUTES
    public
#else
    internal
#endif
    sealed class KeepNamespaceImportAttribute : Attribute
    {
        public KeepNamespaceImportAttribute(Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        public Type NamespaceType { get; }
    }
}
