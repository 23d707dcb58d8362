/*
 * Writes each tracked event to the base Logger as a readable text block instead of queuing an
 * operation. Track runs the name and payload through the base class's Prepare and logs the
 * resulting dictionary. Track never calls CreateOperation itself, and calling it throws
 * NotSupportedException. The block is framed by separator lines, headed by the event name, and
 * lists the event, action, ts and a flattened payload.
 */
using Foundation.Installer.Common.OperationQueue;
using Foundation.Installer.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Foundation.Installer.Common.Tracking
{
    public sealed class LoggingEventTracker : BaseEventTracker
    {
        public LoggingEventTracker(
            IGlobalPropertiesService globalPropertiesService,
            IOperationQueue operationQueue,
            ILogger logger)
            : base(globalPropertiesService, operationQueue, logger)
        {
        }

        public override void Track(
            string eventName,
            IReadOnlyDictionary<string, object> payload = null)
        {
            var data = Prepare(eventName, payload);
            LogEvent(data);
        }

        protected override IOperation CreateOperation(string eventName, string data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Flattens nested dictionaries into dotted keys, sorted at each level. For example, a
        /// payload {b:1, a:{c:2}} yields "payload.a.c: 2" and then "payload.b: 1". Only
        /// IDictionary&lt;string, object&gt; values recurse, and any other value is printed with
        /// its string form.
        /// </summary>
        private static StringBuilder AppendLineNestedData(
            StringBuilder builder, string prefix,
            string key, object value)
        {
            if (value is IDictionary<string, object> dictionary)
            {
                prefix = prefix + key + ".";
                foreach (var pair in dictionary.OrderBy(x => x.Key))
                {
                    AppendLineNestedData(builder, prefix, pair.Key, pair.Value);
                }
            }
            else
            {
                builder.AppendLine($"{prefix}{key}: {value}");
            }

            return builder;
        }

        private void LogEvent(
            IReadOnlyDictionary<string, object> data)
        {
            // Nothing is logged when the prepared data is null or empty.
            if (data == null || data.Count == 0)
            {
                return;
            }

            var builder = new StringBuilder("===================================================", 2056).AppendLine();

            var eventName = string.Empty;

            if (data.TryGetValue("event", out var e))
            {
                eventName = e?.ToString() ?? string.Empty;
                builder.AppendLine("event" + ": " + eventName);
            }

            // When both event and action are present, the header shows the action, because it is
            // read second and overwrites eventName.
            if (data.TryGetValue("action", out var action))
            {
                eventName = action?.ToString() ?? string.Empty;
                builder.AppendLine($"action: {action}");
            }

            if (data.TryGetValue("ts", out var ts))
            {
                builder.AppendLine($"ts: {ts}");
            }

            if (data.TryGetValue("payload", out var payload))
            {
                AppendLineNestedData(builder, string.Empty, "payload", payload);
            }

            // The header is inserted at the front after the body is built, because the name is
            // known only once event and action have been read.
            builder.Insert(0, $"Event {eventName}{Environment.NewLine}");
            builder.AppendLine("===================================================");
            Logger.Log(builder.ToString());
        }
    }
}
