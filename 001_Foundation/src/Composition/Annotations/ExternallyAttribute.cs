using System;

namespace Foundation.Composition.Annotations
{
    /// <summary>
    /// Marks a property setter (of any visibility) that the container sets after construction with
    /// the registered service of the property's type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ExternallyAttribute : Attribute
    {
    }
}
