using Foundation.Annotations;
using Newtonsoft.Json;

namespace Foundation.Common.Serialization
{
    /// <summary>
    /// JSON text of objects with the library's settings (<see cref="JsonSettings"/>); a
    /// [DataContract] type is written and read by its [DataMember] names.
    /// </summary>
    public static class ObjectFormatter
    {
        private static readonly JsonSerializerSettings Settings = JsonSettings.Create();

        public static string FormatToJson(object value) => JsonConvert.SerializeObject(value, Settings);

        /// <exception cref="JsonException">The text is not JSON of a T.</exception>
        public static T FromJson<T>([NotNull] this string json) => JsonConvert.DeserializeObject<T>(Check.NotNull(json, nameof(json)), Settings);
    }
}
