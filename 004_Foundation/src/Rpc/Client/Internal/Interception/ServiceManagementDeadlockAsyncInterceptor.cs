/*
 * Wraps asynchronous proxy calls so that, once the call completes or fails, the rest of the
 * caller's code does not resume inline on the completing thread. When no synchronization context
 * is present, the continuation is pushed back onto the thread pool with a yield. Results and
 * exceptions from the call pass through unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using JetBrains.Annotations;

namespace Foundation.Rpc.Client.Internal.Interception
{
    [UsedImplicitly]
    internal sealed class ServiceManagementDeadlockAsyncInterceptor : AsyncInterceptorBase
    {
        protected override async Task InterceptAsync(
            IInvocation invocation, IInvocationProceedInfo proceedInfo,
            Func<IInvocation, IInvocationProceedInfo, Task> proceed)
        {
            try
            {
                await proceed(invocation, proceedInfo).ConfigureAwait(false);
            }
            finally
            {
                // This runs in the finally block, so it applies on failure too; with no context,
                // Task.Yield queues the caller's continuation to the thread pool instead of
                // running it synchronously on the thread that completed the call.
                if (SynchronizationContext.Current == null)
                {
                    await Task.Yield();
                }
            }
        }

        protected override async Task<TResult> InterceptAsync<TResult>(
            IInvocation invocation, IInvocationProceedInfo proceedInfo,
            Func<IInvocation, IInvocationProceedInfo, Task<TResult>> proceed)
        {
            try
            {
                return await proceed(invocation, proceedInfo).ConfigureAwait(false);
            }
            finally
            {
                if (SynchronizationContext.Current == null)
                {
                    await Task.Yield();
                }
            }
        }
    }
}
