using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Networking;
using Foundation.Common.Threading;
using Foundation.Composition;
using JetBrains.Annotations;

namespace Foundation.Networking.Routing
{
    /// <summary>
    ///     Decorates an IStaticRouteService by pruning stale routes on initialize,
    ///     storing 'owned' routes for removal on deinitialization.
    /// </summary>
    internal sealed class PruneStaticRouteServiceDecorator : IStaticRouteService, IServiceControls, IAsyncDisposable
    {
        [NotNull]
        private const string DataContainerKey = "StaticRoutes";

        [NotNull]
        private readonly HashSet<StaticRouteEntry> _addedEntries;

        [NotNull]
        private readonly object _addedEntriesLock;

        [NotNull]
        private readonly IStaticRouteService _baseService;

        [NotNull]
        private readonly IDataContainer _dataContainer;

        [NotNull]
        private readonly TaskQueue _taskQueue;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PruneStaticRouteServiceDecorator" /> class.
        /// </summary>
        /// <param name="baseService">The base service.</param>
        /// <param name="dataContainer">The data container.</param>
        public PruneStaticRouteServiceDecorator([NotNull] IStaticRouteService baseService, [NotNull] IDataContainer dataContainer)
        {
            baseService.NotNull(nameof(baseService));
            dataContainer.NotNull(nameof(dataContainer));

            _baseService = baseService;
            // All state lives under the Network section of the given container.
            _dataContainer = dataContainer.Open("Network");
            // A single queue keeps storing and pruning in order, so a prune can never interleave
            // with a write of the same key.
            _taskQueue = new TaskQueue();
            _addedEntries = new HashSet<StaticRouteEntry>();
            _addedEntriesLock = new object();
        }

        public async ValueTask DisposeAsync()
        {
            // Order matters here: the current set is stored first, then everything stored is
            // deleted. Reversing the two would delete the routes from the previous store and leave
            // routes added since.
            await _taskQueue.Enqueue(token => Task.Run(StoreAddedRoutes, token)).ConfigureAwait(false);
            await _taskQueue.Enqueue(token => Task.Run(PruneStaleRoutes, token)).ConfigureAwait(false);

            // The queue is drained before it is disposed, so both queued steps finish first.
            await _taskQueue.DisposeAsync().ConfigureAwait(false);

            Dispose();
        }

        public void Dispose()
        {
            _taskQueue.Dispose();
        }

        /// <inheritdoc />
        public void Initialize()
        {
            // Deletes routes recorded by an earlier instance before new ones accumulate. This runs
            // asynchronously, so Initialize returns before the prune completes.
            _taskQueue.Enqueue(token => Task.Run(PruneStaleRoutes, token));
        }

        /// <inheritdoc />
        public bool AddRoute(
            IPNetworkPrefix destinationNetwork,
            IPAddress? gateway,
            NetworkInterfaceIndex interfaceIndex,
            int metric)
        {
            // Only routes that really went in are remembered. A failed add leaves the stored set
            // unchanged.
            if (!_baseService.AddRoute(destinationNetwork, gateway, interfaceIndex, metric)) return false;

            HandleRouteAdded(destinationNetwork, gateway, interfaceIndex);
            return true;
        }

        /// <inheritdoc />
        public bool DeleteRoute(IPNetworkPrefix destinationNetwork, IPAddress? gateway, NetworkInterfaceIndex interfaceIndex)
        {
            if (!_baseService.DeleteRoute(destinationNetwork, gateway, interfaceIndex)) return false;

            // Removal updates only the in-memory set. The stored copy catches up at the next
            // store, so until then a prune may still try to delete this route.
            HandleRouteDeleted(destinationNetwork, gateway, interfaceIndex);
            return true;
        }

        /// <summary>
        ///     Handles leftovers from other instances in the
        ///     event of an abrupt exit of the program.
        /// </summary>
        private void PruneStaleRoutes()
        {
            // With nothing stored there is nothing to prune. Delete failures are logged by the
            // base service and ignored.
            if (!_dataContainer.TryReadAny(DataContainerKey, out ICollection<StaticRouteEntry>? entries)) return;

            foreach (StaticRouteEntry entry in entries)
            {
                _baseService.DeleteRoute(entry.DestinationNetwork, entry.Gateway, entry.InterfaceIndex);
            }
        }

        /// <summary>
        ///     Stores the route entry and schedules a store of the
        ///     <see cref="_addedEntries"/> collection to
        ///     <see cref="_dataContainer"/>.
        /// </summary>
        /// <param name="destinationNetwork">The network prefix of the route.</param>
        /// <param name="gateway">The gateway IP address.</param>
        /// <param name="interfaceIndex">The index of the network interface.</param>
        private void HandleRouteAdded(
            IPNetworkPrefix destinationNetwork,
            IPAddress? gateway,
            NetworkInterfaceIndex interfaceIndex)
        {
            var entry = new StaticRouteEntry(destinationNetwork, gateway, interfaceIndex);

            // AddRoute and DeleteRoute may run on other threads than the queued store, so the set
            // is locked for each change.
            lock (_addedEntriesLock)
            {
                _addedEntries.Add(entry);
            }

            // Every add queues a full rewrite of the set. Adding the same route twice leaves one
            // entry but writes twice.
            _taskQueue.Enqueue(token => Task.Run(StoreAddedRoutes, token));
        }

        /// <summary>
        ///     Removes the route entry.
        /// </summary>
        /// <param name="destinationNetwork">The network prefix of the route.</param>
        /// <param name="gateway">The gateway IP address.</param>
        /// <param name="interfaceIndex">The index of the network interface.</param>
        private void HandleRouteDeleted(
            IPNetworkPrefix destinationNetwork,
            IPAddress? gateway,
            NetworkInterfaceIndex interfaceIndex)
        {
            var entry = new StaticRouteEntry(destinationNetwork, gateway, interfaceIndex);

            lock (_addedEntriesLock)
            {
                _addedEntries.Remove(entry);
            }
        }

        private void StoreAddedRoutes()
        {
            // The lock is held during the write so the set cannot change while it is being
            // serialized.
            lock (_addedEntriesLock)
            {
                _dataContainer.TryWriteAny(DataContainerKey, _addedEntries);
            }
        }
    }
}
