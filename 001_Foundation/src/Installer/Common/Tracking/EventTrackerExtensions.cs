using Foundation.Annotations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Extends <see cref="IEventTracker"/> with extra functionality.
    /// </summary>
    [PublicAPI]
    public static class EventTrackerExtensions
    {
        /// <summary>
        /// Returns a new instance of <see cref="IEventTracker"/> which is
        /// decorator (e.g. adding extra functionality) for given instance <paramref name="decoratee"/>.
        /// Furthermore added <paramref name="condition"/> specifies if should call a base instance.
        /// </summary>
        /// <param name="condition">Condition for decoratee instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="decoratee"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="condition"/> is <c>null</c>.</exception>
        public static IEventTracker WithCondition(
            this IEventTracker decoratee, ICondition condition
        )
        {
            Check.NotNull(decoratee, nameof(decoratee));
            Check.NotNull(condition, nameof(condition));
            // Each call adds another wrapper layer, so chaining conditions combines them all.
            return new ConditionalEventTrackerDecorator(decoratee, condition);
        }

        /// <summary>
        /// <para>
        ///     Returns a new instance of <see cref="IEventTracker"/> which is
        ///     decorator (e.g. adding extra functionality) for given instance <paramref name="decoratee"/>.
        ///     Furthermore added condition specifies if should call a base instance.
        /// </para>
        /// </summary>
        /// <typeparam name="T">
        /// A condition that supposed to call <c>new</c> operator with no parameters.
        /// </typeparam>
        public static IEventTracker WithCondition<T>(this IEventTracker decoratee)
            where T : ICondition, new()
        {
            Check.NotNull(decoratee, nameof(decoratee));
            // A fresh condition instance is created for every call.
            return decoratee.WithCondition(new T());
        }

        /// <summary>
        /// Get's the advanced composite event tracker based on this one with
        /// new event tracker added to.
        /// </summary>
        /// <exception cref="ArgumentNullException">If any parameter is <c>null</c>.</exception>
        public static IEventTracker Compose(
            this IEventTracker tracker,
            IEventTracker compositee
        )
        {
            Check.NotNull(tracker, nameof(tracker));
            Check.NotNull(compositee, nameof(compositee));

            // An existing composite is extended in place of being nested; any other tracker
            // becomes the first of two members.
            return (tracker as CompositeEventTracker)
                    ?.Compose(compositee)
                ?? new CompositeEventTracker(
                    new[] { tracker, compositee });
        }

        /// <summary>
        /// Get's the advanced composite event tracker based on this one with
        /// new event trackers <paramref name="trackers"/> added to.
        /// </summary>
        /// <exception cref="ArgumentNullException">If any parameter is <c>null</c>.</exception>
        public static IEventTracker Compose(
            this IEventTracker tracker,
            IEnumerable<IEventTracker> trackers
        )
        {
            Check.NotNull(tracker, nameof(tracker));
            Check.NotNull(trackers, nameof(trackers));

            // A non-composite tracker is wrapped as the first member so it still runs before the
            // added ones.
            return (tracker as CompositeEventTracker)
                    ?.Compose(trackers)
                ?? new CompositeEventTracker(tracker).Compose(trackers);
        }

        /// <summary>
        /// Get's the advanced composite event tracker based on this one with
        /// new event trackers <paramref name="trackers"/> added to.
        /// </summary>
        /// <exception cref="ArgumentNullException">If any parameter is <c>null</c>.</exception>
        public static IEventTracker Compose(
            this IEventTracker tracker,
            params IEventTracker[] trackers
        )
        {
            Check.NotNull(tracker, nameof(tracker));
            Check.NotNull(trackers, nameof(trackers));

            return (tracker as CompositeEventTracker)
                    ?.Compose(trackers)
                ?? new CompositeEventTracker(tracker).Compose(trackers);
        }

        /// <summary>
        /// Invokes <see cref="IEventTracker.Track"/> with <paramref name="payload"/> converted to <see cref="IReadOnlyDictionary{TKey,TValue}"/>.
        /// </summary>
        public static void Track(
            this IEventTracker tracker,
            string eventName,
            IDictionary<string, object> payload = null
        )
        {
            Check.NotNull(tracker, nameof(tracker));
            // A null payload becomes an empty read-only wrapper, so implementations never receive
            // null from this overload. The wrapper reads the caller's dictionary directly, so
            // later edits to it show through.
            var readonlyDictionary = new ReadOnlyDictionary<string, object>(
                payload ?? new Dictionary<string, object>(0));
            tracker.Track(eventName, readonlyDictionary);
        }
    }
}
