using System.Collections.Generic;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Provides dummy implementation of event tracker which doing nothing.
    /// </summary>
    public sealed class DummyEventTracker : IEventTracker
    {
        /// <summary>
        /// Ignores every call, including a null or empty payload, and never throws.
        /// </summary>
        public void Track(string eventName, IReadOnlyDictionary<string, object> payload = null)
        {
            // do nothing
        }
    }
}
