using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Foundation.Annotations;
using Newtonsoft.Json;

namespace Foundation.Common.Serialization
{
    /// <summary>Turns values of one type into bytes and back.</summary>
    public interface IBitCodec
    {
        Type Type { get; }

        byte[] Encode(object value);

        object Decode(byte[] bytes);
    }

    /// <summary>
    /// Encodes values to bytes with the codec registered for their type, and as UTF-8 JSON for a
    /// type with none.
    /// </summary>
    public static class BitCodec
    {
        private static readonly ConcurrentDictionary<Type, IBitCodec> Codecs = new ConcurrentDictionary<Type, IBitCodec>();
        private static readonly JsonSerializerSettings SerializerSettings = JsonSettings.Create();

        /// <summary>A later codec for the same type replaces the earlier one.</summary>
        public static void RegisterCodec([NotNull] IBitCodec codec)
        {
            Check.NotNull(codec, nameof(codec));
            Codecs[codec.Type] = codec;
        }

        public static byte[] Encode<T>(T value)
        {
            return Codecs.TryGetValue(typeof(T), out var codec)
                ? codec.Encode(value)
                : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, SerializerSettings));
        }

        public static T Decode<T>([NotNull] byte[] bytes)
        {
            Check.NotNull(bytes, nameof(bytes));
            return Codecs.TryGetValue(typeof(T), out var codec)
                ? (T) codec.Decode(bytes)
                : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes), SerializerSettings);
        }
    }

    /// <summary>A codec writing a type's data contract as XML.</summary>
    public static class DataContractCodec
    {
        public static IBitCodec Create<T>() => new Codec(typeof(T));

        private sealed class Codec : IBitCodec
        {
            private readonly DataContractSerializer _serializer;

            public Codec(Type type)
            {
                Type = type;
                _serializer = new DataContractSerializer(type);
            }

            public Type Type { get; }

            public byte[] Encode(object value)
            {
                using (var stream = new MemoryStream())
                {
                    _serializer.WriteObject(stream, value);
                    return stream.ToArray();
                }
            }

            public object Decode(byte[] bytes)
            {
                using (var stream = new MemoryStream(bytes))
                {
                    return _serializer.ReadObject(stream);
                }
            }
        }
    }
}
