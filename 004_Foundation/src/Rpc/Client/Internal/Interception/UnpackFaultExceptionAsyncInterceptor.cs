/*
 * Replaces a general ServiceFaultException thrown by an asynchronous proxy call with a more
 * specific exception type chosen from the fault's detail. The map from detail type to exception
 * type comes from scanning exported ServiceFaultException subclasses carrying
 * FaultExceptionAttribute in two assemblies: the one that defines the attribute and the one that
 * holds the channel factory's concrete type. Only a ServiceFaultException whose inner exception is
 * a generic FaultException is examined. For a GenericOperationFault, the runtime type of its
 * Details is tried first, then the fault type itself. If nothing matches, the original exception
 * is rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Foundation.Rpc.Client.Faults;

namespace Foundation.Rpc.Client.Internal.Interception
{
    internal sealed class UnpackFaultExceptionAsyncInterceptor : AsyncInterceptorBase
    {
        /// <summary>
        /// Built on first use and then reused for every later fault.
        /// </summary>
        private readonly Lazy<Dictionary<Type, Type>> _faultDetailTypeToExceptionTypeMap;

        public UnpackFaultExceptionAsyncInterceptor(IChannelFactory channelFactory)
        {
            CreateFaultDetailTypeToExceptionTypeMap(
                typeof(FaultExceptionAttribute).Assembly,
                channelFactory.GetType().Assembly);

            _faultDetailTypeToExceptionTypeMap = new Lazy<Dictionary<Type, Type>>(
                () => CreateFaultDetailTypeToExceptionTypeMap(
                    typeof(FaultExceptionAttribute).Assembly,
                    channelFactory.GetType().Assembly));
        }

        /// <summary>
        /// A detail type claimed by two exception classes makes Dictionary.Add throw, so each
        /// detail type must map to exactly one class.
        /// </summary>
        private static Dictionary<Type, Type> CreateFaultDetailTypeToExceptionTypeMap(
            params Assembly[] lookupAssemblies)
        {
            Dictionary<Type, Type> map = new Dictionary<Type, Type>();

            foreach (Type type in lookupAssemblies
                .SelectMany(assembly => assembly.GetExportedTypes())
                .Where(type => typeof(ServiceFaultException).IsAssignableFrom(type)))
            {
                FaultExceptionAttribute attribute =
                    Attribute.GetCustomAttribute(
                        type,
                        typeof(FaultExceptionAttribute))
                        as FaultExceptionAttribute;
                if (attribute != null)
                {
                    map.Add(attribute.DetailType, type);
                }
            }

            return map;
        }

        /// <summary>
        /// Only ServiceFaultException is caught; other exceptions pass straight through to the
        /// caller.
        /// </summary>
        protected override async Task InterceptAsync(IInvocation invocation, IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task> proceed)
        {
            try
            {
                await proceed(invocation, proceedInfo).ConfigureAwait(false);
            }
            catch (ServiceFaultException serviceFaultException)
            {
                if (TryGetSpecificException(serviceFaultException, out ServiceFaultException specificException))
                {
                    throw specificException;
                }
                // A bare rethrow keeps the original exception and its stack trace.
                throw;
            }
        }

        protected override async Task<TResult> InterceptAsync<TResult>(
            IInvocation invocation, IInvocationProceedInfo proceedInfo,
            Func<IInvocation, IInvocationProceedInfo, Task<TResult>> proceed)
        {
            try
            {
                return await proceed(invocation, proceedInfo)
                    .ConfigureAwait(false);
            }
            catch (ServiceFaultException serviceFaultException)
            {
                if (TryGetSpecificException(serviceFaultException, out ServiceFaultException specificException))
                {
                    throw specificException;
                }
                throw;
            }
        }

        /// <summary>
        /// FaultException&lt;T&gt; exposes its detail through a public Detail property; reflection
        /// reads it without knowing T, and gives null when no such property exists.
        /// </summary>
        private static object ExtractFaultDetail(FaultException faultException)
        {
            return faultException.GetType()
                .GetProperty("Detail")?
                .GetValue(faultException);
        }

        private bool TryGetSpecificException(
            ServiceFaultException serviceFaultException,
            out ServiceFaultException specificException)
        {
            if (serviceFaultException.InnerException is FaultException innerFaultException)
            {
                Type exceptionType = innerFaultException.GetType();
                // Only FaultException<T> carries a typed detail, so a non-generic fault is never
                // converted.
                if (exceptionType.IsGenericType)
                {
                    Type faultType = exceptionType.GenericTypeArguments[0];

                    // A GenericOperationFault wraps the real detail in Details. For example, if
                    // Details holds an X and some exception class is marked with X, that class is
                    // created from the X. Otherwise the lookup falls through to
                    // GenericOperationFault itself.
                    if (faultType == typeof(GenericOperationFault))
                    {
                        GenericOperationFault faultDetail =
                            (GenericOperationFault)ExtractFaultDetail(innerFaultException);
                        if (faultDetail.Details != null
                            && TryCreateException(
                                faultDetail.Details.GetType(),
                                innerFaultException,
                                () => faultDetail.Details,
                                out specificException))
                        {
                            return true;
                        }
                    }

                    // Fallback that maps on the fault type T itself.
                    if (TryCreateException(
                        faultType,
                        innerFaultException,
                        () => ExtractFaultDetail(innerFaultException),
                        out specificException))
                    {
                        return true;
                    }
                }
            }

            specificException = null;
            return false;
        }

        /// <summary>
        /// Returns false when the map has no entry for the given detail type. Otherwise it builds
        /// the mapped exception and returns true.
        /// </summary>
        private bool TryCreateException(
            Type faultType,
            FaultException faultException,
            Func<object> extractFaultDetailFunc,
            out ServiceFaultException specificException)
        {
            if (_faultDetailTypeToExceptionTypeMap.Value.TryGetValue(faultType, out Type exceptionType))
            {
                // The preferred constructor takes exactly the detail type. The detail is extracted
                // through the delegate only when this constructor is used.
                ConstructorInfo constructor = exceptionType.GetConstructor(new[] {faultType});
                if (constructor != null)
                {
                    object faultDetail = extractFaultDetailFunc();
                    specificException = (ServiceFaultException)constructor
                        .Invoke(new[] {faultDetail});
                }
                else
                {
                    // Without that constructor, the class is created from the fault's message and
                    // the fault itself as inner exception. Activator throws if the class has no
                    // such constructor.
                    specificException = (ServiceFaultException)Activator.CreateInstance(
                        exceptionType, 
                        faultException.Message,
                        faultException);
                }

                return true;
            }

            specificException = null;
            return false;
        }
    }
}
