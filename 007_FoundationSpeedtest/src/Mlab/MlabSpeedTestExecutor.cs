/*
 * Runs an M-Lab speed test and looks up nearby servers through the NDT locate API. A run picks the
 * given server, or the first located one, then runs a download phase and then an upload phase
 * against it. Raw measurements from each phase flow through the result object's converters into
 * the caller's progress. Progress is reported once after each phase and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Extensions;
using Foundation.Speedtest.Mlab.Api;

namespace Foundation.Speedtest.Mlab
{
    internal sealed class MlabSpeedTestExecutor : ISpeedTest
    {
        private readonly IMlabSpeedTestConfig _configuration;
        private readonly NdtLocateApi _locateApi;

        public MlabSpeedTestExecutor(IMlabSpeedTestConfig configuration)
        {
            Check.NotNull(configuration, nameof(configuration));

            _configuration = configuration;
            _locateApi = new NdtLocateApi();

            // Only server selection is offered, so callers should not expect ping, jitter or
            // packet loss from this executor.
            Capabilities = SpeedtestCapabilities.Servers;
            DefaultServer = new DefaultMlabServer();
        }

        public SpeedtestCapabilities Capabilities { get; }

        public ISpeedtestServer DefaultServer { get; }

        public async Task<IReadOnlyCollection<ISpeedtestServer>> GetClosestServers()
        {
            IReadOnlyCollection<NdtServer> servers = await _locateApi.GetClosestServersAsync().ConfigureAwait(false);
            return servers.Select(ConvertServer).ToReadOnlyCollection(servers.Count);
        }

        public async Task<ISpeedtestResult> RunSpeedTest(ISpeedtestServer server, IProgress<ISpeedtestResult> progress, CancellationToken cancellationToken)
        {
            NdtServer ndtServer = await GetServerAsync(server).ConfigureAwait(false);

            MlabSpeedTestResult result = new MlabSpeedTestResult
            {
                Server = new MlabServer(ndtServer)
            };

            // Transform routes each downloader measurement through the result's converter, which
            // updates the shared result and hands that same object to the caller's progress.
            IProgress<MeasurementData> downloadProgress = progress.Transform<MeasurementData, ISpeedtestResult>(result.DownloadProgressConvertor);
            // StartDownload must run before the downloader so that the median is taken only from
            // samples of this phase.
            result.StartDownload();
            await NdtDownloader.DownloadTestAsync(new NdtOptions(ndtServer, _configuration.MaxDownloadBytes), downloadProgress, cancellationToken).ConfigureAwait(false);
            // Replaces the last live sample with the median of the phase before the result is
            // reported.
            result.FinishedDownload();
            progress.Report(result);

            IProgress<MeasurementData> uploadProgress = progress.Transform<MeasurementData, ISpeedtestResult>(result.UploadProgressConvertor);
            result.StartUpload();
            await NdtUploader.UploadTestAsync(new NdtOptions(ndtServer, _configuration.MaxUploadBytes), uploadProgress, cancellationToken).ConfigureAwait(false);
            result.FinishedUpload();
            progress.Report(result);

            // Finished restores both phase summaries, builds the combined id and marks the result
            // final, so the last report carries the complete result.
            result.Finished();
            progress.Report(result);

            return result;
        }

        private static ISpeedtestServer ConvertServer(NdtServer server) => new MlabServer(server);

        private async Task<NdtServer> GetServerAsync(ISpeedtestServer server)
        {
            if (server is MlabServer mlabServer)
            {
                return mlabServer.Server;
            }

            // Reached for the default server or a null argument, since neither is an MlabServer;
            // the first located server is used, and an empty lookup ends in a SpeedtestException.
            return (await GetClosestServers().ConfigureAwait(false))
                    .OfType<MlabServer>()
                    .Select(s => s.Server)
                    .FirstOrDefault() ??
                   throw new SpeedtestException("No suitable server found");
        }
    }
}
