/*
 * Keeps a thread-safe map from observers to lazily created subscriptions and fans each message out
 * to them. Subscribe adds an entry, and disposing the returned subscription calls Unsubscribe to
 * remove it. Derived classes push data through OnMessageReceived, ErrorOccurred and
 * NotifyCompleted. ForceUnsubscribeAll empties the map before telling each former observer it has
 * completed.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Foundation.Annotations;
using NLog;

namespace Foundation.NotificationChannel
{
    public abstract class ObservableBase<TMessage> : IObservable<TMessage>
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        protected ObservableBase()
        {
            Observers = new ConcurrentDictionary<IObserver<TMessage>, Lazy<Subscription>>();
        }

        /// <summary>
        /// Lazy values make GetOrAdd yield one Subscription per observer even when concurrent calls
        /// run the factory more than once, since only the stored Lazy's value is ever read.
        /// </summary>
        protected ConcurrentDictionary<IObserver<TMessage>, Lazy<Subscription>> Observers { get; }

        public virtual IDisposable Subscribe(IObserver<TMessage> observer)
        {
            Check.NotNull(observer, nameof(observer));

            Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1}", nameof(Subscribe), typeof(TMessage).Name);

            // Subscribing an observer already present returns its existing subscription and adds
            // no second entry, so it still gets each message once.
            return Observers.GetOrAdd(observer, SubscriptionFactory).Value;
        }

        protected virtual void Unsubscribe(IObserver<TMessage> observer)
        {
            Check.NotNull(observer, nameof(observer));

            Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1}", nameof(Unsubscribe), typeof(TMessage).Name);
            // Removing an observer that is not in the map does nothing, so disposing a
            // subscription a second time has no further effect.
            Observers.TryRemove(observer, out _);
        }

        protected virtual void OnMessageReceived(TMessage message)
        {
            // Enumerating a ConcurrentDictionary does not throw when observers subscribe or
            // unsubscribe during the loop; such changes may or may not be seen by this pass.
            foreach (var observer in Observers)
            {
                NotifyObserver(observer.Key, message);
            }
        }

        protected virtual void NotifyObserver(IObserver<TMessage> observer, TMessage message)
        {
            observer = Check.NotNull(observer, nameof(observer));

            try
            {
                observer.OnNext(message);
            }
            catch (Exception exception)
            {
                // After logging, every current observer gets OnError, including the one that
                // threw, and the rethrow then ends the OnMessageReceived loop, so observers not
                // yet reached miss this message.
                Logger.Error(exception, CultureInfo.InvariantCulture, "{0}", nameof(NotifyObserver));
                ErrorOccurred(exception);
                throw;
            }
        }

        protected void ForceUnsubscribeAll()
        {
            // Taking a snapshot lets the map be cleared first, so a subscription made during the
            // callbacks below lands in the emptied map and stays there.
            var observers = Observers.ToArray();
            Observers.Clear();
            
            foreach (var observer in observers)
            {
                // Disposing calls Unsubscribe on an observer that was already removed, which only
                // logs and finds nothing to remove; done before OnCompleted, so it cannot remove a
                // subscription the observer makes anew there.
                observer.Value.Value.Dispose();
                observer.Key.OnCompleted();
            }
        }

        protected void ErrorOccurred(Exception exception)
        {
            foreach (var observer in Observers)
            {
                observer.Key.OnError(exception);
            }
        }

        protected void NotifyCompleted()
        {
            foreach (var observer in Observers)
            {
                observer.Key.OnCompleted();
            }
        }

        private Lazy<Subscription> SubscriptionFactory(IObserver<TMessage> observer)
        {
            // The subscription captures the virtual Unsubscribe, so a derived override is what
            // runs when it is disposed.
            return new Lazy<Subscription>(() => new Subscription(observer, Unsubscribe));
        }

        /// <summary>
        /// Holds no state beyond the observer and callback, and each Dispose invokes the callback
        /// again.
        /// </summary>
        protected sealed class Subscription : IDisposable
        {
            private readonly IObserver<TMessage> _observer;
            private readonly Action<IObserver<TMessage>> _onUnsubscribe;

            public Subscription(IObserver<TMessage> observer, Action<IObserver<TMessage>> onUnsubscribe)
            {
                _observer = Check.NotNull(observer, nameof(observer));
                _onUnsubscribe = Check.NotNull(onUnsubscribe, nameof(onUnsubscribe));
            }

            public void Dispose()
            {
                _onUnsubscribe(_observer);
            }
        }
    }
}
