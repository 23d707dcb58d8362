// Stand-in for the service-discovery web API (https://sd-N.example/v1/sdapi) that
// WebApiDiscoverySource posts to: POST /v1/sdapi?platform=…&vl=LOCATION&package=…, with a body
// {"KEY":{"id":…,"timestamp":…},…} naming the version of each section the caller holds. It answers
// {"sections":{"KEY":{"id":…,"timestamp":…,"expires":…,"value":{…}}}} from its own data per
// location, leaving "value" out where the caller already holds that id and timestamp; keys it
// has no data for are left out. Listens on 127.0.0.1; `mono ServiceDiscoveryServer.exe [port]`
// starts it by hand.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.ServiceDiscovery
{
    public sealed class ServiceDiscoveryServer : IDisposable
    {
        /// <summary>The sections it has data for at every location.</summary>
        public static readonly string[] Keys = {"template", "SNIs", "patterns", "routes", "ssl", "ipsec_servers", "update", "gpr", "crash_rpt", "vpn_protocols", "if_config", "experiments", "virtual_locations", "promotions"};

        /// <summary>The countries it has servers in, with their cities: what virtual_locations lists.</summary>
        public static readonly (string Code, string[] Cities)[] Locations = {("US", new[] {"US-NYC", "US-LAX"}), ("DE", new string[0]), ("NL", new string[0]), ("SE", new string[0]), ("GB", new[] {"GB-LON"})};

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, (string Id, long Timestamp, JObject Value)> _sections = new ConcurrentDictionary<string, (string, long, JObject)>(StringComparer.OrdinalIgnoreCase);
        private long _lastTimestamp;
        private int _requestCount;
        private int _unchangedCount;

        private ServiceDiscoveryServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        /// <summary>The base address the client is given, as the quirk "service-discovery"/"endpoints".</summary>
        public Uri BaseAddress => new Uri($"http://127.0.0.1:{Port}/v1/sdapi");

        public int RequestCount => Volatile.Read(ref _requestCount);

        /// <summary>Sections answered without a value, the caller's version being current.</summary>
        public int UnchangedCount => Volatile.Read(ref _unchangedCount);

        /// <summary>While true, every request gets 503.</summary>
        public bool Failing { get; set; }

        /// <summary>How long a client may keep a section before asking again (the "expires" sent).</summary>
        public TimeSpan TimeToLive { get; set; } = TimeSpan.FromHours(1);

        public static ServiceDiscoveryServer Start(int port = 0) => new ServiceDiscoveryServer(port);

        /// <summary>A new version of the section at the location ("" for no location): new timestamp, this value.</summary>
        public void Publish(string location, string key, JObject value)
        {
            _sections[location + "/" + key] = (key + "_" + (location.Length == 0 ? "any" : location.ToLowerInvariant()) + "_stand_in", NextTimestamp(), value);
        }

        public void Dispose() => _listener.Close();

        /// <summary>The section's current version: the published one, else its first own value (for
        /// ipsec_servers and routes naming this machine's servers, a Hydra template and the Hydra
        /// RPC experiment, the virtual locations from its own table, and a welcome offer in promotions).</summary>
        private (string Id, long Timestamp, JObject Value) Current(string location, string key)
        {
            if (!_sections.TryGetValue(location + "/" + key, out var section))
            {
                var value = new JObject {["location"] = location, ["section"] = key};
                if (key.Equals("ipsec_servers", StringComparison.OrdinalIgnoreCase))
                {
                    value["domains"] = new JArray("localhost", "127.0.0.1"); // IPsec servers: this machine
                }
                else if (key.Equals("template", StringComparison.OrdinalIgnoreCase))
                {
                    // Hydra's transport and DNS proxy rules, referencing the sections they take
                    value.Merge(JObject.Parse(@"{""modules"":{""tranceport"":{""hash"":""$device_hash"",""version"":""$app_version"",""auth_string"":""$auth_string"",""ssl"":""#ssl""},
                        ""viper"":{""dns-proxy"":{""proxy-rules"":[{""type"":""proxy_peer"",""default"":1}]}}},""sd"":{""SNIs"":""#SNIs"",""routes"":""#routes"",""patterns"":""#patterns""}}"));
                }
                else if (key.Equals("routes", StringComparison.OrdinalIgnoreCase))
                {
                    value["default"] = JObject.Parse(@"{""sections"":[{""servers"":[{""ips"":[""127.0.0.1""],""domain"":""localhost"",""sni_tag"":[""default""]}]}]}"); // Hydra servers: this machine
                }
                else if (key.Equals("experiments", StringComparison.OrdinalIgnoreCase))
                {
                    value["hydra_rpc"] = new JObject {["timeout_ms"] = 60000}; // how long the Hydra helper may take to offer its RPC interface
                }
                else if (key.Equals("promotions", StringComparison.OrdinalIgnoreCase))
                {
                    // a welcome offer, running from a day before the section's first answer for a week
                    var now = DateTimeOffset.UtcNow;
                    value["promotions"] = new JArray(new JObject {["id"] = "welcome_" + (location.Length == 0 ? "any" : location.ToLowerInvariant()), ["title"] = "Welcome offer", ["money_saving_amount"] = 30.0, ["start"] = now.AddDays(-1), ["end"] = now.AddDays(6)});
                }

                else if (key.Equals("virtual_locations", StringComparison.OrdinalIgnoreCase))
                {
                    value["locations"] = new JArray(Array.ConvertAll(Locations, x => new JObject {["code"] = x.Code, ["children"] = new JArray(Array.ConvertAll(x.Cities, c => new JObject {["code"] = c}))}));
                }

                Publish(location, key, value);
                section = _sections[location + "/" + key];
            }

            return section;
        }

        private long NextTimestamp()
        {
            while (true)
            {
                var last = Interlocked.Read(ref _lastTimestamp);
                var next = Math.Max(last + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (Interlocked.CompareExchange(ref _lastTimestamp, next, last) == last)
                {
                    return next;
                }
            }
        }

        private string Answer(string location, JObject request)
        {
            var sections = new JObject();
            var expires = DateTimeOffset.UtcNow.Add(TimeToLive).ToUnixTimeSeconds();
            foreach (var item in request.Properties())
            {
                if (Array.FindIndex(Keys, x => x.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    continue;
                }

                var (id, timestamp, value) = Current(location, item.Name);
                var entry = new JObject {["id"] = id, ["timestamp"] = timestamp, ["expires"] = expires};
                var held = item.Value as JObject;
                if ((string) held?["id"] == id && held?["timestamp"]?.Type == JTokenType.Integer && (long) held["timestamp"] == timestamp)
                {
                    Interlocked.Increment(ref _unchangedCount);
                }
                else
                {
                    entry["value"] = value.DeepClone();
                }

                sections[item.Name] = entry;
            }

            return new JObject {["sections"] = sections}.ToString(Formatting.None);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                // Each request on its own: one whose client went away mid-request holds no other.
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                Interlocked.Increment(ref _requestCount);
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                string answer = null;
                if (Failing)
                {
                    response.StatusCode = 503;
                }
                else if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v1/sdapi")
                {
                    response.StatusCode = 404;
                }
                else
                {
                    try
                    {
                        answer = Answer(request.QueryString["vl"] ?? string.Empty, JObject.Parse(body));
                    }
                    catch (JsonException)
                    {
                        response.StatusCode = 400;
                    }
                }

                response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(answer ?? "{}");
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Main(string[] args)
        {
            using (var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"Service discovery stand-in on {server.BaseAddress}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
