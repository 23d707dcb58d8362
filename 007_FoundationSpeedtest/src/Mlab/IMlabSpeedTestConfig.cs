namespace Foundation.Speedtest.Mlab
{
    /// <summary>
    /// How much each ndt7 phase may move: a phase stops once its byte count reaches the limit.
    /// </summary>
    public interface IMlabSpeedTestConfig
    {
        long MaxDownloadBytes { get; }

        long MaxUploadBytes { get; }
    }
}
