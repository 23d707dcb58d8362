/*
 * Carries the name and payload of a created event. The constructor rejects a null, empty or
 * whitespace-only name with ArgumentException, while any payload, null included, is stored as
 * given.
 */
using System;
using System.Collections.Generic;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Arguments of the event <see cref="DirectoryEventsStorage.EventCreated"/>.
    /// </summary>
    public sealed class EventCreatedEventArgs : EventArgs
    {
        public EventCreatedEventArgs(string name, IDictionary<string, object> payload)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Please specify valid event name.");
            }

            Name = name;
            Payload = payload;
        }

        /// <summary>
        /// Gets event name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Holds the same dictionary reference passed to the constructor, so later changes made
        /// through that reference are visible here.
        /// </summary>
        public IDictionary<string, object> Payload { get; }
    }
}
