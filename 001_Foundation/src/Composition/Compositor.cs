using System;
using System.Collections.Generic;
using Foundation.Annotations;

namespace Foundation.Composition
{
    public static class Compositor
    {
        public static ICompositionContainerBuilder Create(string name)
        {
            return new Builder(Check.NotEmpty(name, nameof(name)));
        }

        private sealed class Builder : ICompositionContainerBuilder
        {
            private readonly string _name;
            private readonly List<ICompositionModule> _modules = new List<ICompositionModule>();

            public Builder(string name)
            {
                _name = name;
            }

            public ICompositionContainerBuilder AddModule(ICompositionModule module)
            {
                _modules.Add(Check.NotNull(module, nameof(module)));
                return this;
            }

            public IServiceRegistry Build()
            {
                var container = new CompositionContainer(_name);
                try
                {
                    foreach (var module in _modules)
                    {
                        module.Register(container);
                    }

                    container.Start();
                    return container;
                }
                catch
                {
                    container.Dispose();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// A module made of a delegate, for registrations written in place.
    /// </summary>
    public static class ServiceModule
    {
        public static ICompositionModule Create(Action<ICompositionRegistrar> register)
        {
            return new DelegateModule(Check.NotNull(register, nameof(register)));
        }

        private sealed class DelegateModule : ICompositionModule
        {
            private readonly Action<ICompositionRegistrar> _register;

            public DelegateModule(Action<ICompositionRegistrar> register)
            {
                _register = register;
            }

            public void Register(ICompositionRegistrar registrar)
            {
                _register(Check.NotNull(registrar, nameof(registrar)));
            }
        }
    }
}
