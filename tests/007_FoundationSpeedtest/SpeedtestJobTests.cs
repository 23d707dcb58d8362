using System;
using System.Linq;
using Foundation.Speedtest;
using Stubs.Mlab;
using Stubs.Speedtest;
using Xunit;
using static Tests.Speedtest007.SpeedtestQuirks;

namespace Tests.Speedtest007
{
    /// <summary>Each executor lists servers and completes a test against its stand-in.</summary>
    [Collection("Quirks")]
    public sealed class SpeedtestJobTests
    {
        [Fact]
        public void MlabLocatesServersAndMeasuresDownloadAndUpload()
        {
            var options = new MlabServerOptions { MeasurementBytes = 64 * 1024, MeasurementInterval = TimeSpan.FromMilliseconds(50) };
            using (var server = MlabServer.Start(options: options))
            using (Set(locateUrl: server.LocateUrl))
            {
                var test = Mlab(maxDownload: 1 << 20, maxUpload: 512 << 10);
                var listed = test.GetClosestServers().Result.Single();
                Assert.Equal(($"mlab1-lo{server.Port}.stub", "Loopback", "ZZ"), (listed.Name, listed.Location, listed.Country));

                var reports = new Reports();
                var result = Run(test, test.DefaultServer, reports);

                Assert.Equal((true, "m-lab"), (result.IsFinal, result.SpeedTestServiceName));
                // Bytes are the client's count at the phase's last measurement message.
                Assert.InRange(result.Download.Bytes, 1, server.DownloadBytesSent);
                Assert.InRange(result.Upload.Bytes, 1, long.MaxValue);
                Assert.True(result.Download.Bandwidth > 0 && result.Upload.Bandwidth > 0 && server.UploadBytesReceived > 0);
                Assert.Matches("^[0-9a-f-]{36}\\?[0-9a-f-]{36}$", result.Id);
                Assert.StartsWith("127.0.0.1:", result.ExternalIp);
                Assert.Contains(reports.Items, r => !r.Final && r.Download > 0 && r.Upload == null);
                Assert.Contains(reports.Items, r => !r.Final && r.Upload > 0 && r.Download == null);
                Assert.True(reports.Items.Last().Final);
                Assert.True(reports.Items.All(r => (r.Download ?? 0) >= 0 && (r.Upload ?? 0) >= 0));
            }
        }

        [Fact]
        public void OoklaListsServersAndRunsItsCli()
        {
            using (var server = SpeedtestServer.Start())
            using (Set())
            {
                var test = Ookla(server.ConfigUrl);
                Assert.True(test.Capabilities.HasFlag(SpeedtestCapabilities.Servers | SpeedtestCapabilities.Ping));
                var listed = test.GetClosestServers().Result.Single();
                Assert.Equal(("Loopback Speed Server", "Localhost", "ZZ"), (listed.Name, listed.Location, listed.Country));

                var reports = new Reports();
                var result = Run(test, listed, reports);

                Assert.Equal((true, listed.Name), (result.IsFinal, result.Server.Name));
                Assert.True(result.Ping.Latency > 0);
                Assert.Equal((4L << 20, 2L << 20), (result.Download.Bytes, result.Upload.Bytes));
                Assert.True(result.Download.Bandwidth > 0 && result.Upload.Bandwidth > 0);
                Assert.Equal(("127.0.0.1", "Loopback Networks"), (result.ExternalIp, result.InternetServiceProvider));
                Assert.Equal((4L << 20, 2L << 20), (server.DownloadBytesSent, server.UploadBytesReceived));
                Assert.True(long.Parse(result.Id) > 0);
                Assert.Contains(reports.Items, r => !r.Final && r.Ping > 0 && r.Download == null);
                Assert.Contains(reports.Items, r => !r.Final && r.Download > 0 && r.Upload == null);
                Assert.Contains(reports.Items, r => !r.Final && r.Upload > 0);
                Assert.True(reports.Items.Last().Final);

                // The default server leaves the choice to the CLI.
                Assert.True(Run(test, test.DefaultServer).IsFinal);
            }
        }

        [Fact]
        public void BingRunsItsCli()
        {
            using (Set())
            {
                var test = Bing();
                Assert.Empty(test.GetClosestServers().Result);

                var reports = new Reports();
                var result = Run(test, test.DefaultServer, reports);

                Assert.Equal((true, "bing", "127.0.0.1"), (result.IsFinal, result.SpeedTestServiceName, result.ExternalIp));
                Assert.Same(test.DefaultServer, result.Server);
                Assert.True(result.Ping.Latency > 0);
                Assert.True(result.Download.Bandwidth > 0 && result.Upload.Bandwidth > 0);
                Assert.Contains(reports.Items, r => !r.Final && r.Ping > 0 && r.Download == null);
                Assert.Contains(reports.Items, r => !r.Final && r.Download > 0 && r.Ping == null);
                Assert.Contains(reports.Items, r => !r.Final && r.Upload > 0 && r.Ip == "127.0.0.1");
                Assert.True(reports.Items.Last().Final);
            }
        }
    }
}
