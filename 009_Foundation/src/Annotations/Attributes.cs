/*
 * Declares attribute types that have no behaviour of their own in this code. One records a type on
 * the assembly, two are kept in metadata only in DEBUG builds, and one marks parameters.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Foundation.Annotations
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        [UsedImplicitly]
        public ForceAssemblyReferenceAttribute([NotNull] Type forcedType)
        {
            ForcedType = forcedType;

// ReSharper disable once ObjectCreationAsStatement
// ReSharper disable once AssignNullToNotNullAttribute
            new Action<Type>(_ => { })(ForcedType);
        }

        [NotNull]
        public Type ForcedType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("DEBUG")]
    internal sealed class InstanceInitializerAttribute : Attribute
    { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    [Conditional("DEBUG")]
    internal sealed class KeepNamespaceImportAttribute : Attribute
    {
        public KeepNamespaceImportAttribute([NotNull] Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        public Type NamespaceType { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute
    { }
}
