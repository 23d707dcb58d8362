// Stand-in for the speed test servers that the Ookla and Bing CLIs measure against, plus Ookla's
// configuration service (what --config-url names). HTTP on 127.0.0.1: GET /config lists this
// server and tells the caller its own address and ISP; GET /ping answers at once; GET
// /download?bytes=N sends N random bytes; POST /upload reads the body and answers its length.
// SpeedtestClient is the measuring side that the two CLI stand-ins share: latency and jitter from
// /ping round trips, bandwidth from the bytes moved and the time taken.
// `mono SpeedtestServer.exe [port]` starts it by hand; its config URL is http://127.0.0.1:PORT/config.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Speedtest
{
    public sealed class SpeedtestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private long _downloadBytes, _uploadBytes;

        private SpeedtestServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public Uri ConfigUrl => new Uri($"http://127.0.0.1:{Port}/config");

        public long DownloadBytesSent => Interlocked.Read(ref _downloadBytes);

        public long UploadBytesReceived => Interlocked.Read(ref _uploadBytes);


        public static SpeedtestServer Start(int port = 0) => new SpeedtestServer(port);

        public void Dispose() => _listener.Close();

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
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                using (var response = context.Response)
                {
                    var request = context.Request;
                    switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                    {
                        case "GET /config":
                            Write(response, JsonConvert.SerializeObject(Config(request.RemoteEndPoint.Address)));
                            break;
                        case "GET /ping":
                            Write(response, "pong");
                            break;
                        case "GET /download":
                            long.TryParse(request.QueryString["bytes"], out var count);
                            response.ContentLength64 = Math.Max(0, count);
                            var chunk = new byte[64 * 1024];
                            new Random().NextBytes(chunk);
                            for (long left = count; left > 0; left -= chunk.Length)
                            {
                                var n = (int)Math.Min(chunk.Length, left);
                                response.OutputStream.Write(chunk, 0, n);
                                Interlocked.Add(ref _downloadBytes, n);
                            }
                            break;
                        case "POST /upload":
                            var buffer = new byte[64 * 1024];
                            long total = 0;
                            for (int read; (read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0;)
                            {
                                total += read;
                                Interlocked.Add(ref _uploadBytes, read);
                            }
                            Write(response, JsonConvert.SerializeObject(new { bytes = total }));
                            break;
                        default:
                            response.StatusCode = 404;
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // The client went away.
            }
        }

        private object Config(IPAddress caller) => new
        {
            client = new { ip = caller.ToString(), isp = IPAddress.IsLoopback(caller) ? "Loopback Networks" : "Local Network" },
            servers = new[]
            {
                new { id = (long)Port, name = "Loopback Speed Server", location = "Localhost", country = "ZZ", host = "127.0.0.1", port = (long)Port, ip = "127.0.0.1" },
            },
        };

        private static void Write(HttpListenerResponse response, string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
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
                Console.WriteLine($"Speed test stand-in; config URL {server.ConfigUrl}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }

    /// <summary>
    /// Measures against a SpeedtestServer. Each method calls back with (fraction done, value so far).
    /// </summary>
    public sealed class SpeedtestClient
    {
        private readonly Uri _baseUrl;

        public SpeedtestClient(Uri baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public static JObject GetConfig(Uri configUrl)
        {
            using (var web = new WebClient())
            {
                return JObject.Parse(web.DownloadString(configUrl));
            }
        }

        /// <summary>Latency (mean round trip) and jitter (mean change between round trips), in ms.</summary>
        public (double Latency, double Jitter) Ping(int count, Action<double, double, double> progress)
        {
            var samples = new List<double>();
            for (var i = 0; i < count; i++)
            {
                var clock = Stopwatch.StartNew();
                using (var web = new WebClient())
                {
                    web.DownloadString(new Uri(_baseUrl, "/ping"));
                }
                samples.Add(clock.Elapsed.TotalMilliseconds);
                progress((i + 1.0) / count, samples.Average(), Jitter(samples));
            }
            return (samples.Average(), Jitter(samples));
        }

        /// <summary>Bytes per second, the bytes read and the milliseconds taken.</summary>
        public (long Bandwidth, long Bytes, long Elapsed) Download(long bytes, Action<double, long, long, long> progress)
        {
            var request = WebRequest.CreateHttp(new Uri(_baseUrl, "/download?bytes=" + bytes));
            var clock = Stopwatch.StartNew();
            long total = 0;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                var buffer = new byte[64 * 1024];
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    total += read;
                    progress((double)total / bytes, Rate(total, clock), total, clock.ElapsedMilliseconds);
                }
            }
            if (total != bytes)
            {
                throw new IOException($"Download ended after {total} of {bytes} bytes.");
            }
            return (Rate(total, clock), total, clock.ElapsedMilliseconds);
        }

        public (long Bandwidth, long Bytes, long Elapsed) Upload(long bytes, Action<double, long, long, long> progress)
        {
            var request = WebRequest.CreateHttp(new Uri(_baseUrl, "/upload"));
            request.Method = "POST";
            request.ContentLength = bytes;
            request.AllowWriteStreamBuffering = false;
            var chunk = new byte[64 * 1024];
            new Random().NextBytes(chunk);
            var clock = Stopwatch.StartNew();
            using (var stream = request.GetRequestStream())
            {
                for (long sent = 0; sent < bytes;)
                {
                    var n = (int)Math.Min(chunk.Length, bytes - sent);
                    stream.Write(chunk, 0, n);
                    sent += n;
                    progress((double)sent / bytes, Rate(sent, clock), sent, clock.ElapsedMilliseconds);
                }
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var received = (long)JObject.Parse(reader.ReadToEnd())["bytes"];
                if (received != bytes)
                {
                    throw new IOException($"The server received {received} of {bytes} bytes.");
                }
            }
            return (Rate(bytes, clock), bytes, clock.ElapsedMilliseconds);
        }

        private static long Rate(long bytes, Stopwatch clock) => (long)(bytes / Math.Max(clock.Elapsed.TotalSeconds, 1e-6));

        private static double Jitter(List<double> samples) =>
            samples.Count < 2 ? 0 : samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average();
    }
}
