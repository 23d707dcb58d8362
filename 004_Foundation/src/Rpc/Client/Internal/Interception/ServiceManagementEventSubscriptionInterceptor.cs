/*
 * Routes event subscribe and unsubscribe calls made on a proxy to the matching accessor of a
 * callback events object, matched by accessor name. All other calls proceed to the proxy's next
 * interceptor or target. The method lookup is built once from the runtime type of the callback
 * events object, and exceptions raised by the accessor reach the caller unwrapped.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;
using Foundation.Annotations;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class ServiceManagementEventSubscriptionInterceptor : IInterceptor
    {
        private readonly ICallbackEvents _callbackEvents;
        private readonly MethodInfoCache _methodInfoCache;

        public ServiceManagementEventSubscriptionInterceptor(ICallbackEvents callbackEvents)
        {
            Check.NotNull(callbackEvents, nameof(callbackEvents));

            _callbackEvents = callbackEvents;
            // Keyed on the runtime type, not the interface, so accessors of the concrete object
            // are found.
            _methodInfoCache = new MethodInfoCache(_callbackEvents.GetType());
        }

        private static bool IsEventAddRemoveMethod(MethodInfo methodInfo)
        {
            // Event accessors are special-name methods named add_X and remove_X; the name alone
            // would also match ordinary methods.
            return methodInfo.IsSpecialName
                   && (methodInfo.Name.StartsWith("add_", StringComparison.Ordinal)
                       || methodInfo.Name.StartsWith("remove_", StringComparison.Ordinal));
        }

        public void Intercept(IInvocation invocation)
        {
            if (IsEventAddRemoveMethod(invocation.Method))
            {
                MethodInfo targetMethod = _methodInfoCache.GetMethod(invocation.Method.Name);
                // If no accessor of that name exists on the target, the call neither reaches the
                // target nor proceeds.
                if (targetMethod != null)
                {
                    try
                    {
                        targetMethod.Invoke(
                            _callbackEvents,
                            invocation.Arguments);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Reflection wraps the accessor's exception; rethrowing the inner one
                        // keeps its original stack trace.
                        ExceptionDispatchInfo
                            .Capture(ex.InnerException ?? ex)
                            .Throw();
                    }
                }
            }
            else
            {
                invocation.Proceed();
            }
        }
    }
}
