namespace Foundation.Speedtest.Bing
{
    /// <summary>
    /// The one server of the Bing test: the CLI chooses where it measures.
    /// </summary>
    internal sealed class BingSpeedtestServer : ISpeedtestServer
    {
        public string Name { get; } = "Bing";

        public string Location { get; set; } = "Auto";

        public string Country { get; } = "Unknown";
    }
}
