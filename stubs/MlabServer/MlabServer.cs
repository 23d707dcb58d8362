// Stand-in for M-Lab: the locate API (GET /v2/nearest/ndt/ndt7) and the ndt7 WebSocket server
// (/ndt/v7/download, /ndt/v7/upload, subprotocol net.measurementlab.ndt.v7), on one port of
// 127.0.0.1. Mono's HttpListener does not accept WebSockets, so the HTTP request, the RFC 6455
// handshake and the frames are written here over a TcpListener (server frames unmasked, client
// frames masked). Locate answers with ws:// URLs built from the request's Host header. Download
// sends binary messages, upload receives them; both send measurement text messages computed from
// the bytes moved and the time since the phase began, until the client leaves or the phase time
// is up. `mono MlabServer.exe [port]` starts it by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs.Mlab
{
    public sealed class MlabServerOptions
    {
        /// <summary>Servers listed by locate; 0 answers with an error and no "results".</summary>
        public int Machines { get; set; } = 1;

        /// <summary>A measurement each time this many more bytes were moved; 0 = none by bytes.</summary>
        public long MeasurementBytes { get; set; } = 256 * 1024;

        /// <summary>A measurement each time this much time passed; zero = none by time.</summary>
        public TimeSpan MeasurementInterval { get; set; } = TimeSpan.FromMilliseconds(250);

        /// <summary>The server ends a phase with a Close frame after this long.</summary>
        public TimeSpan PhaseDuration { get; set; } = TimeSpan.FromSeconds(10);
    }

    public sealed class MlabServer : IDisposable
    {
        public const string LocatePath = "/v2/nearest/ndt/ndt7";
        private const string SubProtocol = "net.measurementlab.ndt.v7";

        private readonly TcpListener _listener;
        private readonly MlabServerOptions _options;
        private long _downloadBytes, _uploadBytes, _measurements;

        private MlabServer(int port, MlabServerOptions options)
        {
            _options = options ?? new MlabServerOptions();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }

        public Uri LocateUrl => new Uri($"http://127.0.0.1:{Port}{LocatePath}");

        public long DownloadBytesSent => Interlocked.Read(ref _downloadBytes);

        public long UploadBytesReceived => Interlocked.Read(ref _uploadBytes);

        public long MeasurementsSent => Interlocked.Read(ref _measurements);


        public static MlabServer Start(int port = 0, MlabServerOptions options = null) => new MlabServer(port, options);

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    client.SendTimeout = (int)Math.Min(int.MaxValue, _options.PhaseDuration.TotalMilliseconds + 2000);
                    var stream = client.GetStream();
                    var (method, path, headers) = ReadRequest(stream);
                    path = path.Split('?')[0];
                    headers.TryGetValue("upgrade", out var upgrade);
                    if (method == "GET" && path == LocatePath)
                    {
                        headers.TryGetValue("host", out var host);
                        WriteResponse(stream, "200 OK", Locate(host ?? $"127.0.0.1:{Port}"));
                    }
                    else if (method == "GET" && (path == "/ndt/v7/download" || path == "/ndt/v7/upload") && "websocket".Equals(upgrade, StringComparison.OrdinalIgnoreCase))
                    {
                        headers.TryGetValue("sec-websocket-protocol", out var protocols);
                        headers.TryGetValue("sec-websocket-key", out var key);
                        if (key == null || protocols == null || !protocols.Split(',').Select(p => p.Trim()).Contains(SubProtocol))
                        {
                            WriteResponse(stream, "400 Bad Request", "{}");
                            return;
                        }
                        string accept;
                        using (var sha1 = SHA1.Create())
                        {
                            accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                        }
                        var handshake = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                        $"Sec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: {SubProtocol}\r\n\r\n";
                        var bytes = Encoding.ASCII.GetBytes(handshake);
                        stream.Write(bytes, 0, bytes.Length);
                        var phase = new Phase(this, stream, client, path.EndsWith("download") ? "download" : "upload");
                        await (phase.Test == "download" ? phase.DownloadAsync() : phase.UploadAsync()).ConfigureAwait(false);
                    }
                    else
                    {
                        WriteResponse(stream, "404 Not Found", "{}");
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The client went away.
                }
            }
        }

        private string Locate(string host)
        {
            if (_options.Machines <= 0)
            {
                return JsonConvert.SerializeObject(new { error = new { type = "no-servers", title = "no servers available", status = 200 } });
            }
            var token = Guid.NewGuid().ToString("N");
            var results = Enumerable.Range(1, _options.Machines).Select(i => new
            {
                machine = $"mlab{i}-lo{Port}.stub",
                location = new { city = "Loopback", country = "ZZ" },
                urls = new Dictionary<string, string>
                {
                    ["ws:///ndt/v7/download"] = $"ws://{host}/ndt/v7/download?access_token={token}",
                    ["ws:///ndt/v7/upload"] = $"ws://{host}/ndt/v7/upload?access_token={token}",
                },
            });
            return JsonConvert.SerializeObject(new { results });
        }

        private static (string Method, string Path, Dictionary<string, string> Headers) ReadRequest(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 4 || !(bytes[bytes.Count - 4] == '\r' && bytes[bytes.Count - 3] == '\n' && bytes[bytes.Count - 2] == '\r' && bytes[bytes.Count - 1] == '\n'))
            {
                var b = stream.ReadByte();
                if (b < 0 || bytes.Count > 16384)
                {
                    throw new IOException("Incomplete request.");
                }
                bytes.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => string.Join(",", g.Select(p => p[1].Trim())));
            return (requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", headers);
        }

        private static void WriteResponse(Stream stream, string status, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>One ndt7 test on one connection.</summary>
        private sealed class Phase
        {
            private readonly MlabServer _server;
            private readonly Stream _stream;
            private readonly TcpClient _client;
            private readonly object _writeLock = new object();
            private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
            private readonly string _uuid = Guid.NewGuid().ToString();
            private long _bytes, _bytesAtLastMeasurement;
            private volatile bool _closed;

            public Phase(MlabServer server, Stream stream, TcpClient client, string test)
            {
                _server = server;
                _stream = stream;
                _client = client;
                Test = test;
            }

            public string Test { get; }

            private MlabServerOptions Options => _server._options;

            public async Task DownloadAsync()
            {
                var ticker = TickAsync();
                var payload = new byte[8192]; // ndt7's initial message size
                new Random().NextBytes(payload);
                try
                {
                    while (!_closed && _clock.Elapsed < Options.PhaseDuration)
                    {
                        WriteFrame(2, payload, payload.Length);
                        Interlocked.Add(ref _server._downloadBytes, payload.Length);
                        Counted(payload.Length);
                    }
                    Close();
                }
                finally
                {
                    _closed = true;
                    await ticker.ConfigureAwait(false);
                }
            }

            public async Task UploadAsync()
            {
                var ticker = TickAsync();
                var buffer = new byte[64 * 1024];
                try
                {
                    using (var timeUp = new Timer(_ => Close(), null, Options.PhaseDuration, Timeout.InfiniteTimeSpan))
                    {
                        while (true)
                        {
                            var (opcode, length) = ReadFrameHeader(out var mask);
                            long left = length;
                            var control = new MemoryStream();
                            while (left > 0)
                            {
                                var read = await _stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left)).ConfigureAwait(false);
                                if (read <= 0)
                                {
                                    return;
                                }
                                if (opcode >= 8)
                                {
                                    control.Write(buffer, 0, read);
                                }
                                left -= read;
                            }
                            if (opcode == 8)
                            {
                                Close();
                                return;
                            }
                            if (opcode == 9)
                            {
                                var ping = control.ToArray();
                                for (var i = 0; i < ping.Length; i++)
                                {
                                    ping[i] ^= mask[i % 4];
                                }
                                lock (_writeLock)
                                {
                                    WriteFrame(10, ping, ping.Length);
                                }
                                continue;
                            }
                            if (opcode < 8)
                            {
                                Interlocked.Add(ref _server._uploadBytes, length);
                                Counted(length);
                            }
                        }
                    }
                }
                finally
                {
                    _closed = true;
                    await ticker.ConfigureAwait(false);
                }
            }

            private void Counted(long count)
            {
                var total = Interlocked.Add(ref _bytes, count);
                if (Options.MeasurementBytes > 0 && total - Interlocked.Read(ref _bytesAtLastMeasurement) >= Options.MeasurementBytes)
                {
                    Measure();
                }
            }

            private async Task TickAsync()
            {
                if (Options.MeasurementInterval <= TimeSpan.Zero)
                {
                    return;
                }
                while (!_closed)
                {
                    await Task.Delay(Options.MeasurementInterval).ConfigureAwait(false);
                    try
                    {
                        Measure();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }

            private void Measure()
            {
                if (_closed)
                {
                    return;
                }
                var bytes = Interlocked.Read(ref _bytes);
                Interlocked.Exchange(ref _bytesAtLastMeasurement, bytes);
                var json = JsonConvert.SerializeObject(new
                {
                    AppInfo = new { ElapsedTime = _clock.Elapsed.Ticks / 10, NumBytes = bytes },
                    ConnectionInfo = new { Client = _client.Client.RemoteEndPoint.ToString(), Server = _client.Client.LocalEndPoint.ToString(), UUID = _uuid },
                    Origin = "server",
                    Test,
                });
                var text = Encoding.UTF8.GetBytes(json);
                WriteFrame(1, text, text.Length);
                Interlocked.Increment(ref _server._measurements);
            }

            private void Close()
            {
                try
                {
                    WriteFrame(8, new byte[] { 0x03, 0xE8 }, 2);
                }
                catch (Exception)
                {
                    // Already gone.
                }
                _closed = true;
            }

            private void WriteFrame(int opcode, byte[] payload, int count)
            {
                lock (_writeLock)
                {
                    if (_closed && opcode != 8)
                    {
                        return;
                    }
                    var header = new List<byte> { (byte)(0x80 | opcode) };
                    if (count < 126)
                    {
                        header.Add((byte)count);
                    }
                    else if (count <= ushort.MaxValue)
                    {
                        header.AddRange(new byte[] { 126, (byte)(count >> 8), (byte)count });
                    }
                    else
                    {
                        header.Add(127);
                        header.AddRange(Enumerable.Range(0, 8).Select(i => (byte)((long)count >> (56 - 8 * i))));
                    }
                    _stream.Write(header.ToArray(), 0, header.Count);
                    _stream.Write(payload, 0, count);
                }
            }

            private (int Opcode, long Length) ReadFrameHeader(out byte[] mask)
            {
                var head = ReadExactly(2);
                var length = (long)(head[1] & 0x7F);
                if (length == 126)
                {
                    var ext = ReadExactly(2);
                    length = (ext[0] << 8) | ext[1];
                }
                else if (length == 127)
                {
                    length = ReadExactly(8).Aggregate(0L, (acc, b) => (acc << 8) | b);
                }
                mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : new byte[4];
                return (head[0] & 0x0F, length);
            }

            private byte[] ReadExactly(int count)
            {
                var bytes = new byte[count];
                for (var offset = 0; offset < count;)
                {
                    var read = _stream.Read(bytes, offset, count - offset);
                    if (read <= 0)
                    {
                        throw new IOException("Connection closed.");
                    }
                    offset += read;
                }
                return bytes;
            }
        }

        private static void Main(string[] args)
        {
            using (var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"M-Lab stand-in: locate at {server.LocateUrl}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
