using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using NLog;

namespace Foundation.Common.Threading
{
    public interface ITaskQueue
    {
        Task Enqueue([NotNull] Func<Task> action);

        Task Enqueue([NotNull] Func<CancellationToken, Task> action);

        Task<T> Enqueue<T>([NotNull] Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken);

        /// <summary>
        /// A view of the same queue in which each enqueue cancels the work enqueued before it
        /// through that view, whether waiting or running.
        /// </summary>
        ITaskQueue CreateCancelPrevious();
    }

    /// <summary>
    /// Runs enqueued asynchronous work one item at a time, in the order enqueued. Each item gets a
    /// token cancelled by its caller's token or by Dispose; an item cancelled before its turn does
    /// not start. After disposal, Enqueue gives a cancelled task.
    /// </summary>
    public sealed class TaskQueue : ITaskQueue, IDisposable, IAsyncDisposable
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private readonly CancellationTokenSource _disposal = new CancellationTokenSource();
        private Task _tail = Task.CompletedTask;
        private bool _isClosed;

        public Task Enqueue(Func<Task> action)
        {
            Check.NotNull(action, nameof(action));

            return Enqueue(_ => action());
        }

        public Task Enqueue(Func<CancellationToken, Task> action)
        {
            Check.NotNull(action, nameof(action));

            return Enqueue(async token =>
            {
                await action(token).ConfigureAwait(false);
                return default(Void);
            }, CancellationToken.None);
        }

        public Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
        {
            Check.NotNull(action, nameof(action));

            lock (_sync)
            {
                if (_isClosed)
                {
                    return Task.FromCanceled<T>(_disposal.IsCancellationRequested ? _disposal.Token : new CancellationToken(true));
                }

                var previous = _tail;
                var task = RunAfterAsync(previous, action, CancellationTokenSource.CreateLinkedTokenSource(_disposal.Token, cancellationToken));

                // The next item waits for this one and for the one before it, since this one may
                // end early, being cancelled while it waits.
                _tail = Task.WhenAll(previous, task).ContinueWith(ObserveFault, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return task;
            }
        }

        ITaskQueue ITaskQueue.CreateCancelPrevious()
        {
            return new CancelPreviousTaskQueue(this);
        }

        /// <summary>
        /// Takes no more work and completes when the work already enqueued has finished.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Task tail;
            lock (_sync)
            {
                _isClosed = true;
                tail = _tail;
            }

            await tail.ConfigureAwait(false);
        }

        /// <summary>
        /// Takes no more work and cancels the work enqueued, without waiting for it.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _isClosed = true;
            }

            _disposal.Cancel();
        }

        private static async Task<T> RunAfterAsync<T>(Task previous, Func<CancellationToken, Task<T>> action, CancellationTokenSource cancellation)
        {
            using (cancellation)
            {
                var token = cancellation.Token;
                if (!previous.IsCompleted)
                {
                    var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    using (token.Register(() => cancelled.TrySetResult(true)))
                    {
                        await Task.WhenAny(previous, cancelled.Task).ConfigureAwait(false);
                    }
                }

                token.ThrowIfCancellationRequested();
                return await action(token).ConfigureAwait(false);
            }
        }

        private static void ObserveFault(Task task)
        {
            if (task.IsFaulted)
            {
                Logger.Debug(task.Exception, "Queued work failed.");
            }
        }

        private sealed class CancelPreviousTaskQueue : ITaskQueue
        {
            private readonly TaskQueue _queue;
            private CancellationTokenSource _previous;

            public CancelPreviousTaskQueue(TaskQueue queue)
            {
                _queue = queue;
            }

            public Task Enqueue(Func<Task> action)
            {
                Check.NotNull(action, nameof(action));

                return Enqueue(_ => action());
            }

            public Task Enqueue(Func<CancellationToken, Task> action)
            {
                Check.NotNull(action, nameof(action));

                return Enqueue(async token =>
                {
                    await action(token).ConfigureAwait(false);
                    return default(Void);
                }, CancellationToken.None);
            }

            public Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
            {
                Check.NotNull(action, nameof(action));

                // The sources are left to the collector: work cancelled here may still register on
                // its token, which a disposed source would refuse.
                var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                Interlocked.Exchange(ref _previous, current)?.Cancel();

                return _queue.Enqueue(action, current.Token);
            }

            public ITaskQueue CreateCancelPrevious()
            {
                return new CancelPreviousTaskQueue(_queue);
            }
        }
    }
}
