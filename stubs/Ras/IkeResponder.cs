// Stand-in for a VPN server's IKEv2 responder, the far end of the Remote Access stand-in's dial
// (RasApi): listens on UDP 127.0.0.1 on a free port (point the dialer at it with the quirk
// "ipsec"/"ike-port"). To "IKE_SA_INIT <initiator SPI> <identity>" it answers "IKE_SA_INIT
// <initiator SPI> <responder SPI> OK", or AUTH_FAILED for an identity it does not accept (by default
// an empty one); it keeps a session per SPI pair until the client's DELETE, and DeleteSessions sends
// its own DELETE to every client, as a server that drops its clients. Tests start it;
// `mono Foundation.Vpn.Ipsec.Ras.Stubs.exe [port]` starts it by hand.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Vpn.Ipsec.Ras.Internal
{
    internal static class IkeMessages
    {
        public const string InitKind = "IKE_SA_INIT";
        public const string DeleteKind = "DELETE";
        public const string Accepted = "OK";
        public const string Refused = "AUTH_FAILED";

        public static string Init(string initiatorSpi, string identity) => $"{InitKind} {initiatorSpi} {identity}";

        public static string Delete(string initiatorSpi, string responderSpi) => $"{DeleteKind} {initiatorSpi} {responderSpi}";

        /// <summary>The message's fields, the last one taking the rest; null if it has fewer.</summary>
        public static string[] Parse(string message, int fields)
        {
            var parts = message.Split(new[] {' '}, fields);
            return parts.Length == fields ? parts : null;
        }
    }

    public sealed class IkeResponder : IDisposable
    {
        private readonly UdpClient _udp;
        private readonly ConcurrentDictionary<string, IPEndPoint> _sessions = new ConcurrentDictionary<string, IPEndPoint>();

        private IkeResponder(int port)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Task.Run(ServeAsync);
        }

        public int Port => ((IPEndPoint) _udp.Client.LocalEndPoint).Port;

        /// <summary>Decides on each client identity; by default any non-empty one is accepted.</summary>
        public Func<string, bool> Accepts { get; set; } = identity => identity.Length != 0;

        /// <summary>The identity of the last client that asked.</summary>
        public string LastIdentity { get; private set; }

        public int SessionCount => _sessions.Count;

        public static IkeResponder Start(int port = 0) => new IkeResponder(port);

        /// <summary>Drops every client: each gets a DELETE of its session.</summary>
        public void DeleteSessions()
        {
            foreach (var session in _sessions.ToArray())
            {
                if (_sessions.TryRemove(session.Key, out var client))
                {
                    var spis = session.Key.Split(' ');
                    Send(IkeMessages.Delete(spis[0], spis[1]), client);
                }
            }
        }

        public void Dispose() => _udp.Dispose();

        private static void Main(string[] args)
        {
            using (var responder = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"IKE responder stand-in on UDP 127.0.0.1:{responder.Port}; \"drop\" drops the clients, an empty line stops it.");
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    if (line.Trim() == "drop")
                    {
                        responder.DeleteSessions();
                    }
                }

                if (line == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await _udp.ReceiveAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    return;
                }

                var message = IkeMessages.Parse(Encoding.UTF8.GetString(datagram.Buffer), 3);
                if (message == null)
                {
                    continue;
                }

                if (message[0] == IkeMessages.InitKind)
                {
                    LastIdentity = message[2];
                    var accepted = Accepts(message[2]);
                    var responderSpi = Guid.NewGuid().ToString("N").Substring(0, 16);
                    if (accepted)
                    {
                        _sessions[message[1] + " " + responderSpi] = datagram.RemoteEndPoint;
                    }

                    Send($"{IkeMessages.InitKind} {message[1]} {responderSpi} {(accepted ? IkeMessages.Accepted : IkeMessages.Refused)}", datagram.RemoteEndPoint);
                }
                else if (message[0] == IkeMessages.DeleteKind)
                {
                    _sessions.TryRemove(message[1] + " " + message[2], out _);
                }
            }
        }

        private void Send(string message, IPEndPoint client)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            try
            {
                _udp.Send(bytes, bytes.Length, client);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
            }
        }
    }
}
