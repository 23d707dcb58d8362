/*
 * Adapts three delegates into an observer that subscribes itself to the given observable when
 * constructed. It forwards each OnNext, OnError and OnCompleted call to the matching delegate, and
 * disposing it disposes that subscription.
 */
using System;
using Foundation.Annotations;

namespace Foundation.NotificationChannel
{
    internal class UnderlyingObserver<T> : IObserver<T>, IDisposable
    {
        private readonly Action<T> _onNext;
        private readonly Action<Exception> _onError;
        private readonly Action _onCompleted;
        private readonly IDisposable _subscription;

        public UnderlyingObserver(IObservable<T> observable, Action<T> onNext, Action<Exception> onError,
            Action onCompleted)
        {
            Check.NotNull(observable, nameof(observable));
            _onNext = Check.NotNull(onNext, nameof(onNext));
            _onError = Check.NotNull(onError, nameof(onError));
            _onCompleted = Check.NotNull(onCompleted, nameof(onCompleted));
            
            // Subscribing only after every delegate is stored means any callback raised during
            // Subscribe already finds its handler; the observable itself is not kept.
            _subscription = observable.Subscribe(this);
        }

        public void Dispose()
        {
            // The null check covers an observable whose Subscribe returned null.
            _subscription?.Dispose();
        }

        public void OnNext(T value)
        {
            _onNext(value);
        }

        public void OnError(Exception error)
        {
            _onError(error);
        }

        public void OnCompleted()
        {
            _onCompleted();
        }
    }
}
