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
