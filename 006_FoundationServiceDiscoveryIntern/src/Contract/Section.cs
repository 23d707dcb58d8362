using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Foundation.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.ServiceDiscovery
{
    /// <summary>
    /// A named piece of configuration (e.g. "template", "routes") with the metadata it came with.
    /// A section the server sent without a value ("unchanged") has ValueType None.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Section
    {
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        private readonly JToken _value;

        [JsonConstructor]
        public Section([NotNull] SectionMetadata metadata, JToken value)
        {
            Metadata = Check.NotNull(metadata, nameof(metadata));
            _value = value == null || value.Type == JTokenType.Null ? null : value;
        }

        [JsonProperty("metadata")]
        public SectionMetadata Metadata { get; }

        public JTokenType ValueType => _value?.Type ?? JTokenType.None;

        public Section CloneWithValue(JToken value) => new Section(Metadata, value);

        /// <summary>A copy of the value, which the caller may change; null when there is none.</summary>
        public JToken ExtractObject() => ExtractObjectInternal(true);

        internal JToken ExtractObjectInternal(bool clone) => clone ? _value?.DeepClone() : _value;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}({1})", Metadata, ValueType);
    }

    /// <summary>
    /// A section's key and the metadata token that versions it, e.g.
    /// {"id":"routes_x","timestamp":1574627193,"expires":1574630793}: id and timestamp (unix
    /// seconds) name the version; expires (unix seconds) is when a stored copy is to be asked for
    /// again.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SectionMetadata
    {
        /// <summary>Equal when the keys are, ignoring case.</summary>
        public static readonly IEqualityComparer<SectionMetadata> KeyComparer = new Comparer(false);

        /// <summary>Equal when the keys (ignoring case), ids and timestamps are: the same version.</summary>
        public static readonly IEqualityComparer<SectionMetadata> IdTimestampComparer = new Comparer(true);

        [JsonConstructor]
        private SectionMetadata(string key, JToken token)
        {
            Key = Check.NotEmpty(key, nameof(key));
            Token = token == null || token.Type == JTokenType.Null ? null : token;
        }

        [JsonProperty("key")]
        public string Key { get; }

        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Token { get; }

        public string Id => (Token as JObject)?["id"] is JValue id && id.Type != JTokenType.Null ? Convert.ToString(id.Value, CultureInfo.InvariantCulture) : null;

        public DateTimeOffset? GeneratedAt => ReadUnixTime("timestamp");

        /// <summary>MinValue when the token names no expiry: such a section is always asked for again.</summary>
        public DateTimeOffset ExpiresAt => ReadUnixTime("expires") ?? DateTimeOffset.MinValue;

        /// <summary>Metadata that names no version: the server sends the whole section.</summary>
        public static SectionMetadata Create([NotNull] string key) => new SectionMetadata(key, null);

        public static SectionMetadata Create([NotNull] string key, JObject token) => new SectionMetadata(key, token);

        public override string ToString() => Key + (Id == null ? string.Empty : "#" + Id);

        private DateTimeOffset? ReadUnixTime(string name)
        {
            var token = (Token as JObject)?[name];
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                ? DateTimeOffset.FromUnixTimeSeconds(token.Value<long>())
                : (DateTimeOffset?) null;
        }

        private sealed class Comparer : IEqualityComparer<SectionMetadata>
        {
            private readonly bool _version;

            public Comparer(bool version)
            {
                _version = version;
            }

            public bool Equals(SectionMetadata x, SectionMetadata y)
            {
                if (x == null || y == null)
                {
                    return x == y;
                }

                return StringComparer.OrdinalIgnoreCase.Equals(x.Key, y.Key) &&
                       (!_version || (string.Equals(x.Id, y.Id, StringComparison.Ordinal) && x.GeneratedAt == y.GeneratedAt));
            }

            public int GetHashCode(SectionMetadata obj) => obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key);
        }
    }

    public static class SectionExtensions
    {
        /// <summary>The first section of that key (ignoring case), or null.</summary>
        public static Section Find([NotNull] this IEnumerable<Section> sections, [NotNull] string key)
        {
            Check.NotNull(sections, nameof(sections));
            Check.NotNull(key, nameof(key));
            return sections.FirstOrDefault(x => StringComparer.OrdinalIgnoreCase.Equals(x.Metadata.Key, key));
        }
    }
}
