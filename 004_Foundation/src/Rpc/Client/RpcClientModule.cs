/*
 * Wires the RPC client into a composition registrar. Subclasses name the service interface, the
 * channel factory and the callback channel type. Register makes the factory, callback channel and
 * ServiceCommunication singletons and registers each interceptor type as a singleton. It then
 * registers the service interface through a factory that builds a Castle proxy with no target,
 * whose interceptor chain is resolved from the registry. Subclass interceptors run before the
 * built-in ones, and NullInterceptor closes the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;
using Foundation.Annotations;
using Foundation.Composition;
using Foundation.Rpc.Client.Internal;
using Foundation.Rpc.Client.Internal.Interception;

namespace Foundation.Rpc.Client
{
    public abstract partial class RpcClientModule : ICompositionModule
    {
        /// <summary>
        /// The interface that the generated proxy implements and that consumers resolve.
        /// </summary>
        protected abstract Type ServiceManagementType { get; }
        protected abstract Type ChannelFactoryType { get; }
        protected abstract Type CallbackChannelType { get; }

        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton(typeof(IChannelFactory), ChannelFactoryType);

            // One registration covers the three callback interfaces, which CallbackObservable
            // implements together.
            registrar.RegisterSingleton(new[] {typeof(ICallbackChannel), typeof(ICallbackObservable), typeof(ICallbackEvents)},
                                        CallbackChannelType);

            registrar.RegisterSingleton(new[]
                                        {
                                            typeof(IServiceCommunication),
                                            typeof(IServiceCommunicationInternal),
                                            typeof(IEstablishedChannelProvider)
                                        },
                                        typeof(ServiceCommunication));

            // Subclass interceptors come first, so they sit outside the built-in ones in the
            // chain.
            var interceptorTypes = ProvideInterceptorTypes().Concat(DefaultProvideInterceptorTypes()).ToArray();

            foreach (var interceptorType in interceptorTypes)
            {
                registrar.RegisterSingleton(interceptorType, interceptorType);
            }

            // A single generator is shared by every proxy this registration creates.
            var proxyGenerator = new ProxyGenerator();

            // Interceptors are resolved when the proxy is created, not at registration, so their
            // own dependencies can be registered later.
            registrar.RegisterSingleton(ServiceManagementType,
                                        registry => proxyGenerator.CreateInterfaceProxyWithoutTarget(ServiceManagementType, BuildInterceptors(registry).ToArray()));
        }

        protected virtual IEnumerable<Type> ProvideInterceptorTypes()
        {
            // By default no extra interceptors are added.
            return Enumerable.Empty<Type>();
        }

        /// <summary>
        /// Resolves the interceptors in the order registered; async interceptors are adapted to
        /// IInterceptor.
        /// </summary>
        private IEnumerable<IInterceptor> BuildInterceptors(IServiceRegistry registry)
        {
            // Enumerates in the same order as the registration loop above; Castle calls
            // interceptors in array order, so the first is outermost.
            foreach (var interceptorType in ProvideInterceptorTypes().Concat(DefaultProvideInterceptorTypes()))
            {
                var interceptor = registry.GetInstance(interceptorType);
                // A type that is neither an IInterceptor nor an IAsyncInterceptor makes the cast
                // throw InvalidCastException.
                yield return interceptor as IInterceptor ?? ((IAsyncInterceptor) interceptor).ToInterceptor();
            }
        }

        private static IEnumerable<Type> DefaultProvideInterceptorTypes()
        {
            // Outermost interceptor; each one below wraps all those after it.
            yield return typeof(WaitForAsyncInvocationsInterceptor);
            yield return typeof(AggregateExceptionUnwrapInterceptor);
            yield return typeof(ServiceManagementDeadlockAsyncInterceptor);
            yield return typeof(UnpackFaultExceptionAsyncInterceptor);
            yield return typeof(ServiceManagementCommunicationErrorAsyncInterceptor);
            yield return typeof(ServiceManagementInterceptor);
            yield return typeof(ServiceManagementEventSubscriptionInterceptor);
            // Last, because the proxy has no target to proceed to.
            yield return typeof(NullInterceptor);
        }
    }
}
