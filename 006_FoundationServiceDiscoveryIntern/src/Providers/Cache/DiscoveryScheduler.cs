/*
 * Keeps a per-location queue of section queries and replays it whenever the "IsTrafficDiverted"
 * value turns true; a running replay is canceled when the value turns false. Schedule merges
 * requests into an immutable set per location. A replay takes each location's set out and queries
 * it through the discovery source resolved from the service registry, putting it back if canceled.
 * A cancellation source guarded by a reader-writer lock is swapped after each cancel, and a
 * one-slot semaphore lets only one replay run at a time. Initialize must run before any change
 * notification or Dispose, since both use the cancellation source it creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Diagnostics;
using Foundation.Composition;
using Foundation.Composition.Annotations;
using Foundation.Common.Threading;
using Foundation.Common.Vpn;
using static Foundation.Common.Extensions.FormatExtensions;
using static Foundation.Common.Extensions.KeyValuePairExtensions;

namespace Foundation.ServiceDiscovery.Internal.Providers.Cache
{
    internal sealed class DiscoveryScheduler : IServiceControls, IDisposable, IDiscoveryScheduler
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One entry per location; each set compares sections by key, so a key already queued is
        /// not added twice.
        /// </summary>
        private readonly ConcurrentDictionary<VpnLocation, IImmutableSet<SectionMetadata>> _scheduled;
        private readonly ReaderWriterLockSlim _cancellationLock;
        // Held by a replay; disposal takes it after canceling, so no replay still uses the registry then.
        private readonly SemaphoreSlim _replayGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Its ValueChanged event drives replays; the handler is attached in Initialize and
        /// detached in Dispose.
        /// </summary>
        private readonly IValueChangedProvider<Common.Bool> _isTrafficDivertedChangedProvider;
        private CancellationTokenSource _cancellation;
        private IServiceRegistry _serviceRegistry;

        public DiscoveryScheduler(IValueProviderCatalog valueProviderCatalog)
        {
            Check.NotNull(valueProviderCatalog, nameof(valueProviderCatalog));
            _cancellationLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
            _scheduled = new ConcurrentDictionary<VpnLocation, IImmutableSet<SectionMetadata>>();
            _isTrafficDivertedChangedProvider = valueProviderCatalog.Get<Common.Bool>("IsTrafficDiverted").WithChangeNotification();
        }

        /// <summary>
        /// Assigned from outside; a replay uses it without a check, so it must be set before
        /// traffic becomes diverted.
        /// </summary>
        internal IServiceRegistry ServiceRegistry
        {
            get => _serviceRegistry;
            [Externally]
            set => _serviceRegistry = value;
        }

        /// <summary>
        /// Read under the read lock so a caller never sees the source while Cancel is replacing it.
        /// </summary>
        private CancellationToken CancellationToken
        {
            get
            {
                _cancellationLock.EnterReadLock();
                try
                {
                    return _cancellation.Token;
                }
                finally
                {
                    _cancellationLock.ExitReadLock();
                }
            }
        }

        public void Initialize()
        {
            _cancellation = new CancellationTokenSource();
            _isTrafficDivertedChangedProvider.ValueChanged += HandleIsTrafficDivertedChanged;
        }

        public void Schedule(VpnLocation virtualLocation, IReadOnlyCollection<SectionMetadata> items)
        {
            #region Precoditions

            Check.NotNull(virtualLocation, nameof(virtualLocation));
            Check.NotNull(items, nameof(items));

            #endregion


            // Copied into an immutable set so later changes to the caller's collection do not
            // reach the queue.
            var itemsClone = items.ToImmutableHashSet(SectionMetadata.KeyComparer);

            // A new location gets the copy and an existing one gets the union, e.g. queued {a, b}
            // plus {b, c} leaves {a, b, c}.
            var scheduled = _scheduled.AddOrUpdate(virtualLocation, itemsClone, (location, set) => set.Union(itemsClone));

            if (Logger.IsTraceEnabled) Logger.Debug(CultureInfo.InvariantCulture, "Querying {0} sections for '{1}' scheduled.", scheduled.Select(x => x.Key).Format('\''), virtualLocation);
        }

        public void Dispose()
        {
            _isTrafficDivertedChangedProvider.ValueChanged -= HandleIsTrafficDivertedChanged;
            Cancel(true);
            // The gate is not released afterwards, so no later replay can enter; if a running
            // replay does not finish within 10 seconds, disposal goes on anyway.
            _replayGate.Wait(TimeSpan.FromSeconds(10));
            _cancellationLock.Dispose();
        }

        private async Task Execute(CancellationToken token)
        {
            Logger.Trace("Execute querying jobs.");
            // Leaves the caller's context before waiting on the gate; the wait throws if the token
            // is canceled first.
            await ContextEx.SwitchToThreadPool();
            await _replayGate.WaitAsync(token).ConfigureAwait(false);

            try
            {
                await ExecuteScheduled(token).ConfigureAwait(false);
            }
            finally
            {
                _replayGate.Release();
            }
        }

        private async Task ExecuteScheduled(CancellationToken token)
        {
            using (var enumerator = _scheduled.GetEnumerator())
            {
                // The concurrent dictionary can be enumerated while Schedule adds entries. An
                // exception other than cancellation ends the walk, and locations not yet reached
                // stay queued for the next replay.
                while (enumerator.MoveNext() && !token.IsCancellationRequested)
                {
                    var (location, set) = enumerator.Current;
                    // Taken out before the query: the caching source schedules again what fails
                    // (it swallows discovery errors), and what is scheduled meanwhile stays queued.
                    if (!_scheduled.TryRemove(location, out set)) continue;

                    try
                    {
                        // Resolves the registered discovery source, so the replay can go through the
                        // caching layer and refresh the cache; only once the token was checked, as a
                        // stopped scheduler's registry may be disposed.
                        await _serviceRegistry.GetInstance<IServiceDiscoverySource>().QuerySections(location, set, token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // The taken set is queued again so the next replay retries it.
                        Schedule(location, set);
                        Logger.Trace("Querying jobs canceled.");
                        return;
                    }
                }
            }
        }

        private async void HandleIsTrafficDivertedChanged(object sender, ValueEventArgs<Common.Bool> args)
        {
            if (!args.Value)
            {
                // Signals the running replay and installs a fresh source for the next one.
                Cancel();
                return;
            }

            // Taken before the switch, while the scheduler is not yet disposed; a later Cancel
            // signals it and installs a new source for the next run.
            var cancellationToken = CancellationToken;
            await ContextEx.SwitchToThreadPool();

            try
            {
                // Task.Run with the token skips the start if the run is already canceled; only a
                // cancellation carrying this run's token is treated as expected below.
                await Task.Run(async () => await Execute(cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException exception) when (exception.CancellationToken == cancellationToken)
            {
                Logger.Trace("Querying jobs canceled.");
            }
            catch (ServiceDiscoveryException exception)
            {
                // Discovery failures are only logged and end this replay.
                Logger.Error(exception, "{0}: Failed to execute discovery scheduler.", nameof(HandleIsTrafficDivertedChanged));
            }
            catch (Exception exception)
            {
                // Reported, not rethrown: this handler is async void, where a rethrow would end the
                // process.
                ExceptionPolicy.ReportException(exception);
            }
        }

        /// <summary>
        /// With disposing set, the source is canceled and disposed without a replacement. Otherwise
        /// the write lock is taken from inside the upgradeable read lock to swap in a new source.
        /// The upgradeable lock keeps two Cancel calls from interleaving, while token readers
        /// continue until the swap.
        /// </summary>
        private void Cancel(bool disposing = false)
        {
            _cancellationLock.EnterUpgradeableReadLock();
            try
            {
                _cancellation.Cancel();
                if (disposing)
                {
                    _cancellation.Dispose();
                    return;
                }

                _cancellationLock.EnterWriteLock();
                try
                {
                    _cancellation = new CancellationTokenSource();
                }
                finally
                {
                    _cancellationLock.ExitWriteLock();
                }
            }
            finally
            {
                _cancellationLock.ExitUpgradeableReadLock();
            }
        }
    }
}
