using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// Task helpers: shared completed tasks, waiting for a condition or an event, racing tasks.
    /// </summary>
    public static class TaskServices
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

        private static Task GetCompletedTask()
        {
            var source = new TaskCompletionSource<Void>();
            source.SetResult(default(Void));
            return source.Task;
        }

        /// <summary>
        /// Provides a shared completed Task, since Task.CompletedTask is not available before .NET
        /// Framework 4.6.
        /// </summary>
        public static Task CompletedTask { get; } = GetCompletedTask();

        public static Task<bool> TrueTask { get; } = Task.FromResult(true);

        public static Task<bool> FalseTask { get; } = Task.FromResult(false);

        /// <summary>
        /// Checks the condition now and then every 200 ms until it holds (true). Cancellation
        /// throws OperationCanceledException.
        /// </summary>
        public static Task<bool> WaitUntil([NotNull] Func<bool> condition, CancellationToken cancellationToken)
        {
            return WaitUntil(condition, Timeout.InfiniteTimeSpan, cancellationToken);
        }

        /// <summary>
        /// As above, but gives false once the timeout has passed without the condition holding.
        /// </summary>
        public static async Task<bool> WaitUntil([NotNull] Func<bool> condition, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            Check.NotNull(condition, nameof(condition));

            var stopwatch = ValueStopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (condition())
                {
                    return true;
                }

                var delay = PollInterval;
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    var remaining = timeout - stopwatch.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    delay = remaining < delay ? remaining : delay;
                }

                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        public static Task<TEventArgs> WaitForEventAsync<TEventArgs>([NotNull] Action<EventHandler<TEventArgs>> subscribe, [NotNull] Action<EventHandler<TEventArgs>> unsubscribe, CancellationToken cancellationToken)
        {
            return WaitForEventAsync(subscribe, unsubscribe, _ => true, cancellationToken);
        }

        /// <summary>
        /// Subscribes now and completes with the first event arguments that match, unsubscribing
        /// then or on cancellation (the task is then cancelled).
        /// </summary>
        public static Task<TEventArgs> WaitForEventAsync<TEventArgs>([NotNull] Action<EventHandler<TEventArgs>> subscribe, [NotNull] Action<EventHandler<TEventArgs>> unsubscribe, [NotNull] Func<TEventArgs, bool> predicate, CancellationToken cancellationToken)
        {
            Check.NotNull(predicate, nameof(predicate));

            return WaitForEventCoreAsync<EventHandler<TEventArgs>, TEventArgs>(onEvent => (sender, e) => onEvent(e), subscribe, unsubscribe, predicate, cancellationToken);
        }

        public static Task WaitForEventAsync([NotNull] Action<EventHandler> subscribe, [NotNull] Action<EventHandler> unsubscribe, CancellationToken cancellationToken)
        {
            return WaitForEventCoreAsync<EventHandler, EventArgs>(onEvent => (sender, e) => onEvent(e), subscribe, unsubscribe, _ => true, cancellationToken);
        }

        /// <summary>
        /// Starts every task with one token and completes as the first one does; the token is then
        /// cancelled so the rest stop. Cancelling the given token cancels them all.
        /// </summary>
        public static async Task WhenAnyCancelRest([NotNull] IEnumerable<Func<CancellationToken, Task>> taskFactories, CancellationToken cancellationToken)
        {
            Check.NotNull(taskFactories, nameof(taskFactories));

            using (var rest = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var tasks = taskFactories.Select(x => x(rest.Token)).ToList();
                foreach (var task in tasks)
                {
                    // The losers' faults are observed here, so none goes unobserved.
                    _ = task.ContinueWith(x => x.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                }

                var first = await Task.WhenAny(tasks).ConfigureAwait(false);
                rest.Cancel();
                await first.ConfigureAwait(false);
            }
        }

        private static Task<TEventArgs> WaitForEventCoreAsync<THandler, TEventArgs>(Func<Action<TEventArgs>, THandler> createHandler, Action<THandler> subscribe, Action<THandler> unsubscribe, Func<TEventArgs, bool> predicate, CancellationToken cancellationToken)
        {
            Check.NotNull(subscribe, nameof(subscribe));
            Check.NotNull(unsubscribe, nameof(unsubscribe));

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<TEventArgs>(cancellationToken);
            }

            var source = new TaskCompletionSource<TEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var isFinished = 0;
            var handler = default(THandler);
            var registration = default(CancellationTokenRegistration);

            // The handler is detached before the task completes, so an awaiting caller never sees
            // it still attached.
            void Finish(Action<TaskCompletionSource<TEventArgs>> complete)
            {
                if (Interlocked.Exchange(ref isFinished, 1) == 0)
                {
                    unsubscribe(handler);
                    registration.Dispose();
                    complete(source);
                }
            }

            handler = createHandler(e =>
            {
                try
                {
                    if (predicate(e))
                    {
                        Finish(x => x.TrySetResult(e));
                    }
                }
                catch (Exception ex)
                {
                    Finish(x => x.TrySetException(ex));
                }
            });

            subscribe(handler);
            registration = cancellationToken.Register(() => Finish(x => x.TrySetCanceled(cancellationToken)));
            if (Volatile.Read(ref isFinished) == 1)
            {
                registration.Dispose();
            }

            return source.Task;
        }
    }
}
