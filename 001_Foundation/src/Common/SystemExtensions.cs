/*
 * Raises events whose delegate may be null, building the ValueEventArgs from a plain value. Emit
 * calls the whole multicast delegate in one go, so a subscriber that throws stops the subscribers
 * after it, and the exception reaches the caller. The SafeEmit and SafeInvoke variants walk
 * GetInvocationList and call each subscriber inside its own try block, reporting failures to
 * ExceptionPolicy.ReportException. SafeEmitAsyncParallel does the same, but on thread-pool tasks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Diagnostics;
using JetBrains.Annotations;

namespace Foundation.Common
{
    public static class SystemExtensions
    {
        /// <summary>
        /// A null handler means no one subscribes, so nothing happens, and no args object is
        /// created.
        /// </summary>
        public static void Emit<T>(this EventHandler<ValueEventArgs<T>> handler, [NotNull] object sender, T value)
        {
            if (handler != null)
            {
                handler(sender, new ValueEventArgs<T>(value));
            }
        }

        /// <summary>
        /// Same behaviour as the EventHandler form above. Subscribers run on the calling thread in
        /// the order they subscribed.
        /// </summary>
        public static void Emit<T>(this ValueEventHandler<T> handler, [NotNull] object sender, T value)
        {
            if (handler != null)
            {
                handler(sender, new ValueEventArgs<T>(value));
            }
        }

        /// <summary>
        /// Calls each subscriber on its own so one subscriber's exception does not stop the rest; it
        /// is reported through ExceptionPolicy and does not reach the caller.
        /// </summary>
        public static void SafeEmit<TData>(this EventHandler<ValueEventArgs<TData>> handler, [NotNull] object sender, TData data)
        {
            if (handler == null)
            {
                return;
            }

            // One args object is created and shared by every subscriber, so they all see the same
            // Value.
            var eventArgs = new ValueEventArgs<TData>(data);

            // GetInvocationList returns a snapshot array, so subscribers added or removed during
            // the loop do not affect this raise. The foreach cast turns each entry back into the
            // typed delegate so it can be called directly.
            foreach (EventHandler<ValueEventArgs<TData>> invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(sender, eventArgs);
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }
        }

        public static void SafeEmit<TData>(this ValueEventHandler<TData> handler, [NotNull] object sender, TData data)
        {
            if (handler == null)
            {
                return;
            }
            
            var eventArgs = new ValueEventArgs<TData>(data);

            foreach (ValueEventHandler<TData> invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(sender, eventArgs);
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Calls each subscriber in turn; a subscriber's exception is reported through
        /// ExceptionPolicy and does not reach the caller or skip the rest.
        /// </summary>
        public static void SafeInvoke<TEventArgs>(this EventHandler<TEventArgs> handler, [NotNull] object sender, TEventArgs e)
        {
            if (handler == null)
            {
                return;
            }

            // Passes the caller's e to each subscriber unchanged; this form creates no args
            // object.
            foreach (EventHandler<TEventArgs> invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(sender, e);
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }
        }

        public static void SafeInvoke(this EventHandler handler, [NotNull] object sender, EventArgs e)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(sender, e);
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Runs every subscriber at once on the thread pool and completes when all have returned;
        /// a subscriber's exception is reported through ExceptionPolicy, not thrown.
        /// </summary>
        public static Task SafeEmitAsyncParallel<TData>(this ValueEventHandler<TData> handler, [NotNull] object sender, TData data)
        {
            if (handler == null)
            {
                return Task.CompletedTask;
            }

            // The same sender and args object reach every task, and those tasks may run on
            // different threads at the same time.
            var eventArgs = new ValueEventArgs<TData>(data);

            // Task.Run queues one task per subscriber, and their order and overlap are not fixed.
            // Each task catches its own exception, so subscribers never cause the WhenAll task to
            // fault. The caller must await that task to know every subscriber has returned.
            return Task.WhenAll(handler.GetInvocationList().Cast<ValueEventHandler<TData>>().Select(invocation => Task.Run(() =>
            {
                try
                {
                    invocation(sender, eventArgs);
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.ReportException(ex);
                }
            })));
        }
    }
}
