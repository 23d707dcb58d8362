/*
 * Builds an M-Lab result from a stream of measurements that grows during a run and is reported to
 * the caller after each update. The executor calls StartDownload, then the download converter once
 * per sample, then FinishedDownload, and the same sequence for upload, then Finished. Each
 * converter replaces the live speed with the latest sample and stores its bandwidth. Each Finished
 * call then swaps in the median of the phase. Test ids and the client IP are carried forward from
 * whichever samples contain connection info.
 */
using System.Collections.Generic;
using System.Linq;
using Foundation.Speedtest.Mlab.Api;

namespace Foundation.Speedtest.Mlab
{
    internal sealed class MlabSpeedTestResult : ISpeedtestResult
    {
        /// <summary>
        /// Bandwidth samples collected per phase; they are cleared when the phase starts and sorted
        /// in place when its median is taken.
        /// </summary>
        private readonly List<long> _downloadSpeedValues;
        private readonly List<long> _uploadSpeedValues;
        private MlabSpeedTestSpeedResult _downloadResult;
        private MlabSpeedTestSpeedResult _uploadResult;
        private string _downloadTestId;
        private string _uploadTestId;
        public string SpeedTestServiceName { get; } = "m-lab";

        public MlabSpeedTestResult()
        {
            _downloadSpeedValues = new List<long>();
            _uploadSpeedValues = new List<long>();
        }

        public string Id { get; set; }

        public bool IsFinal { get; private set; }

        public ISpeedtestServer Server { get; set; }

        public ISpeedTestPingResult Ping { get; set; }

        public ISpeedTestSpeedResult Download { get; private set; }

        public ISpeedTestSpeedResult Upload { get; private set; }

        public string ExternalIp { get; private set; }

        public string InternetServiceProvider { get; }

        public double PacketLoss { get; }

        public ISpeedtestResult DownloadProgressConvertor(MeasurementData measurementData)
        {
            // Samples without connection info keep the id seen earlier in the phase.
            _downloadTestId = measurementData.ConnectionInfo?.Id ?? _downloadTestId;
            UpdateExternalIp(measurementData);
            Download = new MlabSpeedTestSpeedResult(measurementData.AppInfo);
            _downloadSpeedValues.Add(Download.Bandwidth);
            return this;
        }

        public ISpeedtestResult UploadProgressConvertor(MeasurementData measurementData)
        {
            _uploadTestId = measurementData.ConnectionInfo?.Id ?? _uploadTestId;
            UpdateExternalIp(measurementData);
            Upload = new MlabSpeedTestSpeedResult(measurementData.AppInfo);
            _uploadSpeedValues.Add(Upload.Bandwidth);
            return this;
        }

        public void StartDownload()
        {
            // Clearing Upload makes the reports sent during the download phase show only download
            // figures.
            Upload = null;
            _downloadSpeedValues.Clear();
        }

        public void StartUpload()
        {
            // Download is hidden during upload; Finished brings it back from the stored summary.
            Download = null;
            _uploadSpeedValues.Clear();
        }

        public void FinishedDownload()
        {
            long median = CalculateMedian(_downloadSpeedValues);
            // The byte count comes from the last progress value of the phase, 0 when none came.
            Download = _downloadResult = new MlabSpeedTestSpeedResult(median, Download?.Bytes ?? 0);
        }

        public void FinishedUpload()
        {
            long median = CalculateMedian(_uploadSpeedValues);
            // As with download, the byte count is the last sample's, or 0 when the phase sent no
            // samples.
            Upload = _uploadResult = new MlabSpeedTestSpeedResult(median, Upload?.Bytes ?? 0);
        }

        public void Finished()
        {
            // Joins both test ids with a question mark, for example "a" and "b" give "a?b"; a
            // missing id becomes an empty part.
            Id = _downloadTestId + "?" + _uploadTestId;
            Download = _downloadResult;
            Upload = _uploadResult;
            IsFinal = true;
        }

        /// <summary>
        /// Returns the upper of the two middle values for even counts: sorted [1, 2, 3, 4] gives
        /// index 2, so 3. An empty list gives 0.
        /// </summary>
        private static long CalculateMedian(List<long> list)
        {
            list.Sort();

            if (!list.Any()) return 0;

            return list[list.Count / 2];
        }

        /// <summary>
        /// A sample without connection info leaves the earlier IP in place.
        /// </summary>
        private void UpdateExternalIp(MeasurementData measurementData) => ExternalIp = measurementData.ConnectionInfo?.Client ?? ExternalIp;
    }
}
