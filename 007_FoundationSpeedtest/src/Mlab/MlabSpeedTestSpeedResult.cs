/*
 * Speed figures for one M-Lab phase, computed either from a raw measurement sample or given
 * directly as a phase summary.
 */
using Foundation.Speedtest.Mlab.Api;

namespace Foundation.Speedtest.Mlab
{
    internal sealed class MlabSpeedTestSpeedResult : ISpeedTestSpeedResult
    {
        public MlabSpeedTestSpeedResult(AppInfo appInfo)
        {
            // For example, 5,000,000 bytes over 2,500,000 µs give 2,000,000 bytes per second.
            Bandwidth = CalculateSpeed(appInfo.ByteCount, appInfo.ElapsedMicroseconds);
            Bytes = appInfo.ByteCount;
        }

        /// <summary>
        /// Used for phase summaries, where the bandwidth is the median of all samples.
        /// </summary>
        public MlabSpeedTestSpeedResult(long bandwidth, long bytes)
        {
            Bandwidth = bandwidth;
            Bytes = bytes;
        }

        public long Bandwidth { get; }

        public long Bytes { get; }

        /// <summary>
        /// Returns 0 when no time has elapsed, which avoids a division by zero; the cast drops any
        /// fraction of a byte per second.
        /// </summary>
        private static long CalculateSpeed(long totalBytes, long totalMicroseconds) => totalMicroseconds > 0 ? (long)(totalBytes / (totalMicroseconds / 1000000.0)) : 0;
    }
}
