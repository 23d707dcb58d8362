using System;
using System.ComponentModel;
using Foundation.Speedtest;
using Foundation.Speedtest.Mlab;
using Foundation.Speedtest.Mlab.Api;
using Foundation.Speedtest.Ookla;
using Newtonsoft.Json;
using MlabServerOptions = Stubs.Mlab.MlabServerOptions;
using MlabStandIn = Stubs.Mlab.MlabServer;
using Stubs.Speedtest;
using Xunit;
using static Tests.Speedtest007.SpeedtestQuirks;

namespace Tests.Speedtest007
{
    [Collection("Quirks")]
    public sealed class SpeedtestErrorTests
    {
        [Fact]
        public void MlabLocateWithoutServersOrUnreachableFails()
        {
            using (var server = MlabStandIn.Start(options: new MlabServerOptions { Machines = 0 }))
            using (Set(locateUrl: server.LocateUrl))
            {
                var test = Mlab(1024, 1024);
                Assert.Equal("No servers available", Fails(() => test.GetClosestServers()).Message);
                Assert.Equal("No servers available", Fails(() => test.RunSpeedTest(test.DefaultServer, new Reports(), default)).Message);
            }
            using (Set(locateUrl: new Uri("http://127.0.0.1:1/v2/nearest/ndt/ndt7")))
            {
                Assert.Equal("HttpRequestException", Fails(() => Mlab(1024, 1024).GetClosestServers()).InnerException.GetType().Name);
            }
        }

        [Fact]
        public void MlabPhaseWithoutMeasurementGivesZeroSpeed()
        {
            var options = new MlabServerOptions { MeasurementBytes = 0, MeasurementInterval = TimeSpan.Zero, PhaseDuration = TimeSpan.FromSeconds(1) };
            using (var server = MlabStandIn.Start(options: options))
            using (Set(locateUrl: server.LocateUrl))
            {
                var test = Mlab(256 << 10, 64 << 10);
                var result = Run(test, test.DefaultServer);
                Assert.Equal((true, 0L, 0L, 0L, 0L, 0L), (result.IsFinal, result.Download.Bandwidth, result.Download.Bytes, result.Upload.Bandwidth, result.Upload.Bytes, server.MeasurementsSent));
                Assert.True(server.DownloadBytesSent >= 256 << 10 && server.UploadBytesReceived > 0);
            }
        }

        [Theory]
        [InlineData(400, 8192, 20480000)]
        [InlineData(0, 8192, 0)]
        public void MlabSpeedIsBytesOverElapsedTime(long microseconds, long bytes, long bandwidth)
        {
            var speed = new MlabSpeedTestSpeedResult(new AppInfo { ElapsedMicroseconds = microseconds, ByteCount = bytes });
            Assert.Equal((bandwidth, bytes), (speed.Bandwidth, speed.Bytes));
        }

        [Fact]
        public void OoklaCliMissingOrFailingOrMalformed()
        {
            using (var server = SpeedtestServer.Start())
            {
                using (Set(ookla: "/nonexistent/speedtest.exe"))
                {
                    var test = Ookla(server.ConfigUrl);
                    var listing = Fails(() => test.GetClosestServers());
                    Assert.Equal(("Unable to get a list of speed test servers.", typeof(Win32Exception)), (listing.Message, listing.InnerException.GetType()));
                    Assert.IsType<Win32Exception>(Fails(() => test.RunSpeedTest(test.DefaultServer, null, default)).InnerException);
                }
                using (Set())
                {
                    // The CLI exits non-zero with nothing on stdout: no servers, and a run without output.
                    var unreachable = Ookla(new Uri("http://127.0.0.1:1/config"));
                    Assert.Empty(unreachable.GetClosestServers().Result);
                    Assert.Equal("No output", Fails(() => unreachable.RunSpeedTest(unreachable.DefaultServer, null, default)).Message);
                }
                using (Script("echo 'Speedtest by Ookla'; echo '{\"type\":\"testStart\"}'", out var malformed))
                using (Set(ookla: malformed))
                {
                    var test = Ookla(server.ConfigUrl);
                    Assert.IsAssignableFrom<JsonException>(Fails(() => test.RunSpeedTest(test.DefaultServer, null, default)).InnerException);
                    Assert.IsAssignableFrom<JsonException>(Fails(() => test.GetClosestServers()).InnerException);
                }
                using (Script("echo '{\"type\":\"testStart\"}'; echo '{\"type\":\"ping\",\"ping\":{\"latency\":1.5}}'; exit 1", out var interrupted))
                using (Set(ookla: interrupted))
                {
                    var test = Ookla(server.ConfigUrl);
                    var reports = new Reports();
                    Assert.Equal("Interrupted", Fails(() => test.RunSpeedTest(test.DefaultServer, reports, default)).Message);
                    Assert.Equal(1.5, reports.Items[1].Ping);
                }
            }
        }

        [Theory]
        [InlineData(null, "Win32Exception")]
        [InlineData("echo 'Speedtest CLI 1.0'", "Unexpected state: Speedtest CLI 1.0")]
        [InlineData("echo 'IP>10.0.0.1'; echo 'PING>12.5'; exit 3", "Interrupted")]
        [InlineData("echo 'ERROR>no network'", "Error occured: no network")]
        [InlineData("echo 'DONE>1:2'", "Unexpected DONE state content: 1:2")]
        [InlineData("echo 'DOWNLOAD>fast'", "Unexpected DOWNLOAD value: fast")]
        public void BingCliMissingOrFailingOrMalformed(string script, string error)
        {
            var path = "/nonexistent/Speedtest.Cli.exe";
            using (script == null ? null : Script(script, out path))
            using (Set(bing: path))
            {
                var test = Bing();
                var failure = Fails(() => test.RunSpeedTest(test.DefaultServer, null, default));
                Assert.Equal(error, script == null ? failure.InnerException.GetType().Name : failure.Message);
            }
        }
    }
}
