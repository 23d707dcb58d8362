/*
 * Server entry meaning automatic choice: the executor, given this object, runs against the first
 * located server instead.
 */
namespace Foundation.Speedtest.Mlab
{
    internal sealed class DefaultMlabServer : ISpeedtestServer
    {
        public string Name { get; }

        public string Location { get; set; } = "Auto";

        public string Country { get; } = "Unknown";
    }
}
