using Foundation.Annotations;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Provides mechanism for adding new properties to a payload available for all events.
    /// </summary>
    public sealed class GlobalPropertiesEventBuilder : IGlobalPropertiesService
    {
        private readonly ConcurrentDictionary<string, object>
            _globalProperties = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Adds a global property to a payload of an event.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">if <paramref name="key"/> is <c>null</c>.</exception>
        public void AddGlobalProperty(string key, object value)
        {
            Check.NotEmpty(key, nameof(key));
            // A later value for the same key replaces the earlier one.
            _globalProperties.AddOrUpdate(key, value, (_, __) => value);
        }

        /// <summary>Adds each of the properties as a global property.</summary>
        public void AddGlobalProperties([NotNull] IReadOnlyDictionary<string, object> properties)
        {
            foreach (var property in Check.NotNull(properties, nameof(properties)))
            {
                AddGlobalProperty(property.Key, property.Value);
            }
        }

        public IReadOnlyDictionary<string, object> UpdateProperties(IReadOnlyDictionary<string, object> payload)
        {
            IDictionary<string, object> result = new Dictionary<string, object>();
            if (payload != null)
            {
                foreach (var pair in payload)
                {
                    // Duplicate keys cannot occur here because the source is itself a dictionary.
                    result.Add(pair);
                }
            }

            // Payload keys take precedence; a global property fills in only keys the event does
            // not already have.
            foreach (var globalProp in _globalProperties)
            {
                if (!result.ContainsKey(globalProp.Key))
                {
                    result[globalProp.Key] = globalProp.Value;
                }
            }

            return new ReadOnlyDictionary<string, object>(result);
        }
    }
}
