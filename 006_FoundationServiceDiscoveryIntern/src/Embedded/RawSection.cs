/*
 * Keeps a section's key, token and value as unparsed JSON text and builds a Section from them when
 * asked.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.ServiceDiscovery.Internal.Embedded
{
	internal class RawSection
	{
		public RawSection([NotNull] RawSectionMetadata metadata, [NotNull] string value)
		{
			Metadata = metadata;
			Value = value;
		}

		public RawSectionMetadata Metadata { get; }
		public string Value { get; }

		public Section ToSection()
		{
			// Value and Token are parsed on every call, so malformed JSON throws here and not in
			// the constructor, and each call returns a new Section.
			return new Section(Metadata.ToSectionMetadata(), JObject.Parse(Value));
		}
	}

	internal class RawSectionMetadata
	{
		public RawSectionMetadata(string key, string token)
		{
			Key = key;
			Token = token;
		}

		public string Key { get; }
		public string Token { get; }

		public SectionMetadata ToSectionMetadata()
		{
			return SectionMetadata.Create(Key, JObject.Parse(Token));
		}
	}
}
