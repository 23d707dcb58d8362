using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Common.Threading
{
    public static class WaitHandleExtensions
    {
        /// <summary>Completes with true when the handle is signalled, false when the timeout passes first; no thread waits meanwhile.</summary>
        public static Task<bool> WaitOneAsync([NotNull] this WaitHandle handle, TimeSpan timeout)
        {
            Check.NotNull(handle, nameof(handle));

            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RegisteredWaitHandle registration = null;
            registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
            {
                source.TrySetResult(!timedOut);
                Volatile.Read(ref registration)?.Unregister(null);
            }, null, timeout, true);
            if (source.Task.IsCompleted)
            {
                registration.Unregister(null);
            }

            return source.Task;
        }
    }

    /// <summary>Awaited, continues on a thread-pool thread without a synchronization context (at once when already on one).</summary>
    public readonly struct SwitchToThreadPool
    {
        public ContextEx.ThreadPoolAwaitable GetAwaiter() => ContextEx.SwitchToThreadPool(false);
    }
}
