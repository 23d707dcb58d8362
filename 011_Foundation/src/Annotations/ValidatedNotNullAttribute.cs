/*
 * Parameter attribute with no members, so only its presence carries meaning.
 */
using System;

namespace Foundation.Annotations
{
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class ValidatedNotNullAttribute : Attribute
    {
    }
}
