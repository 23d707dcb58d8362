/*
 * Asks the locate endpoint for nearby ndt7 servers. The URL is the mlab "locate-url" quirk, or the
 * built-in default when that is null. The response's "results" array is deserialized into
 * NdtServer objects.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Foundation.Common.Debugging;
using Newtonsoft.Json;

namespace Foundation.Speedtest.Mlab.Api
{
    internal sealed class NdtLocateApi
    {
        private readonly JsonSerializer _serializer;

        public NdtLocateApi()
        {
            _serializer = new JsonSerializer();
        }

        public async Task<IReadOnlyCollection<NdtServer>> GetClosestServersAsync()
        {
            using var httpClient = new HttpClient();

            try
            {
                using var resultStream = await httpClient.GetStreamAsync(Quirks.Instance["speedtest"]["mlab"].Get<string>("locate-url").Value ?? "https://locate.measurementlab.net/v2/nearest/ndt/ndt7").ConfigureAwait(false);
                using var streamReader = new StreamReader(resultStream);
                using var jsonTextReader = new JsonTextReader(streamReader);

                var locateResult = _serializer.Deserialize<LocateResult>(jsonTextReader);

                // A missing results field throws, but an empty array is returned as an empty
                // collection.
                return locateResult?.Results ?? throw new SpeedtestException("No servers available");
            }
            catch (HttpRequestException exception)
            {
                // HTTP and JSON errors are both wrapped in SpeedtestException with their messages
                // kept.
                throw new SpeedtestException(exception.Message, exception);
            }
            catch (JsonException exception)
            {
                throw new SpeedtestException(exception.Message, exception);
            }
        }

        [Obfuscation(Exclude = true)]
        [DataContract]
        private sealed class LocateResult
        {
            [DataMember(Name = "results")]
            public IReadOnlyCollection<NdtServer>? Results { get; init; }
        }
    }
}
