/*
 * Forwards each proxy call whose method name exists on the channel type to the channel supplied
 * for that call, and hands the channel's return value back as the invocation result. Calls with no
 * matching channel method proceed down the interceptor chain. When the channel call fails with
 * anything other than a service fault, the channel is aborted before the unwrapped exception is
 * rethrown.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using Castle.DynamicProxy;
using Foundation.Annotations;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class ServiceManagementInterceptor : IInterceptor
    {
        private readonly IEstablishedChannelProvider _channelProvider;
        private readonly MethodInfoCache _methodInfoCache;

        public ServiceManagementInterceptor(
            IEstablishedChannelProvider channelProvider,
            IChannelFactory channelFactory)
        {
            Check.NotNull(channelProvider, nameof(channelProvider));

            _channelProvider = channelProvider;
            // Methods are looked up by name only on the factory's channel type, so overloads are
            // told apart only as far as MethodInfoCache does.
            _methodInfoCache = new MethodInfoCache(channelFactory.GetChannelType());
        }

        public void Intercept(IInvocation invocation)
        {
            MethodInfo targetMethod = _methodInfoCache.GetMethod(invocation.Method.Name);

            if (targetMethod != null)
            {
                // The channel is fetched on every call, so a channel aborted below is not kept
                // between calls.
                IChannel channel = _channelProvider.GetChannel();

                try
                {
                    invocation.ReturnValue = targetMethod.Invoke(
                        channel,
                        invocation.Arguments);
                }
                catch (TargetInvocationException ex)
                {
                    // A call that failed other than by a fault leaves the channel unusable; Mono's
                    // WCF does not fault it, so it is aborted here and the next call reconnects.
                    if (!(ex.InnerException is FaultException))
                    {
                        (channel as ICommunicationObject)?.Abort();
                    }

                    // Rethrows the channel's own exception, not the reflection wrapper, with its
                    // stack trace intact.
                    ExceptionDispatchInfo
                        .Capture(ex.InnerException ?? ex)
                        .Throw();
                }
            }
            else
            {
                invocation.Proceed();
            }
        }
    }
}
