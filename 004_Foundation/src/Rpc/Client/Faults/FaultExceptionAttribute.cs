/*
 * Marks a fault exception class with the fault detail type it stands for, so the unpacking
 * interceptor can map a received fault detail to that class.
 */
using System;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Rpc.Client.Faults
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    [MeansImplicitUse(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
    public sealed class FaultExceptionAttribute : Attribute
    {
        public FaultExceptionAttribute(Type detailType)
        {
            Check.NotNull(detailType, nameof(detailType));

            DetailType = detailType;
        }

        public Type DetailType { get; }
    }
}
