// Stand-in for Microsoft's single-file MinIoC container, which is not served as a package.
// Only what 001's ContainerExtensions call: Register(Type, Type), Register(Type, Func<object>)
// and a scope that resolves services, creating a registered type through its public constructor
// with the most parameters, each parameter resolved in turn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.MinIoC
{
    public class Container : Container.IScope
    {
        public interface IRegisteredType
        {
        }

        public interface IScope : IServiceProvider
        {
        }

        private readonly Dictionary<Type, Func<object>> _registrations = new Dictionary<Type, Func<object>>();

        public IRegisteredType Register(Type @interface, Func<object> factory)
        {
            _registrations[@interface] = factory;
            return new RegisteredType();
        }

        public IRegisteredType Register(Type @interface, Type implementation)
        {
            var constructor = implementation.GetConstructors().OrderByDescending(x => x.GetParameters().Length).First();
            return Register(@interface, () => constructor.Invoke(constructor.GetParameters().Select(x => GetService(x.ParameterType)).ToArray()));
        }

        public object GetService(Type type)
        {
            if (!_registrations.TryGetValue(type, out var factory))
            {
                throw new KeyNotFoundException($"No registration for {type}");
            }
            return factory();
        }

        private sealed class RegisteredType : IRegisteredType
        {
        }
    }
}
