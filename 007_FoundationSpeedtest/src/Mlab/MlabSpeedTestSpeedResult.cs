using Foundation.Speedtest.Mlab.Api;

namespace Foundation.Speedtest.Mlab
{
    internal sealed class MlabSpeedTestSpeedResult : ISpeedTestSpeedResult
    {
        public MlabSpeedTestSpeedResult(AppInfo appInfo)
        {
            // Elapsed time is truncated to whole milliseconds. For example, 5,000,000 bytes over
            // 2,500,000 µs is 2,500 ms, giving 2,000,000 bytes per second.
            Bandwidth = CalculateSpeed(appInfo.ByteCount, appInfo.ElapsedMicroseconds / 1000);
            Bytes = appInfo.ByteCount;
        }

        public MlabSpeedTestSpeedResult(long bandwidth, long bytes)
        {
            Bandwidth = bandwidth;
            Bytes = bytes;
        }

        public long Bandwidth { get; }

        public long Bytes { get; }

        private static long CalculateSpeed(long totalBytes, long totalMilliseconds) => (long)(totalBytes / (totalMilliseconds / 1000.0));
    }
}
