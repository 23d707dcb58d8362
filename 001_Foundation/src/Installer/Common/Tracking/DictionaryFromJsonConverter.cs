/*
 * A Json.NET converter that reads JSON into string-keyed dictionaries, including targets typed as
 * object. JSON objects go through the base creation converter. An array whose items are all
 * objects with key and value properties becomes a dictionary, or a list of pairs when keys repeat
 * regardless of case. Any other array or token is deserialized by the serializer as usual.
 */
using Foundation.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Foundation.Installer.Common.Tracking
{
    public class DictionaryFromJsonConverter : CustomCreationConverter<IDictionary<string, object>>
    {
        /// <summary>
        /// All or nothing: if any item lacks key or value, it returns false and the caller falls
        /// back. An empty array passes and yields an empty dictionary.
        /// </summary>
        private static bool TryExtractPairCollection([NotNull] JToken token, [NotNull] JsonSerializer serializer, out ICollection<KeyValuePair<string, object>> collection)
        {
            collection = default;
            if (!token.All(MatchKeyValuePair))
            {
                return false;
            }
            var array = token.OfType<JObject>().Select(jsonObject => serializer.Deserialize<KeyValuePair<string, object>>(jsonObject.CreateReader())).ToList();
            collection = array;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicate keys are found ignoring case, while ToDictionary compares ordinally. So
            // keys A and a stay a list of two pairs, and ToDictionary never meets a duplicate.
            if (array.All(pair => names.Add(pair.Key)))
            {
                collection = array.ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            return true;

            static bool MatchKeyValuePair(JToken token)
            {
                if (token.Type == JTokenType.Object)
                {
                    return token is JObject jsonObject && jsonObject.ContainsKey("key") && jsonObject.ContainsKey("value");
                }
                return false;
            }
        }

        public override IDictionary<string, object> Create([NotNull] Type objectType)
        {
            Check.NotNull(objectType, nameof(objectType));
            // Other types need a parameterless constructor and must implement IDictionary<string,
            // object>, or activation or the cast throws.
            if (objectType.IsInterface || objectType == typeof(object))
            {
                return new Dictionary<string, object>();
            }
            return (IDictionary<string, object>)Activator.CreateInstance(objectType);
        }

        public override bool CanConvert(Type objectType)
        {
            // Accepting object routes values declared as object through ReadJson, so JSON objects
            // among them become dictionaries.
            if (objectType == typeof(object))
            {
                return true;
            }
            return base.CanConvert(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = reader.TokenType;
            switch (token)
            {
                case JsonToken.StartObject:
                    return base.ReadJson(reader, objectType, existingValue, serializer);
                case JsonToken.StartArray:
                    // The whole array is loaded first so it can be read a second time by the
                    // fallback.
                    var arrayToken = JToken.Load(reader);
                    if (TryExtractPairCollection(arrayToken, serializer, out var collection))
                    {
                        return collection;
                    }
                    return serializer.Deserialize(arrayToken.CreateReader());
            }
            // Scalars and null go to the serializer unchanged.
            return serializer.Deserialize(reader);
        }
    }
}
