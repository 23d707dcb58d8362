namespace Foundation.Tracking
{
    using System.Collections.Generic;

    /// <summary>An event's name and properties, as tracked or stored until it can be.</summary>
    public sealed class TrackMetadata
    {
        public TrackMetadata(string name, IDictionary<string, object> properties)
        {
            Name = name;
            Properties = properties ?? new Dictionary<string, object>();
        }

        public string Name { get; }

        public IDictionary<string, object> Properties { get; }

        public void Deconstruct(out string name, out IDictionary<string, object> properties)
        {
            name = Name;
            properties = Properties;
        }
    }
}

namespace Foundation.Common.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Foundation.Sdk;
    using Foundation.Tracking;
    using Newtonsoft.Json;

    public static class ExceptionInfoExtensions
    {
        /// <summary>The app-error event of an exception: its message, stack and the previewers' details.</summary>
        public static TrackMetadata CreateAppError(ExceptionInfo exceptionInfo) => Calnoren.Tracking.WellKnownEvent.BuildAppError(exceptionInfo);
    }

    /// <summary>The file events wait in until they can be tracked: one JSON line an event.</summary>
    internal static class TransientStorage
    {
        public static string GetPath(IPathCatalog pathCatalog) => Path.Combine(pathCatalog.ApplicationCommonDataPath, "TransientStorage", "events.jsonl");
    }

    /// <summary>Appends events to the transient storage.</summary>
    public sealed class TransientStorageWriter
    {
        private readonly string _path;
        private readonly object _sync = new object();

        public TransientStorageWriter(IPathCatalog pathCatalog)
        {
            _path = TransientStorage.GetPath(pathCatalog);
        }

        public void Append(TrackMetadata metadata)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, JsonConvert.SerializeObject(metadata) + Environment.NewLine, Encoding.UTF8);
            }
        }
    }

    /// <summary>Hands the stored events to the consumer once, then empties the storage.</summary>
    public sealed class TransientStorageReader : IDisposable
    {
        private readonly Action<IEnumerable<TrackMetadata>> _consumer;
        private readonly string _path;

        public TransientStorageReader(Action<IEnumerable<TrackMetadata>> consumer, IPathCatalog pathCatalog)
        {
            _consumer = consumer;
            _path = TransientStorage.GetPath(pathCatalog);
        }

        public Task BeginConsume()
        {
            return Task.Run(() =>
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                var items = File.ReadAllLines(_path, Encoding.UTF8)
                                .Where(x => x.Length != 0)
                                .Select(x => JsonConvert.DeserializeObject<TrackMetadata>(x))
                                .ToList();
                File.Delete(_path);
                _consumer(items);
            });
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The paths of the service before its composition exists: the service's own catalog's.</summary>
    public sealed class BootPathCatalog : IPathCatalog
    {
        private readonly IPathCatalog _paths = new Calnoren.Service.VPN.Helper.PathCatalogImpl();

        public string ApplicationCommonDataPath => _paths.ApplicationCommonDataPath;

        public string WriteRootCommonDataPath => _paths.WriteRootCommonDataPath;
    }
}

namespace Calnoren.Tracking
{
    using System.Collections.Generic;
    using System.Linq;
    using Foundation.Common.Diagnostics;
    using Foundation.Tracking;

    public static class WellKnownEvent
    {
        public const string AppError = "app_error";

        public static TrackMetadata BuildAppError(ExceptionInfo exceptionInfo)
        {
            var properties = exceptionInfo.Details.ToDictionary(x => x.Key, x => x.Value);
            properties["message"] = exceptionInfo.Message;
            properties["stack"] = exceptionInfo.StackTrace;
            return new TrackMetadata(AppError, properties);
        }
    }
}
