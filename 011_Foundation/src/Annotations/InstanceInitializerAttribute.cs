/*
 * Attribute for methods; its uses are compiled only when DEBUG is defined.
 */
using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("DEBUG")]
    sealed class InstanceInitializerAttribute : Attribute
    {
    }
}
