/*
 * Adds generic shorthands over Container and its IScope. Each Register overload turns its type
 * arguments into Type objects and forwards them to the container's own Register, and Resolve casts
 * what GetService returns to T.
 */
namespace Microsoft.MinIoC {
    using System;

    internal static class ContainerExtensions {
        public static Container.IRegisteredType Register<T>(this Container container, Type type) {
            return container.Register(typeof(T), type);
        }

        public static Container.IRegisteredType Register<TInterface, TImplementation>(this Container container)
            where TImplementation : TInterface {
            return container.Register(typeof(TInterface), typeof(TImplementation));
        }

        public static Container.IRegisteredType Register<T>(this Container container, Func<T> factory) {
            // The wrapping lambda calls factory afresh each time it is invoked and returns that
            // result.
            return container.Register(typeof(T), () => factory());
        }

        public static Container.IRegisteredType Register<T>(this Container container) {
            return container.Register(typeof(T), typeof(T));
        }

        public static T Resolve<T>(this Container.IScope scope) {
            return (T)scope.GetService(typeof(T));
        }
    }
}
