using System;
using System.Reflection;
using Foundation.Common.Data;
using JetBrains.Annotations;

namespace Foundation.Common
{
    public static class SystemExtensions
    {
        /// <summary>
        /// Builds a ValueEventArgs per call; a null handler, meaning no subscribers, is a no-op.
        /// </summary>
        public static void Emit<T>(this EventHandler<ValueEventArgs<T>> handler, [NotNull] object sender, T value)
        {
            if (handler != null)
            {
                handler(sender, new ValueEventArgs<T>(value));
            }
        }

        public static void Emit<T>(this ValueEventHandler<T> handler, [NotNull] object sender, T value)
        {
            if (handler != null)
            {
                handler(sender, new ValueEventArgs<T>(value));
            }
        }

        /// <summary>
        /// Calls each subscriber on its own so one subscriber's TargetInvocationException does not
        /// stop the rest; any other exception type still escapes and skips later subscribers.
        /// </summary>
        public static void SafeEmit<TData>(this EventHandler<ValueEventArgs<TData>> handler, [NotNull] object sender, TData data)
        {
            if (handler == null)
            {
                return;
            }

            // One argument object is shared by every subscriber, so a subscriber that changes it
            // would affect the rest.
            var eventArgs = new ValueEventArgs<TData>(data);

            foreach (EventHandler<ValueEventArgs<TData>> invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(sender, eventArgs);
                }
                catch (TargetInvocationException)
                {}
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
                catch (TargetInvocationException)
                {}
            }
        }
    }
}
