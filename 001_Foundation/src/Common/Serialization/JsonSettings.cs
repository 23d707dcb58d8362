using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Foundation.Common.Serialization
{
    /// <summary>
    /// The Newtonsoft settings for values this library stores or reads as JSON: an IPAddress is its
    /// text, a Version its text, and Bool, Integer and the other Primitive wrappers the value they
    /// wrap.
    /// </summary>
    internal static class JsonSettings
    {
        public static JsonSerializerSettings Create()
        {
            return new JsonSerializerSettings
            {
                Converters = {new VersionConverter(), new IPAddressConverter(), new PrimitiveConverter()}
            };
        }

        private sealed class IPAddressConverter : JsonConverter<IPAddress>
        {
            public override void WriteJson(JsonWriter writer, IPAddress value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            public override IPAddress ReadJson(JsonReader reader, Type objectType, IPAddress existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return reader.TokenType == JsonToken.Null ? null : IPAddress.Parse((string) reader.Value);
            }
        }

        private sealed class PrimitiveConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => GetValueType(objectType) != null;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((IConvertible) value).ToType(GetValueType(value.GetType()), null));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                var valueType = GetValueType(objectType);
                // Each wrapper converts implicitly from the value it wraps.
                return objectType.GetMethod("op_Implicit", new[] {valueType}).Invoke(null, new[] {serializer.Deserialize(reader, valueType)});
            }

            private static Type GetValueType(Type type)
            {
                for (var current = type; current != null; current = current.BaseType)
                {
                    if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(Primitive<>))
                    {
                        return current.GetGenericArguments()[0];
                    }
                }

                return null;
            }
        }
    }
}
