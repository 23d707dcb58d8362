using System;

namespace Foundation.Composition
{
    /// <summary>
    /// A part's registrations, applied to the container being built.
    /// </summary>
    public interface ICompositionModule
    {
        void Register(ICompositionRegistrar registrar);
    }

    /// <summary>
    /// The registration forms the modules use. Every form registers a singleton: one instance per
    /// container (per closed type for an open generic), created on first use, or when the
    /// container is built if it implements <see cref="IServiceControls"/>.
    /// </summary>
    public interface ICompositionRegistrar
    {
        void RegisterSingleton<TService, TImplementation>() where TImplementation : class, TService;

        /// <summary>Registers a class under its own type.</summary>
        void RegisterSingleton<TImplementation>() where TImplementation : class;

        /// <summary>Both may be open generic definitions, giving one singleton per closed type.</summary>
        void RegisterSingleton(Type serviceType, Type implementationType);

        /// <summary>One instance serves every one of the service types.</summary>
        void RegisterSingleton(Type[] serviceTypes, Type implementationType);

        void RegisterSingleton(Type serviceType, Func<IServiceRegistry, object> factory);

        /// <summary>The caller keeps ownership: the container neither initializes nor disposes it.</summary>
        void RegisterInstance<TService>(TService instance) where TService : class;

        /// <summary>
        /// Wraps the registrations of TService made so far and later; TDecorator's constructor takes
        /// the wrapped TService. Decorators wrap in registration order, the last one outermost.
        /// </summary>
        void RegisterSingletonDecorator<TService, TDecorator>() where TDecorator : class, TService;

        /// <summary>Adds to the collection resolved as IEnumerable&lt;TService&gt;.</summary>
        void AppendToSingletonCollection<TService, TImplementation>() where TImplementation : class, TService;
    }

    public interface IServiceRegistry
    {
        T GetInstance<T>();

        object GetInstance(Type serviceType);
    }

    /// <summary>
    /// A singleton the container starts and stops: Initialize is called once when the container is
    /// built, after the constructor and the [Externally] properties; Dispose when it is disposed.
    /// </summary>
    public interface IServiceControls : IDisposable
    {
        void Initialize();
    }

    public interface ICompositionContainerBuilder
    {
        ICompositionContainerBuilder AddModule(ICompositionModule module);

        /// <summary>
        /// Applies the modules in the order added and starts the IServiceControls singletons. The
        /// result is also IDisposable and IAsyncDisposable.
        /// </summary>
        IServiceRegistry Build();
    }
}

namespace Foundation.Composition.SimpleInjector
{
    /// <summary>The registration names of the service's inline modules, on the registrar's singletons.</summary>
    public static class RegistrarExtensions
    {
        public static void RegisterSingle<TService, TImplementation>(this ICompositionRegistrar registrar) where TImplementation : class, TService
        {
            registrar.RegisterSingleton<TService, TImplementation>();
        }

        /// <summary>The factory runs when the service is first resolved.</summary>
        public static void RegisterSingle<TService>(this ICompositionRegistrar registrar, Func<TService> factory) where TService : class
        {
            registrar.RegisterSingleton(typeof(TService), _ => factory());
        }

        /// <summary>A singleton initialized when created (an IServiceControls is initialized by the container).</summary>
        public static void RegisterSingleInitializer<TService, TImplementation>(this ICompositionRegistrar registrar) where TImplementation : class, TService
        {
            registrar.RegisterSingleton<TService, TImplementation>();
        }

        public static void RegisterInitializer<TService, TImplementation>(this ICompositionRegistrar registrar) where TImplementation : class, TService
        {
            registrar.RegisterSingleton<TService, TImplementation>();
        }
    }
}

namespace Foundation.Composition
{
    public static class ServiceRegistryExtensions
    {
        /// <summary>Disposes the registry asynchronously when it can be.</summary>
        public static System.Threading.Tasks.Task TryAsyncDispose(this IServiceRegistry registry)
        {
            return registry is IAsyncDisposable disposable ? disposable.DisposeAsync().AsTask() : Common.Threading.TaskServices.CompletedTask;
        }
    }
}
