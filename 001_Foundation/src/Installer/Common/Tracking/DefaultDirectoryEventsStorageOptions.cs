/*
 * Each instance stores events under its own random name in the temp folder and turns event raising
 * on.
 */
using System.IO;

namespace Foundation.Installer.Common.Tracking
{
    public sealed class DefaultDirectoryEventsStorageOptions : IDirectoryEventsStorageOptions
    {
        public string EventsPath { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public bool RaiseEvents { get; } = true;
    }
}
