// Stand-in for the public IP information service that IPInformationService asks
// (GET /win-client-ipinfo?random=N). It answers from the request itself: "ip" is the caller's
// address, and "isp"/"country_code" come from a small table of address ranges of its own.
// Listens on 127.0.0.1; `mono IPInfoServer.exe [port]` starts it by hand.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs.IPInfo
{
    public sealed class IPInfoServer : IDisposable
    {
        private static readonly (IPAddress Network, int PrefixLength, string Isp, string CountryCode)[] Ranges =
        {
            (IPAddress.Parse("127.0.0.0"), 8, "Loopback Networks", "ZZ"),
            (IPAddress.Parse("10.0.0.0"), 8, "Private Networks", "ZZ"),
            (IPAddress.Parse("192.168.0.0"), 16, "Private Networks", "ZZ"),
            (IPAddress.Parse("100.64.0.0"), 10, "Shared Address Space", "ZZ"),
        };

        private readonly HttpListener _listener = new HttpListener();

        private IPInfoServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public Uri BaseAddress => new Uri($"http://127.0.0.1:{Port}");

        public int RequestCount { get; private set; }

        public static IPInfoServer Start(int port = 0) => new IPInfoServer(port);

        public void Dispose() => _listener.Close();

        private static string Describe(IPAddress address)
        {
            var (_, _, isp, country) = Ranges.FirstOrDefault(x => InRange(address, x.Network, x.PrefixLength));
            return JsonConvert.SerializeObject(new { ip = address.ToString(), isp = isp ?? "Unknown", country_code = country ?? "ZZ" });
        }

        private static bool InRange(IPAddress address, IPAddress network, int prefixLength)
        {
            if (address.AddressFamily != network.AddressFamily)
            {
                return false;
            }
            var a = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
            var n = BitConverter.ToUInt32(network.GetAddressBytes().Reverse().ToArray(), 0);
            var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
            return (a & mask) == (n & mask);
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
                using (var response = context.Response)
                {
                    RequestCount++;
                    var found = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/win-client-ipinfo";
                    response.StatusCode = found ? 200 : 404;
                    response.ContentType = "application/json";
                    var body = System.Text.Encoding.UTF8.GetBytes(found ? Describe(context.Request.RemoteEndPoint.Address) : "{}");
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Main(string[] args)
        {
            using (var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"IP information stand-in on {server.BaseAddress}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
