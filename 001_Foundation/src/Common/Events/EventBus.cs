using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Common.Events
{
    /// <summary>Delivers each message to the handlers subscribed to its type or a base of it, one after another.</summary>
    public sealed class EventBus : IEventBus
    {
        private readonly List<(Type Type, Func<object, CancellationToken, Task> Handler)> _subscriptions = new List<(Type, Func<object, CancellationToken, Task>)>();

        public IDisposable Subscribe<T>([NotNull] Func<T, CancellationToken, Task> handler)
        {
            Check.NotNull(handler, nameof(handler));
            var subscription = (typeof(T), (Func<object, CancellationToken, Task>) ((message, token) => handler((T) message, token)));
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }

            return Disposable.Create(() =>
            {
                lock (_subscriptions)
                {
                    _subscriptions.Remove(subscription);
                }
            });
        }

        public async Task PublishAsync([NotNull] object message, CancellationToken cancellationToken)
        {
            Check.NotNull(message, nameof(message));
            List<Func<object, CancellationToken, Task>> handlers;
            lock (_subscriptions)
            {
                handlers = _subscriptions.Where(x => x.Type.IsInstanceOfType(message)).Select(x => x.Handler).ToList();
            }

            foreach (var handler in handlers)
            {
                await handler(message, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
