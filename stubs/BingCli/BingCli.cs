// Stand-in for the Bing speed test CLI (Speedtest.Cli.exe -INTERVAL <ms>). The real one measures
// against Bing's servers; this one starts a SpeedtestServer of its own on 127.0.0.1 and measures
// against it over loopback. It prints STATE>value lines: IP>address, PING>ms, DOWNLOAD>Mbit/s and
// UPLOAD>Mbit/s while each phase runs (at most one line per interval, and one at the end of the
// phase), then DONE>ping:download:upload. A failure prints ERROR>message and exits with 1.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Stubs.Speedtest;

namespace Stubs.Bing
{
    public static class BingCli
    {
        private const long DownloadBytes = 4 * 1024 * 1024;
        private const long UploadBytes = 2 * 1024 * 1024;

        public static int Main(string[] args)
        {
            try
            {
                var intervalArg = args.SkipWhile(a => !a.Equals("-INTERVAL", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
                var interval = TimeSpan.FromMilliseconds(double.Parse(intervalArg ?? "100", CultureInfo.InvariantCulture));
                using (var server = SpeedtestServer.Start())
                {
                    var config = SpeedtestClient.GetConfig(server.ConfigUrl);
                    Console.WriteLine("IP>" + (string)config["client"]["ip"]);
                    var client = new SpeedtestClient(new Uri($"http://127.0.0.1:{server.Port}/"));

                    var throttle = Stopwatch.StartNew();
                    void Line(string state, double value, bool last)
                    {
                        if (last || throttle.Elapsed >= interval)
                        {
                            Console.WriteLine(state + ">" + Format(value));
                            throttle.Restart();
                        }
                    }

                    var ping = client.Ping(5, (progress, latency, jitter) => Line("PING", latency, progress >= 1)).Latency;
                    var download = Mbps(client.Download(DownloadBytes, (progress, rate, count, ms) => Line("DOWNLOAD", Mbps(rate), progress >= 1)).Bandwidth);
                    var upload = Mbps(client.Upload(UploadBytes, (progress, rate, count, ms) => Line("UPLOAD", Mbps(rate), progress >= 1)).Bandwidth);
                    Console.WriteLine($"DONE>{Format(ping)}:{Format(download)}:{Format(upload)}");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR>" + ex.Message);
                return 1;
            }
        }

        private static double Mbps(long bytesPerSecond) => bytesPerSecond * 8 / 1e6;

        private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
