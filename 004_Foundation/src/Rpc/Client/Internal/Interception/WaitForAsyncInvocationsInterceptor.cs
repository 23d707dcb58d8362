/*
 * Tracks every task returned by intercepted proxy calls, so that on disposal it can wait up to
 * five seconds for the pending ones to finish. Disposal happens either by calling Dispose directly
 * or when the service communication raises Disposing, which this interceptor subscribes to on
 * construction. Dispose removes that subscription, so the Disposing event calls it at most once.
 */
using System;
using System.Threading.Tasks;
using Castle.DynamicProxy;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class WaitForAsyncInvocationsInterceptor :
        IInterceptor, IDisposable
    {
        /// <summary>
        /// Caps how long disposal blocks on calls still running.
        /// </summary>
        private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(5);

        private readonly IServiceCommunicationInternal _serviceCommunicationInternal;
        private readonly RpcInvocations _invocations;

        public WaitForAsyncInvocationsInterceptor(
            IServiceCommunicationInternal serviceCommunicationInternal)
        {
            _serviceCommunicationInternal = serviceCommunicationInternal;
            _invocations = new RpcInvocations();

            _serviceCommunicationInternal.Disposing += ServiceCommunicationInternalOnDisposing;
        }

        public void Dispose()
        {
            _serviceCommunicationInternal.Disposing -= ServiceCommunicationInternalOnDisposing;
            _invocations.WaitAll(WaitTimeout);
        }

        public void Intercept(IInvocation invocation)
        {
            // The call proceeds first, because the task to watch exists only as its return value.
            invocation.Proceed();

            if (invocation.ReturnValue is Task invocationTask)
            {
                // Non-task results are not tracked; the method name is passed in with each watched
                // task.
                _invocations.Watch(invocationTask, invocation.Method.Name);
            }
        }

        private void ServiceCommunicationInternalOnDisposing(object sender, EventArgs e)
        {
            Dispose();
        }
    }
}
