using System;
using System.IO;
using Foundation.Annotations;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// A named notification between processes: NotifyAll raises it, and every handler registered
    /// under the same name, in this process or another, runs. Mono shares no named wait handle
    /// between processes, so the name is a file in the temporary folder: a handler watches it, and
    /// raising touches its write time. Handlers run on a thread-pool thread.
    /// </summary>
    public sealed class AppNotify : IDisposable
    {
        private readonly string _path;
        private FileSystemWatcher _watcher;

        public AppNotify([NotNull] string name)
        {
            _path = Path.Combine(Path.GetTempPath(), Check.NotNull(name, nameof(name)) + ".notify");
        }

        /// <summary>Runs the handlers registered under this name; with none, nothing happens.</summary>
        public void NotifyAll()
        {
            if (File.Exists(_path))
            {
                File.SetLastWriteTimeUtc(_path, DateTime.UtcNow);
            }
        }

        public void RegisterNotificationHandler([NotNull] Action handler)
        {
            Check.NotNull(handler, nameof(handler));

            File.Open(_path, FileMode.OpenOrCreate).Dispose();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path));
            _watcher.Changed += (sender, e) => handler();
            _watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }
}
