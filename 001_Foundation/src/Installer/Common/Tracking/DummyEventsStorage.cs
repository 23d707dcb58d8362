/*
 * Implements the events storage as a no-op whose Push discards every event name and payload.
 */
using System.Collections.Generic;

namespace Foundation.Installer.Common.Tracking
{
    public sealed class DummyEventsStorage : IEventsStorage
    {
        public void Push(string eventName, IDictionary<string, object> payload = null)
        {
            // do nothing
        }
    }
}
