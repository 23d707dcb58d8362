using Foundation.Annotations;
using Newtonsoft.Json.Linq;

namespace Foundation.ServiceDiscovery
{
    public static class SectionMetadataExtensions
    {
        /// <summary>A copy of the metadata token (id, timestamp, …) as reports carry it; a JSON null when there is none.</summary>
        public static JToken AsToken([NotNull] this SectionMetadata metadata) =>
            Check.NotNull(metadata, nameof(metadata)).Token?.DeepClone() ?? JValue.CreateNull();
    }
}
