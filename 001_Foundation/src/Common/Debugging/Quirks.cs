// Quirks are overrides for debugging and testing, such as an address the code would otherwise
// take from a constant. Their one store is a JSON file: the file named by the environment variable
// QUIRKS_FILE, else "quirks.json" in the program's base directory. No file means no quirks.
// The file holds one JSON object; an object inside it is a section, so
//     { "ext-proc": { "hydra": { "dbg": true, "log": { "file": "C:\\hydra.log" } } } }
// gives Quirks.Instance["ext-proc"]["hydra"].Get<Bool>("dbg").Value == true. The file is read again
// whenever its size or time of last write changes, so a value written while the program runs is
// seen at its next read.
using System;
using System.IO;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Common.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.Common.Debugging
{
    public static class Quirks
    {
        public const string FileVariable = "QUIRKS_FILE";

        public static QuirkContainer Instance { get; } = new QuirkContainer(new QuirkFile(), new string[0]);
    }

    /// <summary>
    /// A section of the quirks; indexing gives a section inside it.
    /// </summary>
    public sealed class QuirkContainer
    {
        private readonly QuirkFile _file;
        private readonly string[] _path;

        internal QuirkContainer(QuirkFile file, string[] path)
        {
            _file = file;
            _path = path;
        }

        public QuirkContainer this[[NotNull] string section] => new QuirkContainer(_file, _path.Concat(new[] {Check.NotEmpty(section, nameof(section))}).ToArray());

        /// <summary>
        /// A provider whose Value is read from the store at each access: default(T), null for a
        /// class such as Bool, Integer or string, while the key is unset or its value does not
        /// convert to T.
        /// </summary>
        public IValueProvider<T> Get<T>([NotNull] string key)
        {
            return new QuirkValueProvider<T>(_file, _path, Check.NotEmpty(key, nameof(key)));
        }

        public override string ToString() => string.Join("/", _path);

        private sealed class QuirkValueProvider<T> : IValueProvider<T>
        {
            private readonly QuirkFile _file;
            private readonly string[] _path;
            private readonly string _key;

            public QuirkValueProvider(QuirkFile file, string[] path, string key)
            {
                _file = file;
                _path = path;
                _key = key;
            }

            public T Value => _file.Read<T>(_path, _key);
        }
    }

    internal sealed class QuirkFile
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(JsonSettings.Create());

        private readonly object _sync = new object();
        private string _loadedPath;
        private DateTime _loadedWriteTime;
        private long _loadedLength;
        private JObject _root;

        public T Read<T>(string[] path, string key)
        {
            JToken token = Load();
            foreach (var section in path.Concat(new[] {key}))
            {
                token = (token as JObject)?[section];
            }

            if (token == null || token.Type == JTokenType.Null)
            {
                return default(T);
            }

            try
            {
                return token.ToObject<T>(Serializer);
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException || ex is InvalidCastException)
            {
                Logger.Warn(ex, "Quirk '{0}/{1}' does not convert to {2}.", string.Join("/", path), key, typeof(T));
                return default(T);
            }
        }

        private JObject Load()
        {
            var path = Environment.GetEnvironmentVariable(Quirks.FileVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quirks.json");
            }

            var file = new FileInfo(path);
            lock (_sync)
            {
                var exists = file.Exists;
                var writeTime = exists ? file.LastWriteTimeUtc : DateTime.MinValue;
                var length = exists ? file.Length : -1;
                if (path == _loadedPath && writeTime == _loadedWriteTime && length == _loadedLength)
                {
                    return _root;
                }

                _root = exists ? Parse(path) : null;
                _loadedPath = path;
                _loadedWriteTime = writeTime;
                _loadedLength = length;
                return _root;
            }
        }

        private static JObject Parse(string path)
        {
            try
            {
                return JToken.Parse(File.ReadAllText(path)) as JObject;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Logger.Warn(ex, "Quirks file '{0}' is unreadable; no quirks apply.", path);
                return null;
            }
        }
    }
}
