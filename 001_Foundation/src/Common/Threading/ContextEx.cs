using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Foundation.Common.Threading
{
    public static class ContextEx
    {
        /// <summary>
        /// Awaited, continues on a thread-pool thread without a synchronization context. With
        /// forceYield false, a caller already on such a thread continues at once.
        /// </summary>
        public static ThreadPoolAwaitable SwitchToThreadPool(bool forceYield = true) => new ThreadPoolAwaitable(forceYield);

        public readonly struct ThreadPoolAwaitable : ICriticalNotifyCompletion
        {
            private readonly bool _forceYield;

            public ThreadPoolAwaitable(bool forceYield)
            {
                _forceYield = forceYield;
            }

            public ThreadPoolAwaitable GetAwaiter() => this;

            public bool IsCompleted => !_forceYield && Thread.CurrentThread.IsThreadPoolThread && SynchronizationContext.Current == null;

            public void GetResult()
            {
            }

            public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(state => ((Action) state)(), continuation);

            public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(state => ((Action) state)(), continuation);
        }
    }
}
