using Foundation.Annotations;
using Foundation.Installer.Common.Logging;
using System;

namespace Foundation.Installer.Common.Tracking
{
    /// <summary>
    /// Type for quick creating instance of <see cref="IEventsStorage"/>.
    /// </summary>
    [PublicAPI]
    public static class EventsStorageFactory
    {
        private sealed class DirectoryEventsStorageOptions : IDirectoryEventsStorageOptions
        {
            public DirectoryEventsStorageOptions(string eventsPath)
            {
                EventsPath = eventsPath;
                // Fixed to false, so storages built by this factory are not asked to raise events.
                RaiseEvents = false;
            }
            public string EventsPath { get; }
            public bool RaiseEvents { get; }
        }

        /// <summary>
        /// Creates instance of type <see cref="IEventsStorage"/>.
        /// </summary>
        /// <param name="eventsPath">
        /// Path where any events should be stored.
        /// If <see cref="String.Empty"/> or <c>null</c>, instance of <see cref="DummyEventsStorage"/>
        /// will be returned.
        /// </param>
        /// <param name="logger">Logger for diagnostic.</param>
        public static IEventsStorage Create(string eventsPath, ILogger logger)
        {
            // Whitespace-only paths are treated like null or empty, so no storage directory is
            // touched.
            if (String.IsNullOrWhiteSpace(eventsPath))
            {
                return new DummyEventsStorage();
            }

            // The logger is checked only here, so the do-nothing path accepts a null logger.
            Check.NotNull(logger, nameof(logger));
            logger.Log("Events path: '{0}'", eventsPath);
            try
            {
                // Any construction failure is logged and swallowed, so callers always get a usable
                // storage.
                return new DirectoryEventsStorage(new DirectoryEventsStorageOptions(eventsPath), logger);
            }
            catch (Exception e)
            {
                logger.Log("Failed to create events storage at '{0}'{1}{2}", eventsPath, Environment.NewLine, e);
            }

            return new DummyEventsStorage();
        }
    }
}
