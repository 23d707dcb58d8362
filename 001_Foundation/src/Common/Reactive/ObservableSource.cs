using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Common.Reactive
{
    /// <summary>
    /// An observable whose owner pushes values; each push reaches the observers subscribed at that
    /// moment.
    /// </summary>
    public sealed class ObservableSource<T> : IObservable<T>
    {
        private readonly object _sync = new object();
        private IObserver<T>[] _observers = new IObserver<T>[0];

        public IDisposable Subscribe(IObserver<T> observer)
        {
            Check.NotNull(observer, nameof(observer));
            lock (_sync)
            {
                _observers = _observers.Concat(new[] {observer}).ToArray();
            }

            return new Subscription(() =>
            {
                lock (_sync)
                {
                    _observers = _observers.Where(x => x != observer).ToArray();
                }
            });
        }

        /// <summary>
        /// Calls every observer's OnNext on the thread pool at once; the task ends when all have
        /// returned, faulted with what they threw.
        /// </summary>
        public Task ParallelPushAsync(T value)
        {
            return Task.WhenAll(Volatile.Read(ref _observers).Select(observer => Task.Run(() => observer.OnNext(value))));
        }

        private sealed class Subscription : IDisposable
        {
            private Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
            }
        }
    }

    public static class ObservableExtensions
    {
        /// <summary>The values of source that are TResult, as TResult.</summary>
        public static IObservable<TResult> OfType<TSource, TResult>(this IObservable<TSource> source)
        {
            Check.NotNull(source, nameof(source));
            return new OfTypeObservable<TSource, TResult>(source);
        }

        private sealed class OfTypeObservable<TSource, TResult> : IObservable<TResult>
        {
            private readonly IObservable<TSource> _source;

            public OfTypeObservable(IObservable<TSource> source)
            {
                _source = source;
            }

            public IDisposable Subscribe(IObserver<TResult> observer)
            {
                Check.NotNull(observer, nameof(observer));
                return _source.Subscribe(new Observer(observer));
            }

            private sealed class Observer : IObserver<TSource>
            {
                private readonly IObserver<TResult> _observer;

                public Observer(IObserver<TResult> observer)
                {
                    _observer = observer;
                }

                public void OnNext(TSource value)
                {
                    if (value is TResult result)
                    {
                        _observer.OnNext(result);
                    }
                }

                public void OnError(Exception error) => _observer.OnError(error);

                public void OnCompleted() => _observer.OnCompleted();
            }
        }
    }
}
