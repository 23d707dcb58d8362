/*
 * Routes callbacks received from the service to subscribers, grouped by exact callback type.
 * GetObservable lazily creates one CallbackStream per requested type in a concurrent dictionary.
 * SendCallback does not push on the caller's thread; it hands delivery to a TaskQueue, and the
 * queued work looks up the stream when it runs. A callback whose runtime type has no stream yet is
 * dropped. DisposeAsync awaits the queue's async disposal and then calls Dispose, which disposes
 * the queue again synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Reactive;
using Foundation.Common.Threading;

namespace Foundation.Rpc.Client
{
    /// <summary>
    /// Callbacks are dispatched by WCF without posting to a captured synchronization context, and
    /// one at a time on this instance.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Single)]
    public sealed class CallbackObservable : ICallbackObservable, ICallbackChannel, ICallbackEvents, IAsyncDisposable, IDisposable
    {
        /// <summary>
        /// Keyed by the exact callback type, so a stream for a base type never receives derived
        /// callbacks.
        /// </summary>
        private readonly ConcurrentDictionary<Type, CallbackStream> _observables;
        private readonly TaskQueue _taskQueue;

        public CallbackObservable()
        {
            _observables = new ConcurrentDictionary<Type, CallbackStream>();
            _taskQueue = new TaskQueue();
        }

        public IObservable<TCallback> GetObservable<TCallback>() where TCallback : Callback
        {
            // ToObservable's type check always passes here, because the stream is fetched under
            // typeof(TCallback) itself.
            return _observables.GetOrAdd(typeof(TCallback), type => new CallbackStream(type)).ToObservable<TCallback>();
        }

        void ICallbackChannel.SendCallback(Callback callback)
        {
            Check.NotNull(callback, nameof(callback));

            // The lookup happens inside the queued work, so a subscription made after SendCallback
            // but before the work runs still receives the callback.
            _taskQueue.Enqueue(async () =>
                {
                    CallbackStream observable;
                    // Uses the runtime type; with no GetObservable call for that exact type, the
                    // callback is silently discarded.
                    if (_observables.TryGetValue(callback.GetType(), out observable))
                    {
                        await observable.PushAsync(callback).ConfigureAwait(false);
                    }
                });
        }

        public async ValueTask DisposeAsync()
        {
            await _taskQueue.DisposeAsync().ConfigureAwait(false);
            Dispose();
        }

        public void Dispose()
        {
            _taskQueue.Dispose();
        }

        private sealed class CallbackStream
        {
            private readonly Type _callbackType;
            private readonly ObservableSource<Callback> _source;

            public CallbackStream(Type callbackType)
            {
                Check.NotNull(callbackType, nameof(callbackType));
                _callbackType = callbackType;
                _source = new ObservableSource<Callback>();
            }

            public async Task PushAsync(Callback callback)
            {
                await _source.ParallelPushAsync(callback).ConfigureAwait(false);
            }

            public IObservable<TCallback> ToObservable<TCallback>()
            {
                // Guards against a stream being asked for a type other than the one it was created
                // for.
                if (typeof(TCallback) != _callbackType)
                {
                    throw new InvalidOperationException("Unexpected callback type");
                }

                return _source.OfType<Callback, TCallback>();
            }
        }
    }
}
