// Stand-in for the notification server (100.64.250.1:5555) that NotificationTcpChannel reads push
// messages from while traffic is diverted. Each frame either way is a 4-byte big-endian length,
// then that many bytes of UTF-8 JSON; to the client it sends {"message_type":N,"message":{...}}.
// From the client it reads frames and counts the keep-alives ("{}"), answering none of them.
// Listens on 127.0.0.1; `mono NotificationServer.exe [port]` starts it by hand and sends each
// line "<message_type> <message JSON>" typed on its input to every connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs.Notification
{
    public sealed class NotificationServer : IDisposable
    {
        private const int MaxFrameLength = 1 << 20;

        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private int _accepted;
        private int _keepAlives;
        private int _badFrames;

        private NotificationServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            ResumeListening();
        }

        public int Port { get; }

        public IPEndPoint EndPoint => new IPEndPoint(IPAddress.Loopback, Port);

        /// <summary>Connections accepted since the start.</summary>
        public int AcceptedCount => Volatile.Read(ref _accepted);

        public int ConnectedCount
        {
            get { lock (_clients) return _clients.Count; }
        }

        /// <summary>Well-formed keep-alive frames received from clients.</summary>
        public int KeepAliveCount => Volatile.Read(ref _keepAlives);

        /// <summary>Frames from clients that were not keep-alives (zero length, too long, other text).</summary>
        public int BadFrameCount => Volatile.Read(ref _badFrames);

        public static NotificationServer Start(int port = 0) => new NotificationServer(port);

        /// <summary>Sends the message to every connected client; returns how many it reached.</summary>
        public int Send(int messageType, object message)
        {
            var json = new JObject {["message_type"] = messageType, ["message"] = message as JToken ?? JToken.FromObject(message)};
            return SendFrame(json.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Frames any text, JSON or not.</summary>
        public int SendFrame(string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            return SendRaw(frame);
        }

        /// <summary>Sends the bytes as they are, e.g. a malformed frame.</summary>
        public int SendRaw(byte[] bytes)
        {
            var sent = 0;
            foreach (var client in Snapshot())
            {
                try
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    sent++;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    Remove(client);
                }
            }
            return sent;
        }

        /// <summary>Closes every client connection; the server keeps listening.</summary>
        public void DropConnections()
        {
            foreach (var client in Snapshot())
            {
                Remove(client);
            }
        }

        /// <summary>Stops accepting, so connecting is refused, until ResumeListening.</summary>
        public void StopListening()
        {
            Interlocked.Exchange(ref _listener, null)?.Stop();
        }

        public void ResumeListening()
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Volatile.Write(ref _listener, listener);
            Task.Run(() => AcceptAsync(listener));
        }

        /// <summary>Waits until at least <paramref name="count"/> connections have been accepted.</summary>
        public bool WaitForAccepted(int count, TimeSpan timeout) => SpinWait.SpinUntil(() => AcceptedCount >= count && ConnectedCount > 0, timeout);

        public void Dispose()
        {
            StopListening();
            DropConnections();
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                lock (_clients) _clients.Add(client);
                Interlocked.Increment(ref _accepted);
                _ = Task.Run(() => ReadAsync(client));
            }
        }

        private async Task ReadAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[4];
                while (await ReadExactAsync(stream, header).ConfigureAwait(false))
                {
                    var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
                    if (length <= 0 || length > MaxFrameLength)
                    {
                        Interlocked.Increment(ref _badFrames);
                        if (length == 0) continue;
                        break;
                    }
                    var body = new byte[length];
                    if (!await ReadExactAsync(stream, body).ConfigureAwait(false)) break;
                    Interlocked.Increment(ref Encoding.UTF8.GetString(body) == "{}" ? ref _keepAlives : ref _badFrames);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
            Remove(client);
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = await stream.ReadAsync(buffer, read, buffer.Length - read).ConfigureAwait(false);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private TcpClient[] Snapshot()
        {
            lock (_clients) return _clients.ToArray();
        }

        private void Remove(TcpClient client)
        {
            lock (_clients) _clients.Remove(client);
            client.Close();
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
                Console.WriteLine($"Notification server stand-in on {server.EndPoint}. Type \"<message_type> <message JSON>\" to send; an empty line stops it.");
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    var space = line.IndexOf(' ');
                    try
                    {
                        var sent = server.Send(int.Parse(space < 0 ? line : line.Substring(0, space)), space < 0 ? new JObject() : JToken.Parse(line.Substring(space + 1)));
                        Console.WriteLine($"sent to {sent} client(s)");
                    }
                    catch (Exception ex) when (ex is FormatException || ex is Newtonsoft.Json.JsonException)
                    {
                        Console.WriteLine($"not sent: {ex.Message}");
                    }
                }

                if (line == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
