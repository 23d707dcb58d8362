using System;
using System.Runtime.CompilerServices;

using Foundation.Common;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;

namespace Calnoren.Common.Support
{
    internal sealed partial class DataContainerCatalog : IDataContainerCatalog, IDisposable
    {
        private readonly IRegistryDataContainer _registry;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataContainerCatalog(IRegistryDataContainerFactory registryFactory)
        {
            registryFactory.RequireNotNullArgument(nameof(registryFactory));

            _registry = registryFactory.Open(ROOT_PATH);
        }

        public IDataContainer UserDataContainer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // User data shares the machine-wide registry store, so per-user and system values
                // live in the same container.
                return SystemDataContainer;
            }
        }

        public IDataContainer SystemDataContainer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _registry;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // The catalog owns the registry container it opened, so containers handed out stop
            // working after disposal.
            _registry.Dispose();
        }
    }
}
