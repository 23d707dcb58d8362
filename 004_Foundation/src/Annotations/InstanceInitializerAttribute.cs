using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
    /// <summary>
    ///     Specifies that a method is a member initializer that can be called qualified with an instance to be initialized
    ///     instead of <see langword="this" />.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("DEBUG")]
    internal sealed class InstanceInitializerAttribute : Attribute
    {
    }
}
