/*
 * Translates WCF and transport failures raised by later interceptors into the program's own
 * exception types. A FaultException becomes a ServiceFaultException. A CommunicationException,
 * TimeoutException, ObjectDisposedException, IOException or SocketException becomes a
 * ServiceUnavailableException. Each wrapper keeps the original message and holds the original as
 * its inner exception. Any other exception passes through unchanged. The two overloads cover proxy
 * methods returning a plain Task and a Task with a result, and both apply the same mapping.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using Castle.DynamicProxy;

namespace Foundation.Rpc.Client.Internal.Interception
{
    /// <summary>
    /// AsyncInterceptorBase awaits the proceed delegate, so exceptions from async service calls are
    /// caught here as well as those thrown synchronously.
    /// </summary>
    internal sealed class ServiceManagementCommunicationErrorAsyncInterceptor : AsyncInterceptorBase
    {
        /// <inheritdoc />
        protected override async Task InterceptAsync(IInvocation invocation, IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task> proceed)
        {
            try
            {
                // Runs the interceptors that follow this one in the chain registered by
                // RpcClientModule.
                await proceed(invocation, proceedInfo).ConfigureAwait(false);
            }
            catch (FaultException faultException)
            {
                // Must stay the first catch: FaultException derives from CommunicationException,
                // so if that catch came first, faults would be reported as unavailability.
                throw new ServiceFaultException(faultException.Message, faultException);
            }
            catch (CommunicationException communicationException)
            {
                // Covers channel failures that are not faults, such as an endpoint that cannot be
                // reached.
                throw new ServiceUnavailableException(communicationException.Message, communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                // An open or call timeout is treated as the service being unavailable, not as a
                // fault.
                throw new ServiceUnavailableException(timeoutException.Message, timeoutException);
            }
            catch (ObjectDisposedException disposedException)
            {
                // Catches calls made on a channel that was disposed in the meantime, and maps them
                // to ServiceUnavailableException as well.
                throw new ServiceUnavailableException(disposedException.Message, disposedException);
            }
            catch (Exception transportException) when (transportException is IOException || transportException is SocketException)
            {
                // Mono's WCF lets the transport's own errors through where .NET wraps them.
                throw new ServiceUnavailableException(transportException.Message, transportException);
            }
        }

        /// <inheritdoc />
        protected override async Task<TResult> InterceptAsync<TResult>(IInvocation invocation, IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task<TResult>> proceed)
        {
            try
            {
                // Must keep the same catch order as the void overload above, so both kinds of
                // proxy method map errors alike.
                return await proceed(invocation, proceedInfo).ConfigureAwait(false);
            }
            catch (FaultException faultException)
            {
                throw new ServiceFaultException(faultException.Message, faultException);
            }
            catch (CommunicationException communicationException)
            {
                throw new ServiceUnavailableException(communicationException.Message, communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                throw new ServiceUnavailableException(timeoutException.Message, timeoutException);
            }
            catch (ObjectDisposedException disposedException)
            {
                throw new ServiceUnavailableException(disposedException.Message, disposedException);
            }
            catch (Exception transportException) when (transportException is IOException || transportException is SocketException)
            {
                // Mono's WCF lets the transport's own errors through where .NET wraps them.
                throw new ServiceUnavailableException(transportException.Message, transportException);
            }
        }
    }
}
