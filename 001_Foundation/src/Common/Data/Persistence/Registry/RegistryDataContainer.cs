using System;
using System.Globalization;
using System.IO;
using System.Security;
using Foundation.Annotations;
using Foundation.Common.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Foundation.Common.Data.Persistence.Registry
{
    public interface IRegistryDataContainer : IDataContainer, IDisposable
    {
    }

    public interface IRegistryDataContainerFactory
    {
        /// <summary>Opens the key at that path under the factory's root, creating it if missing.</summary>
        IRegistryDataContainer Open(string path);
    }

    /// <summary>
    /// Containers in the registry, under HKEY_LOCAL_MACHINE. Under Mono the registry is kept in
    /// files, which MONO_REGISTRY_PATH moves.
    /// </summary>
    public sealed class RegistryDataContainerFactory : IRegistryDataContainerFactory
    {
        public IRegistryDataContainer Open(string path)
        {
            Check.NotEmpty(path, nameof(path));

            return new RegistryDataContainer(global::Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree));
        }
    }

    /// <summary>
    /// A registry key: a container inside it is a subkey, a value is a registry value. TryWrite
    /// keeps text as REG_SZ, int, bool and enums as REG_DWORD, long as REG_QWORD, bytes as
    /// REG_BINARY and text lists as REG_MULTI_SZ; TryWriteAny keeps JSON text as REG_SZ.
    /// </summary>
    public sealed class RegistryDataContainer : IRegistryDataContainer
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private static readonly JsonSerializerSettings SerializerSettings = JsonSettings.Create();

        private readonly RegistryKey _key;

        /// <summary>Takes ownership of the key, which must be writable.</summary>
        public RegistryDataContainer([NotNull] RegistryKey key)
        {
            _key = Check.NotNull(key, nameof(key));
        }

        public override string ToString() => _key.Name;

        public IDataContainer Open(string name)
        {
            Check.NotNull(name, nameof(name));

            return new RegistryDataContainer(_key.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree));
        }

        public bool TryOpen(string name, out IDataContainer container)
        {
            try
            {
                container = Open(name);
                return true;
            }
            catch (Exception ex) when (IsStoreFailure(ex))
            {
                Logger.Warn(ex, "Cannot open '{0}' in {1}.", name, this);
                container = null;
                return false;
            }
        }

        public bool TryRead(string key, Type type, out object value)
        {
            Check.NotNull(key, nameof(key));
            Check.NotNull(type, nameof(type));

            value = null;
            object stored;
            try
            {
                stored = _key.GetValue(key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception ex) when (IsStoreFailure(ex))
            {
                Logger.Warn(ex, "Cannot read '{0}' in {1}.", key, this);
                return false;
            }

            if (stored == null)
            {
                return false;
            }

            if (type.IsInstanceOfType(stored))
            {
                value = stored;
                return true;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (!(stored is IConvertible) || !(target.IsPrimitive || target.IsEnum || target == typeof(string) || target == typeof(decimal)))
            {
                return false;
            }

            try
            {
                value = target.IsEnum ? Enum.ToObject(target, stored) : Convert.ChangeType(stored, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }

        public bool TryWrite(string key, object value)
        {
            Check.NotNull(key, nameof(key));
            Check.NotNull(value, nameof(value));

            object stored;
            RegistryValueKind kind;
            switch (value)
            {
                case string text:
                    (stored, kind) = (text, RegistryValueKind.String);
                    break;
                case byte[] bytes:
                    (stored, kind) = (bytes, RegistryValueKind.Binary);
                    break;
                case string[] texts:
                    (stored, kind) = (texts, RegistryValueKind.MultiString);
                    break;
                case bool flag:
                    (stored, kind) = (flag ? 1 : 0, RegistryValueKind.DWord);
                    break;
                case long number:
                    (stored, kind) = (number, RegistryValueKind.QWord);
                    break;
                case int _:
                case Enum _:
                    (stored, kind) = (Convert.ToInt32(value, CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                    break;
                default:
                    return false;
            }

            return TrySetValue(key, stored, kind);
        }

        public bool TryReadAny<T>(string key, out T value)
        {
            value = default(T);
            if (!TryRead(key, typeof(string), out var stored))
            {
                return false;
            }

            try
            {
                value = JsonConvert.DeserializeObject<T>((string) stored, SerializerSettings);
                return true;
            }
            catch (JsonException ex)
            {
                Logger.Warn(ex, "'{0}' in {1} is not a {2}.", key, this, typeof(T));
                return false;
            }
        }

        public bool TryWriteAny<T>(string key, T value)
        {
            Check.NotNull(key, nameof(key));

            string json;
            try
            {
                json = JsonConvert.SerializeObject(value, SerializerSettings);
            }
            catch (JsonException ex)
            {
                Logger.Warn(ex, "Cannot serialize '{0}' for {1}.", key, this);
                return false;
            }

            return TrySetValue(key, json, RegistryValueKind.String);
        }

        public void Dispose()
        {
            _key.Dispose();
        }

        private bool TrySetValue(string key, object value, RegistryValueKind kind)
        {
            try
            {
                _key.SetValue(key, value, kind);
                // Reaches the store at once: Mono writes a changed key to its file only some
                // seconds later or on close, which a process ended right after the write misses.
                _key.Flush();
                return true;
            }
            catch (Exception ex) when (IsStoreFailure(ex))
            {
                Logger.Warn(ex, "Cannot write '{0}' in {1}.", key, this);
                return false;
            }
        }

        private static bool IsStoreFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException || ex is ObjectDisposedException;
        }
    }
}
