using System;

namespace Foundation.Annotations
{
    /// <summary>
    ///     Informs code analysis that the value of an argument marked with this attribute has been validated to be not <see langword="null" /> using a validation method that
    ///     marks its argument with <see cref="NotNullAttribute" />.
    /// </summary>
    /// <remarks>
    ///     Code analysis will sometimes emit the false-positive <c>CA1062</c> due to the nature of managed code in .NET
    ///     Standard 2.0 (e.g. .NET Core or Mono).
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute
    {
    }
}
