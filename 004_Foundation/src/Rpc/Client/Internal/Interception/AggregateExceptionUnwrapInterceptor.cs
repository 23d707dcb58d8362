/*
 * Unwraps an AggregateException from the rest of the interceptor chain and rethrows its first
 * inner exception with its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class AggregateExceptionUnwrapInterceptor : IInterceptor
    {
        /// <inheritdoc />
        public void Intercept(IInvocation invocation)
        {
            try
            {
                invocation.Proceed();
            }
            catch (AggregateException aggregateException)
            {
                // With no inner exception the aggregate itself is rethrown; any further inner
                // exceptions are lost.
                ExceptionDispatchInfo.Capture(aggregateException.InnerException ?? aggregateException).Throw();
            }
        }
    }
}
