using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Networking;
using Foundation.Composition;
using Foundation.Networking;
using Microsoft.Win32;
using Xunit;

namespace Tests.Networking002
{
    /// <summary>
    /// NetworkingModule composed as the service composes it, over a data container of the test's own
    /// (a registry key deleted on Dispose). Dispose stops the container the async way, as the service
    /// does, so the static routes are pruned.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

        private readonly string _path = @"Software\Tests.Networking002-" + Guid.NewGuid().ToString("N");

        public Rig(Action<IDataContainer> seed = null)
        {
            Data = new RegistryDataContainerFactory().Open(_path);
            seed?.Invoke(Data);
            Services = Compositor.Create("Networking002").AddModule(new NetworkingModule())
                                 .AddModule(ServiceModule.Create(r => r.RegisterInstance<IDataContainer>(Data)))
                                 .Build();
        }

        public IRegistryDataContainer Data { get; }

        public IServiceRegistry Services { get; }

        public T Get<T>() => Services.GetInstance<T>();

        public void Stop() => Assert.True(Task.Run(() => ((IAsyncDisposable) Services).DisposeAsync().AsTask()).Wait(Wait));

        public void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                Data.Dispose();
                Registry.LocalMachine.DeleteSubKeyTree(_path, false);
            }
        }

        public static bool HasRoute(IPNetworkPrefix destination, IPAddress gateway = null) =>
            RoutingTable.GetRows().Any(r => r.DestinationPrefix.Equals(destination) &&
                                            (gateway == null ? r.NextHop.Equals(IPAddress.Any) : r.NextHop.Equals(gateway)) &&
                                            r.InterfaceIndex == NetworkInterfaceIndex.Loopback);

        /// <summary>Removes a loopback route a test added, if it is still there.</summary>
        public static void DropRoute(IPNetworkPrefix destination, IPAddress gateway = null)
        {
            if (HasRoute(destination, gateway)) RoutingTable.DeleteRoute(destination, gateway, NetworkInterfaceIndex.Loopback);
        }
    }
}
