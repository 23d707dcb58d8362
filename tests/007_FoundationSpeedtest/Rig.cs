using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Composition;
using Foundation.Speedtest;
using Foundation.Speedtest.Bing;
using Foundation.Speedtest.Mlab;
using Foundation.Speedtest.Ookla;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Speedtest007
{
    /// <summary>
    /// Quirks for the speed tests (the M-Lab locate URL, the two CLI paths: by default the
    /// stand-ins built beside the tests) and the modules composed as a caller would.
    /// </summary>
    internal sealed class SpeedtestQuirks : IMlabSpeedTestConfig, IOoklaConfiguration
    {
        public static IDisposable Set(Uri locateUrl = null, string ookla = null, string bing = null) => QuirksFile.Set(JsonConvert.SerializeObject(new
        {
            speedtest = new
            {
                mlab = new Dictionary<string, string> { ["locate-url"] = locateUrl?.ToString() ?? "http://127.0.0.1:1/" },
                ookla = new { cli = ookla ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speedtest.exe") },
                bing = new { cli = bing ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Speedtest.Cli.exe") },
            },
        }));

        /// <summary>A CLI of a few shell lines, for output the stand-ins never print.</summary>
        public static IDisposable Script(string body, out string path)
        {
            var file = path = Path.Combine(Path.GetTempPath(), $"speedtest-cli-{Guid.NewGuid():N}.sh");
            File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
            Process.Start(new ProcessStartInfo("chmod", $"+x {file}") { UseShellExecute = false }).WaitForExit();
            return Disposable.Create(() => File.Delete(file));
        }

        public static ISpeedTest Mlab(long maxDownload, long maxUpload) => Compose(new MlabSpeedTestModule(), r =>
            r.RegisterInstance<IMlabSpeedTestConfig>(new SpeedtestQuirks { MaxDownloadBytes = maxDownload, MaxUploadBytes = maxUpload }));

        public static ISpeedTest Ookla(Uri configUrl) => Compose(new OoklaSpeedTestModule(), r =>
            r.RegisterInstance<IOoklaConfiguration>(new SpeedtestQuirks { _configUrl = configUrl }));

        public static ISpeedTest Bing() => Compose(new BingSpeedTestModule(), r => { });

        private static ISpeedTest Compose(ICompositionModule module, Action<ICompositionRegistrar> register) =>
            Compositor.Create("Speedtest007").AddModule(module).AddModule(ServiceModule.Create(register)).Build().GetInstance<ISpeedTest>();

        public static ISpeedtestResult Run(ISpeedTest test, ISpeedtestServer server, Reports reports = null) =>
            Task.Run(() => test.RunSpeedTest(server, reports ?? new Reports(), CancellationToken.None)).GetAwaiter().GetResult();

        public static SpeedtestException Fails(Func<Task> action) =>
            Assert.Throws<SpeedtestException>(() => Task.Run(action).GetAwaiter().GetResult());

        private Uri _configUrl;

        public long MaxDownloadBytes { get; private set; }

        public long MaxUploadBytes { get; private set; }

        public Task<Uri> GetConfigUrlAsync() => Task.FromResult(_configUrl);
    }

    /// <summary>What each progress report held when it was made (M-Lab reuses one result object).</summary>
    internal sealed class Reports : IProgress<ISpeedtestResult>
    {
        public readonly List<(bool Final, double? Ping, long? Download, long? Upload, string Ip)> Items = new List<(bool, double?, long?, long?, string)>();

        public void Report(ISpeedtestResult value)
        {
            lock (Items)
            {
                Items.Add((value.IsFinal, value.Ping?.Latency, value.Download?.Bandwidth, value.Upload?.Bandwidth, value.ExternalIp));
            }
        }
    }
}
