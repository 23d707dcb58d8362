using System;
// ReSharper disable All

namespace Foundation.Annotations
{
    /// <summary>
    /// Forces a reference to the assembly that contains the given type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public ForceAssemblyReferenceAttribute(Type forcedType)
        {
            ForcedType = forcedType;
            // Calling a no-op delegate uses the argument once more and has no other effect.
            Action<Type> touch = _ => { };
            touch(ForcedType);
        }

        public Type ForcedType { get; }
    }
}
