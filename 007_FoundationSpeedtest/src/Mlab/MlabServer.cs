/*
 * Wraps a located NDT server as a speed test server, copying its machine name, city and country
 * for display while keeping the raw server for the executor's test runs.
 */
using Foundation.Annotations;
using Foundation.Speedtest.Mlab.Api;

namespace Foundation.Speedtest.Mlab
{
    internal sealed class MlabServer : ISpeedtestServer
    {
        public MlabServer(NdtServer server)
        {
            Check.NotNull(server, nameof(server));

            Server = server;
            Name = server.Machine;
            // A server without location data leaves both Location and Country null.
            Location = server.Location?.City;
            Country = server.Location?.Country;
        }

        public string Name { get; }

        public string Location { get; set; }

        public string Country { get; }

        internal NdtServer Server { get; }
    }
}
