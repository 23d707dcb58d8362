/*
 * Builds IDisposable objects whose Dispose runs a supplied callback, disposes a set of other
 * disposables, or does nothing. The Create overloads check their arguments and wrap them in
 * private nested classes; the generic ones store the callback's arguments at creation so that
 * Dispose can pass them later. The CreateFactory overloads return delegates that, on each call,
 * run an optional set-up step and then hand back a new wrapper. None of the wrappers records that
 * it was disposed, so every Dispose call runs its callbacks again.
 */
namespace Foundation.Common {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Extensions;
    using Annotations;

    public static class Disposable {
        /// <summary>
        /// One shared instance, also returned by CreateEmpty and by the zero-item Create path.
        /// </summary>
        public static IDisposable Empty { get; } = new DisposableEmpty();

        /// <summary>
        /// A null item fails the pattern test and gives false. For a struct T the test boxes the
        /// value, so Dispose runs on a boxed copy.
        /// </summary>
        public static bool TryDispose<T>(T item) {
            if(item is IDisposable disposable) {
                disposable.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwards a null initializer factory to the overload below, which applies Check.NotNull
        /// to finalizerFactory.
        /// </summary>
        public static Func<IDisposable> CreateFactory(Func<Action>? finalizerFactory) {
            return CreateFactory(null, finalizerFactory);
        }

        public static Func<IDisposable> CreateFactory(Func<Action>? initializerFactory, [NotNull] Func<Action> finalizerFactory) {
            Check.NotNull(finalizerFactory, nameof(finalizerFactory));

            // On every call, initializerFactory is invoked to get an Action, which is then run;
            // only after that is finalizerFactory invoked for this wrapper's finalizer. If the
            // set-up step throws, no finalizer is created and nothing is returned.
            return () => {
                initializerFactory?.Invoke()?.Invoke();

                // A null finalizer from finalizerFactory is accepted, and the wrapper's Dispose
                // then does nothing.
                return new ActionBasedDisposable(finalizerFactory());
            };
        }

        public static Func<IDisposable> CreateFactory(Action? initializer, [NotNull] Action finalizer) {
            Check.NotNull(finalizer, nameof(finalizer));

            // Unlike the factory-of-actions overload, the same initializer and finalizer instances
            // are used on every call.
            return () => {
                initializer?.Invoke();

                return new ActionBasedDisposable(finalizer);
            };
        }

        public static IDisposable Create(Action finalizer) {
            Check.NotNull(finalizer, nameof(finalizer));

            return new ActionBasedDisposable(finalizer);
        }

        /// <summary>
        /// arg1 is stored when Create runs, so Dispose passes that value, or that reference, and
        /// not whatever a variable holds later.
        /// </summary>
        public static IDisposable Create<T1>(Action<T1> finalizer, T1 arg1) {
            Check.NotNull(finalizer, nameof(finalizer));

            return new ActionBasedDisposable<T1>(finalizer, arg1);
        }

        public static IDisposable Create<T1, T2>(Action<T1, T2> finalizer, T1 arg1, T2 arg2) {
            Check.NotNull(finalizer, nameof(finalizer));

            return new ActionBasedDisposable<T1, T2>(finalizer, arg1, arg2);
        }

        public static IDisposable Create<T1, T2, T3>(Action<T1, T2, T3> finalizer, T1 arg1, T2 arg2, T3 arg3) {
            Check.NotNull(finalizer, nameof(finalizer));

            return new ActionBasedDisposable<T1, T2, T3>(finalizer, arg1, arg2, arg3);
        }

        /// <summary>
        /// Arrays implement ICollection&lt;T&gt;, so the Count-based shortcuts apply. With two or
        /// more items the array itself is kept, so later changes to its elements affect what
        /// Dispose touches.
        /// </summary>
        public static IDisposable Create(params IDisposable[] disposables) {
            Check.NotNull(disposables, nameof(disposables));

            return Create((ICollection<IDisposable>)disposables);
        }

        /// <summary>
        /// With two or more items the collection is kept by reference, not copied.
        /// </summary>
        public static IDisposable Create(ICollection<IDisposable> disposables) {
            Check.NotNull(disposables, nameof(disposables));

            // Zero items return the shared Empty. The single item's Dispose is bound now, when
            // Create is called; a single null item is skipped, as the many-item path skips it.
            return disposables.Count switch {
                0 => Empty,
                1 => disposables.First() is { } single ? new ActionBasedDisposable(single.Dispose) : Empty,
                _ => new MultiCastDisposable(disposables)
            };
        }

        public static IDisposable Create(IEnumerable<IDisposable> disposables) {
            Check.NotNull(disposables, nameof(disposables));

            // Sequences that are not collections skip the zero- and one-item shortcuts and always
            // get a MultiCastDisposable.
            return disposables is ICollection<IDisposable> items ? Create(items) : new MultiCastDisposable(disposables);
        }

        public static IDisposable ToDisposable(this IEnumerable<IDisposable> disposables) {
            return Create(disposables);
        }

        public static IDisposable CreateEmpty() {
            return Empty;
        }

        private sealed class DisposableEmpty : IDisposable {
            public void Dispose() { /* ignored */ }
        }

        /// <summary>
        /// Accepts a null finalizer, in which case Dispose does nothing.
        /// </summary>
        private sealed class ActionBasedDisposable : IDisposable {
            public ActionBasedDisposable(Action? finalizer) {
                Finalizer = finalizer;
            }

            private Action? Finalizer { get; }

            public void Dispose() {
                Finalizer?.Invoke();
            }
        }

        private sealed class MultiCastDisposable :  IDisposable {
            public MultiCastDisposable([NotNull] IEnumerable<IDisposable> disposables) {
                // Collections are kept as they are; any other sequence goes through
                // ToReadOnlyCollection.
                Disposables = disposables as ICollection<IDisposable> ?? disposables.ToReadOnlyCollection();
            }

            private IEnumerable<IDisposable> Disposables { get; }

            /// <summary>
            /// Disposes the items in enumeration order and skips null entries; a throwing item does
            /// not stop the rest. All exceptions are gathered and thrown together afterwards: with
            /// three items where the second throws, the first and third are still disposed and the
            /// AggregateException holds one inner exception.
            /// </summary>
            public void Dispose() {
                var exceptionList = new List<Exception>();

                foreach(var disposable in Disposables) {
                    try {
                        disposable?.Dispose();
                    }
                    catch(Exception ex) {
                        exceptionList.Add(ex);
                    }
                }

                if(exceptionList.Count > 0) {
                    throw new AggregateException(exceptionList);
                }
            }
        }

        private sealed class ActionBasedDisposable<T1> : IDisposable {
            public ActionBasedDisposable(Action<T1> action, T1 arg1) {
                Action = action;
                Arg1 = arg1;
            }

            private Action<T1> Action { get; }
            private T1 Arg1 { get; }

            public void Dispose() {
                Action?.Invoke(Arg1);
            }
        }

        private sealed class ActionBasedDisposable<T1, T2> : IDisposable {
            public ActionBasedDisposable(Action<T1, T2> action, T1 arg1, T2 arg2) {
                Action = action;
                Arg1 = arg1;
                Arg2 = arg2;
            }

            private Action<T1, T2> Action { get; }
            private T1 Arg1 { get; }
            private T2 Arg2 { get; }

            public void Dispose() {
                Action?.Invoke(Arg1, Arg2);
            }
        }

        private sealed class ActionBasedDisposable<T1, T2, T3> : IDisposable {
            public ActionBasedDisposable(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3) {
                Action = action;
                Arg1 = arg1;
                Arg2 = arg2;
                Arg3 = arg3;
            }

            private Action<T1, T2, T3> Action { get; }
            private T1 Arg1 { get; }
            private T2 Arg2 { get; }
            private T3 Arg3 { get; }

            public void Dispose() {
                Action?.Invoke(Arg1, Arg2, Arg3);
            }
        }
    }
}
