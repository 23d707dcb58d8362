using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Serialization;

namespace Foundation.Common.Data.Persistence
{
    /// <summary>The system and user stores of a program.</summary>
    public interface IDataContainerCatalog : IDisposable
    {
        IDataContainer SystemDataContainer { get; }

        IDataContainer UserDataContainer { get; }
    }

    /// <summary>What went wrong with a stored value.</summary>
    public enum Flaw
    {
        None,
        Missing,
        Failed
    }

    /// <summary>The outcome of a store operation.</summary>
    public sealed class DataOutcome
    {
        public DataOutcome(Flaw flaw)
        {
            Flaw = flaw;
        }

        public Flaw Flaw { get; }

        public Bool IsSuccess => Flaw == Flaw.None;

        /// <summary>The same outcome with the given flaw counted as no flaw.</summary>
        public DataOutcome Non(Flaw flaw) => Flaw == flaw ? new DataOutcome(Flaw.None) : this;

        /// <summary>Whether the outcome is a success.</summary>
        public bool Coalesce() => Flaw == Flaw.None;
    }

    /// <summary>A value read from a store, or the default given when it holds none.</summary>
    public sealed class DataValue<T>
    {
        public DataValue(T value, Flaw flaw)
        {
            Value = value;
            Flaw = flaw;
        }

        public T Value { get; }

        public Flaw Flaw { get; }
    }

    /// <summary>
    /// Typed values in a data container: strings, numbers, enums and Bool as the store's own kinds,
    /// other types as JSON; a secure value is encoded by <see cref="BitCodec"/> and protected for this
    /// machine; a data-contract value is stored as its data contract's XML.
    /// </summary>
    public static class DataContainerExtensions
    {
        public static Valuable<T> CreateValuable<T>([NotNull] this IDataContainer container, [NotNull] string key, T defaultValue, IEqualityComparer<T> comparer = null)
        {
            Check.NotNull(container, nameof(container));
            Check.NotEmpty(key, nameof(key));
            return new Valuable<T>(() => container.TryRead(key, out T value) ? value : defaultValue, x => TryWrite(container, key, x), comparer);
        }

        public static Valuable<T> CreateSecureValuable<T>([NotNull] this IDataContainer container, [NotNull] string key, T defaultValue)
        {
            Check.NotNull(container, nameof(container));
            Check.NotEmpty(key, nameof(key));
            return new Valuable<T>(() => container.TryRead(key, typeof(byte[]), out var stored) && TryUnprotect((byte[]) stored, out T value) ? value : defaultValue,
                                   x => container.TryWrite(key, ProtectedData.Protect(BitCodec.Encode(x), null, DataProtectionScope.LocalMachine)),
                                   null);
        }

        public static Valuable<T> CreateDataContractValuable<T>([NotNull] this IDataContainer container, [NotNull] string key, T defaultValue)
        {
            Check.NotNull(container, nameof(container));
            Check.NotEmpty(key, nameof(key));
            var codec = DataContractCodec.Create<T>();
            return new Valuable<T>(() => container.TryRead(key, typeof(string), out var stored) ? (T) codec.Decode(Convert.FromBase64String((string) stored)) : defaultValue,
                                   x => container.TryWrite(key, Convert.ToBase64String(codec.Encode(x))),
                                   null);
        }

        public static bool TryRead<T>([NotNull] this IDataContainer container, [NotNull] string key, out T value)
        {
            Check.NotNull(container, nameof(container));
            value = default(T);
            if (typeof(T) == typeof(Bool))
            {
                if (!container.TryRead(key, typeof(bool), out var flag))
                {
                    return false;
                }

                value = (T) (object) (Bool) (bool) flag;
                return true;
            }

            if (!IsStoreKind(typeof(T)))
            {
                return container.TryReadAny(key, out value);
            }

            if (!container.TryRead(key, typeof(T), out var stored))
            {
                return false;
            }

            value = (T) stored;
            return true;
        }

        public static bool TryWrite<T>([NotNull] this IDataContainer container, [NotNull] string key, T value)
        {
            Check.NotNull(container, nameof(container));
            if (value is Bool flag)
            {
                return container.TryWrite(key, (bool) flag);
            }

            return IsStoreKind(typeof(T)) && value != null ? container.TryWrite(key, (object) value) : container.TryWriteAny(key, value);
        }

        public static Task<DataValue<T>> ReadAsync<T>([NotNull] this IDataContainer container, [NotNull] string key, T defaultValue)
        {
            return Task.Run(() => container.TryRead(key, out T value) ? new DataValue<T>(value, Flaw.None) : new DataValue<T>(defaultValue, Flaw.Missing));
        }

        /// <summary>Writes the value unless the store already holds it.</summary>
        public static Task<DataOutcome> WriteIfChangedAsync<T>([NotNull] this IDataContainer container, [NotNull] string key, T value)
        {
            return Task.Run(() =>
            {
                if (container.TryRead(key, out T stored) && EqualityComparer<T>.Default.Equals(stored, value))
                {
                    return new DataOutcome(Flaw.None);
                }

                return new DataOutcome(TryWrite(container, key, value) ? Flaw.None : Flaw.Failed);
            });
        }

        private static bool IsStoreKind(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(byte[]) || type == typeof(string[]);
        }

        private static bool TryUnprotect<T>(byte[] stored, out T value)
        {
            try
            {
                value = BitCodec.Decode<T>(ProtectedData.Unprotect(stored, null, DataProtectionScope.LocalMachine));
                return true;
            }
            catch (CryptographicException)
            {
                value = default(T);
                return false;
            }
        }
    }
}
