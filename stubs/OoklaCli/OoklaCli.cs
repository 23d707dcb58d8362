// Stand-in for the Ookla speedtest CLI (speedtest.exe). It reads its configuration, and with it the
// server list, from --config-url (a SpeedtestServer's /config), then measures against the chosen
// server over loopback. Output as the CLI's: `-L -f json` prints the server list as one JSON line;
// `-f jsonl [-s ID]` prints one JSON object per line (testStart, ping, download and upload
// progress, then "result"). Errors go to stderr with exit code 2, as the CLI's do.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.Speedtest;

namespace Stubs.Ookla
{
    public static class OoklaCli
    {
        private const long DownloadBytes = 4 * 1024 * 1024;
        private const long UploadBytes = 2 * 1024 * 1024;

        public static int Main(string[] args)
        {
            try
            {
                string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
                var configArg = args.FirstOrDefault(a => a.StartsWith("--config-url=", StringComparison.Ordinal));
                var configUrl = configArg?.Substring("--config-url=".Length).Trim('"');
                if (string.IsNullOrEmpty(configUrl))
                {
                    throw new InvalidOperationException("Configuration - No config URL given");
                }
                var format = Option("-f") ?? "human-readable";
                if (format != "json" && format != "jsonl")
                {
                    throw new InvalidOperationException($"Unsupported output format: {format}");
                }

                JObject config;
                try
                {
                    config = SpeedtestClient.GetConfig(new Uri(configUrl));
                }
                catch (WebException ex)
                {
                    throw new InvalidOperationException("Configuration - Couldn't connect to server (" + ex.Message + ")", ex);
                }
                var servers = (JArray)config["servers"];

                if (args.Contains("-L"))
                {
                    Print(new JObject { ["type"] = "serverList", ["timestamp"] = Now(), ["servers"] = servers });
                    return 0;
                }

                var id = Option("-s");
                var server = (JObject)(id == null ? servers.FirstOrDefault() : servers.FirstOrDefault(s => (string)s["id"] == id))
                             ?? throw new InvalidOperationException($"No server with id {id}");
                var baseUrl = new Uri($"http://{server["host"]}:{server["port"]}/");
                var isp = (string)config["client"]["isp"];
                var iface = Interface(baseUrl, (string)config["client"]["ip"]);
                Print(new JObject { ["type"] = "testStart", ["timestamp"] = Now(), ["isp"] = isp, ["interface"] = iface, ["server"] = server });

                var client = new SpeedtestClient(baseUrl);
                var ping = client.Ping(5, (progress, latency, jitter) =>
                    Print(new JObject { ["type"] = "ping", ["timestamp"] = Now(), ["ping"] = new JObject { ["jitter"] = jitter, ["latency"] = latency, ["progress"] = progress } }));
                var pingBlock = new JObject { ["jitter"] = ping.Jitter, ["latency"] = ping.Latency };

                JObject Load(string phase, Func<Action<double, long, long, long>, (long Bandwidth, long Bytes, long Elapsed)> measure)
                {
                    var step = 0;
                    var (bandwidth, bytes, elapsed) = measure((progress, rate, count, ms) =>
                    {
                        if (++step % 8 == 0 || progress >= 1)
                        {
                            Print(new JObject { ["type"] = phase, ["timestamp"] = Now(), ["ping"] = pingBlock, [phase] = Block(rate, count, ms, progress) });
                        }
                    });
                    return Block(bandwidth, bytes, elapsed, null);
                }

                var download = Load("download", p => client.Download(DownloadBytes, p));
                var upload = Load("upload", p => client.Upload(UploadBytes, p));
                var resultId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Print(new JObject
                {
                    ["type"] = "result", ["timestamp"] = Now(), ["ping"] = pingBlock, ["download"] = download, ["upload"] = upload,
                    ["packetLoss"] = 0, ["isp"] = isp, ["interface"] = iface, ["server"] = server,
                    ["result"] = new JObject { ["id"] = resultId, ["url"] = new Uri(baseUrl, "/result/" + resultId).ToString() },
                });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[error] " + ex.Message);
                return 2;
            }
        }

        private static JObject Block(long bandwidth, long bytes, long elapsed, double? progress)
        {
            var block = new JObject { ["bandwidth"] = bandwidth, ["bytes"] = bytes, ["elapsed"] = elapsed };
            if (progress.HasValue)
            {
                block["progress"] = Math.Min(1, progress.Value);
            }
            return block;
        }

        /// <summary>The local address that reaches the server, and the interface that has it.</summary>
        private static JObject Interface(Uri server, string externalIp)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(server.Host, server.Port);
                var local = ((IPEndPoint)socket.LocalEndPoint).Address;
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
                var mac = nic?.GetPhysicalAddress().GetAddressBytes() ?? new byte[6];
                return new JObject
                {
                    ["internalIp"] = local.ToString(),
                    ["name"] = nic?.Name ?? "unknown",
                    ["macAddr"] = string.Join(":", (mac.Length == 6 ? mac : new byte[6]).Select(b => b.ToString("X2"))),
                    ["isVpn"] = false,
                    ["externalIp"] = externalIp,
                };
            }
        }

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static void Print(JObject line) => Console.WriteLine(line.ToString(Formatting.None));
    }
}
