using System;

namespace Foundation.Annotations
{
    /// <summary>
    ///     Generates a syntax-level reference to the assembly containing the <see cref="ForcedType" />. Use this when
    ///     referencing an assembly by type is otherwise not required. For example, to make sure that an assembly must be
    ///     reference at compile or runtime. Some programming languages do not require an explicit reference to an assembly if
    ///     it is not required to compile the code. This generates that syntax reference.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public ForceAssemblyReferenceAttribute([NotNull] Type forcedType)
        {
            ForcedType = forcedType;

            // The empty delegate call gives the forced type a use in code, so the reference to its
            // assembly is kept even where nothing else needs that assembly.
            new Action<Type>(_ =>
                {
                })(ForcedType);
        }

        public Type ForcedType { get; }
    }
}
