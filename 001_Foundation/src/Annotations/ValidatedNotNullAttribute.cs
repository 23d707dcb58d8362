/*
 * Declares a parameter-only marker attribute that carries no data.
 */
namespace Foundation.Annotations {
    using System;

    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute { }
}
