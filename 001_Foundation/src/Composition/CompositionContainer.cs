using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Diagnostics;
using Foundation.Composition.Annotations;
using LightInject;

namespace Foundation.Composition
{
    /// <summary>
    /// The container Compositor builds, on LightInject. Constructors are chosen by LightInject (the
    /// one with the most parameters it can resolve). Every registration is a singleton kept by a
    /// <see cref="SingletonLifetime"/>, which sees the outermost instance of a decorated service:
    /// that instance gets its [Externally] properties set, then Initialize if it is an
    /// IServiceControls, and is disposed with the container: the IServiceControls stop first, so
    /// none works on services already gone, then the others, each in reverse order of creation; the
    /// registry serves until all are disposed.
    /// </summary>
    internal sealed class CompositionContainer : ICompositionRegistrar, IServiceRegistry, IDisposable, IAsyncDisposable
    {
        private const int Registering = 0;
        private const int Built = 1;
        private const int Disposed = 2;

        private static readonly MethodInfo RegisterFactoryMethod =
            typeof(CompositionContainer).GetMethod(nameof(RegisterFactory), BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly string _name;
        private readonly ServiceContainer _container;
        private readonly List<object> _created = new List<object>();
        private readonly List<(Type Service, Type Decorator)> _decorators = new List<(Type Service, Type Decorator)>();
        private int _collectionCount;
        private int _state;
        private int _disposing;

        public CompositionContainer(string name)
        {
            _name = name;
            _container = new ServiceContainer(options =>
            {
                options.EnablePropertyInjection = false;
                options.EnableVariance = false;
            });
            _container.RegisterInstance<IServiceRegistry>(this);
        }

        public override string ToString() => _name;

        public void RegisterSingleton<TService, TImplementation>() where TImplementation : class, TService
        {
            RegisterSingleton(typeof(TService), typeof(TImplementation));
        }

        public void RegisterSingleton<TImplementation>() where TImplementation : class
        {
            RegisterSingleton(typeof(TImplementation), typeof(TImplementation));
        }

        public void RegisterSingleton(Type serviceType, Type implementationType)
        {
            CheckImplements(serviceType, implementationType);
            EnsureRegistering();

            _container.Register(serviceType, implementationType, new SingletonLifetime(this));
        }

        public void RegisterSingleton(Type[] serviceTypes, Type implementationType)
        {
            Check.HasNoNulls(serviceTypes, nameof(serviceTypes));
            foreach (var serviceType in serviceTypes)
            {
                CheckImplements(serviceType, implementationType);
            }

            // The instance is kept under its own type; each service type forwards to it.
            RegisterSingleton(implementationType, implementationType);
            foreach (var serviceType in serviceTypes.Where(x => x != implementationType))
            {
                RegisterFactoryMethod.MakeGenericMethod(serviceType)
                                     .Invoke(this, new object[] {(Func<object>) (() => _container.GetInstance(implementationType)), null});
            }
        }

        public void RegisterSingleton(Type serviceType, Func<IServiceRegistry, object> factory)
        {
            Check.NotNull(serviceType, nameof(serviceType));
            Check.NotNull(factory, nameof(factory));
            EnsureRegistering();

            RegisterFactoryMethod.MakeGenericMethod(serviceType)
                                 .Invoke(this, new object[] {(Func<object>) (() => factory(this)), new SingletonLifetime(this)});
        }

        public void RegisterInstance<TService>(TService instance) where TService : class
        {
            Check.NotNull(instance, nameof(instance));
            EnsureRegistering();

            _container.RegisterInstance(instance);
        }

        public void RegisterSingletonDecorator<TService, TDecorator>() where TDecorator : class, TService
        {
            EnsureRegistering();

            _container.Decorate(typeof(TService), typeof(TDecorator));
            _decorators.Add((typeof(TService), typeof(TDecorator)));
        }

        public void AppendToSingletonCollection<TService, TImplementation>() where TImplementation : class, TService
        {
            EnsureRegistering();

            // A distinct name per entry keeps earlier entries; IEnumerable<TService> resolves them all.
            var name = string.Format(CultureInfo.InvariantCulture, "{0}#{1}", typeof(TImplementation).FullName, ++_collectionCount);
            _container.Register(typeof(TService), typeof(TImplementation), name, new SingletonLifetime(this));
        }

        public T GetInstance<T>()
        {
            return (T) GetInstance(typeof(T));
        }

        public object GetInstance(Type serviceType)
        {
            Check.NotNull(serviceType, nameof(serviceType));
            if (Volatile.Read(ref _state) == Disposed)
            {
                throw new ObjectDisposedException(_name);
            }

            return _container.GetInstance(serviceType);
        }

        /// <summary>
        /// Ends registration and creates, in registration order, every singleton that is or is
        /// decorated by an IServiceControls, so each is initialized now.
        /// </summary>
        internal void Start()
        {
            EnsureRegistering();
            _state = Built;

            var controlled = _container.AvailableServices
                                       .Where(x => x.Lifetime is SingletonLifetime && !x.ServiceType.IsGenericTypeDefinition && IsControlled(x))
                                       .OrderBy(x => x.RegistrationOrder)
                                       .ToList();
            foreach (var registration in controlled)
            {
                _container.GetInstance(registration.ServiceType, registration.ServiceName);
            }
        }

        public void Dispose()
        {
            var created = TakeCreatedForDisposal();
            if (created == null)
            {
                return;
            }

            foreach (var instance in created)
            {
                try
                {
                    if (instance is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                    else if (instance is IAsyncDisposable asyncDisposable)
                    {
                        asyncDisposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }

            Volatile.Write(ref _state, Disposed);
            _container.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            var created = TakeCreatedForDisposal();
            if (created == null)
            {
                return;
            }

            foreach (var instance in created)
            {
                try
                {
                    if (instance is IAsyncDisposable asyncDisposable)
                    {
                        await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    else if (instance is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }

            Volatile.Write(ref _state, Disposed);
            _container.Dispose();
        }

        private List<object> TakeCreatedForDisposal()
        {
            if (Interlocked.Exchange(ref _disposing, 1) == 1)
            {
                return null;
            }

            List<object> created;
            lock (_created)
            {
                created = new List<object>(_created);
                _created.Clear();
            }

            created.Reverse();
            return created.OrderBy(x => x is IServiceControls ? 0 : 1).ToList();
        }

        private bool IsControlled(ServiceRegistration registration)
        {
            return typeof(IServiceControls).IsAssignableFrom(registration.ImplementingType) ||
                   _decorators.Any(x => x.Service == registration.ServiceType && typeof(IServiceControls).IsAssignableFrom(x.Decorator));
        }

        private void OnCreated(object instance)
        {
            foreach (var property in GetExternallyProperties(instance.GetType()))
            {
                property.SetValue(instance, GetInstance(property.PropertyType));
            }

            lock (_created)
            {
                _created.Add(instance);
            }

            (instance as IServiceControls)?.Initialize();
        }

        private static IEnumerable<PropertyInfo> GetExternallyProperties(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var property in current.GetProperties(flags))
                {
                    var setter = property.GetSetMethod(true);
                    if (setter != null && (setter.IsDefined(typeof(ExternallyAttribute), true) || property.IsDefined(typeof(ExternallyAttribute), true)))
                    {
                        yield return property;
                    }
                }
            }
        }

        private void RegisterFactory<TService>(Func<object> factory, ILifetime lifetime)
        {
            _container.Register(_ => (TService) factory(), lifetime);
        }

        private void EnsureRegistering()
        {
            if (Volatile.Read(ref _state) != Registering)
            {
                throw new InvalidOperationException($"The container '{_name}' is already built.");
            }
        }

        private static void CheckImplements(Type serviceType, Type implementationType)
        {
            Check.NotNull(serviceType, nameof(serviceType));
            Check.NotNull(implementationType, nameof(implementationType));

            var assignable = implementationType.IsGenericTypeDefinition
                ? serviceType.IsGenericTypeDefinition
                : serviceType.IsAssignableFrom(implementationType);
            if (!assignable || implementationType.IsAbstract)
            {
                throw new ArgumentException($"{implementationType} is not a class implementing {serviceType}.", nameof(implementationType));
            }
        }

        /// <summary>
        /// Keeps the one instance of a registration; LightInject clones it for each closed type of
        /// an open generic registration.
        /// </summary>
        private sealed class SingletonLifetime : ILifetime, ICloneableLifeTime
        {
            private readonly CompositionContainer _owner;
            private readonly object _sync = new object();
            private object _instance;

            public SingletonLifetime(CompositionContainer owner)
            {
                _owner = owner;
            }

            public object GetInstance(Func<object> createInstance, Scope scope)
            {
                var instance = Volatile.Read(ref _instance);
                if (instance != null)
                {
                    return instance;
                }

                lock (_sync)
                {
                    if (_instance == null)
                    {
                        var created = createInstance();
                        _owner.OnCreated(created);
                        Volatile.Write(ref _instance, created);
                    }

                    return _instance;
                }
            }

            public ILifetime Clone() => new SingletonLifetime(_owner);
        }
    }
}
