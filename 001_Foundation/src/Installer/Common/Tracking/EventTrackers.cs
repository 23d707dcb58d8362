using Foundation.Annotations;
using Foundation.Common;
using Foundation.Installer.Common.Logging;
using Foundation.Installer.Common.OperationQueue;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Turns an event into its record (name, time, payload with the global properties) and, unless
    /// a subclass tracks it otherwise, queues an operation that sends the record as JSON.
    /// </summary>
    public abstract class BaseEventTracker : IEventTracker
    {
        private readonly IGlobalPropertiesService _globalPropertiesService;
        private readonly IOperationQueue _operationQueue;

        protected BaseEventTracker(IGlobalPropertiesService globalPropertiesService, IOperationQueue operationQueue, ILogger logger)
        {
            _globalPropertiesService = Check.NotNull(globalPropertiesService, nameof(globalPropertiesService));
            _operationQueue = Check.NotNull(operationQueue, nameof(operationQueue));
            Logger = Check.NotNull(logger, nameof(logger));
        }

        protected ILogger Logger { get; }

        public virtual void Track(string eventName, IReadOnlyDictionary<string, object> payload = null)
        {
            var data = JsonConvert.SerializeObject(Prepare(eventName, payload));
            _operationQueue.Enqueue(CreateOperation(eventName, data));
        }

        protected IReadOnlyDictionary<string, object> Prepare(string eventName, IReadOnlyDictionary<string, object> payload)
        {
            Check.NotEmpty(eventName, nameof(eventName));
            return new Dictionary<string, object>
            {
                ["event"] = eventName,
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["payload"] = payload.UpdateProperties(_globalPropertiesService),
            };
        }

        protected abstract IOperation CreateOperation(string eventName, string data);
    }

    public sealed class ConditionalEventTrackerDecorator : IEventTracker
    {
        private readonly IEventTracker _decoratee;
        private readonly ICondition _condition;

        public ConditionalEventTrackerDecorator(IEventTracker decoratee, ICondition condition)
        {
            _decoratee = Check.NotNull(decoratee, nameof(decoratee));
            _condition = Check.NotNull(condition, nameof(condition));
        }

        public void Track(string eventName, IReadOnlyDictionary<string, object> payload = null)
        {
            if (_condition.IsSatisfied())
            {
                _decoratee.Track(eventName, payload);
            }
        }
    }

    /// <summary>
    /// Tracks each event with every tracker it holds; composing gives a new composite.
    /// </summary>
    public sealed class CompositeEventTracker : IEventTracker
    {
        private readonly IEventTracker[] _trackers;

        public CompositeEventTracker(params IEventTracker[] trackers)
        {
            _trackers = Check.HasNoNulls(trackers, nameof(trackers)).ToArray();
        }

        public IEventTracker Compose(IEventTracker tracker) => Compose(new[] { tracker });

        public IEventTracker Compose(IEnumerable<IEventTracker> trackers) => new CompositeEventTracker(_trackers.Concat(Check.NotNull(trackers, nameof(trackers))).ToArray());

        public void Track(string eventName, IReadOnlyDictionary<string, object> payload = null)
        {
            foreach (var tracker in _trackers)
            {
                tracker.Track(eventName, payload);
            }
        }
    }

    /// <summary>
    /// Keeps each pushed event as a JSON file of its own in the events folder.
    /// </summary>
    public sealed class DirectoryEventsStorage : IEventsStorage
    {
        private readonly IDirectoryEventsStorageOptions _options;
        private readonly ILogger _logger;

        public DirectoryEventsStorage(IDirectoryEventsStorageOptions options, ILogger logger)
        {
            _options = Check.NotNull(options, nameof(options));
            _logger = Check.NotNull(logger, nameof(logger));
            System.IO.Directory.CreateDirectory(Check.NotEmpty(options.EventsPath, "options.EventsPath"));
        }

        public event EventHandler<EventCreatedEventArgs> EventCreated;

        public void Push(string eventName, IDictionary<string, object> payload = null)
        {
            var args = new EventCreatedEventArgs(eventName, payload);
            var path = System.IO.Path.Combine(_options.EventsPath, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json");
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(new { @event = eventName, payload }));
            _logger.Log("Event '{0}' stored in '{1}'", eventName, path);
            if (_options.RaiseEvents)
            {
                EventCreated?.Invoke(this, args);
            }
        }
    }
}
