// Stand-in for the Remote Access API (rasapi32.dll) behind part 011's RAS wrapper
// (Foundation.Vpn.Ipsec.Ras.Internal): the phonebook (RasValidateEntryName, RasSetEntryProperties,
// RasGetEntryProperties, RasDeleteEntry, RasEnumDevices), RasDial with its callback, RasHangUp,
// RasEnumConnections, RasGetConnectStatus, RasGetProjectionInfoEx, RasGetConnectionStatistics,
// RasConnectionNotification and RasGetErrorString. Calls return the Windows error codes.
// The phonebook and the connections are kept in memory. A dial resolves the entry's server name
// (868 when it does not resolve) and sends an IKE_SA_INIT to the server's IKE port, UDP 500 or the
// quirk "ipsec"/"ike-port", where an IkeResponder (IkeResponder.cs) answers for a VPN server; no
// answer within ProbeTimeout, or the port closed, gives 809, a refused identity 13801. The
// connection's endpoints are those of that exchange and its counters the bytes of it. A hang-up
// tells the server (DELETE) and signals the connection's notifications before it returns (Windows
// signals them just after). The server deleting the session ends the connection as an unexpected
// hang-up does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Debugging;

namespace Foundation.Vpn.Ipsec.Ras.Internal
{
    /// <summary>RASCONNSTATE values.</summary>
    public enum RasConnState
    {
        OpenPort = 0,
        PortOpened = 1,
        ConnectDevice = 2,
        DeviceConnected = 3,
        AllDevicesConnected = 4,
        Authenticate = 5,
        Authenticated = 14,
        Connected = 0x2000,
        Disconnected = 0x2001
    }

    public delegate void RasDialCallback(IntPtr handle, RasConnState state, int error);

    public struct RasEntryProperties
    {
        public string Name;
        public string DeviceName;
        public string Server;
        public Guid Id;
    }

    public struct RasConnectionEntry
    {
        public IntPtr Handle;
        public Guid EntryId;
        public Guid CorrelationId;
    }

    public static class RasApi
    {
        public const int Success = 0;
        public const int ErrorInvalidHandle = 6;
        internal const int ErrorInvalidName = 123;
        public const int ErrorDeviceDoesNotExist = 608;
        public const int ErrorCannotFindPhonebookEntry = 623;
        public const int ErrorDialAlreadyInProgress = 756;
        public const int ErrorServerNotResponding = 809;
        public const int ErrorNameNotResolved = 868;
        internal const int ErrorAuthenticationFailure = 13801;

        private const int DefaultIkePort = 500;
        private static readonly char[] InvalidNameCharacters = "\\/:*?\"<>|".ToCharArray();
        private static readonly string[] Devices = {"WAN Miniport (IKEv2)", "WAN Miniport (L2TP)", "WAN Miniport (PPTP)", "WAN Miniport (SSTP)"};

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, RasEntryProperties> Entries = new Dictionary<string, RasEntryProperties>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<IntPtr, Connection> Connections = new Dictionary<IntPtr, Connection>();
        private static long _lastHandle = 0x1000;

        /// <summary>How long a dial waits for the server's IKE answer.</summary>
        public static TimeSpan ProbeTimeout { get; } = TimeSpan.FromSeconds(5);

        public static IReadOnlyList<string> EnumDevices() => Devices;

        public static int ValidateEntryName(string entryName)
        {
            if (string.IsNullOrWhiteSpace(entryName) || entryName.StartsWith(".", StringComparison.Ordinal) || entryName.IndexOfAny(InvalidNameCharacters) >= 0)
            {
                return ErrorInvalidName;
            }

            return Success;
        }

        /// <summary>Creates or replaces the entry; a new entry gets a new id.</summary>
        public static int SetEntryProperties(string entryName, string deviceName, string server, out Guid id)
        {
            id = Guid.Empty;
            var error = ValidateEntryName(entryName);
            if (error != Success)
            {
                return error;
            }

            if (!Devices.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
            {
                return ErrorDeviceDoesNotExist;
            }

            lock (Sync)
            {
                id = Entries.TryGetValue(entryName, out var existing) ? existing.Id : Guid.NewGuid();
                Entries[entryName] = new RasEntryProperties {Name = entryName, DeviceName = deviceName, Server = server, Id = id};
            }

            return Success;
        }

        public static int GetEntryProperties(string entryName, out RasEntryProperties entry)
        {
            lock (Sync)
            {
                return Entries.TryGetValue(entryName ?? string.Empty, out entry) ? Success : ErrorCannotFindPhonebookEntry;
            }
        }

        public static int DeleteEntry(string entryName)
        {
            lock (Sync)
            {
                return Entries.Remove(entryName ?? string.Empty) ? Success : ErrorCannotFindPhonebookEntry;
            }
        }

        /// <summary>Starts dialling the entry; the callback reports each state, then Connected or the error.</summary>
        public static int Dial(string entryName, string userName, string password, RasDialCallback callback, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            if (callback == null)
            {
                return 87; // ERROR_INVALID_PARAMETER
            }

            Connection connection;
            lock (Sync)
            {
                if (!Entries.TryGetValue(entryName ?? string.Empty, out var entry))
                {
                    return ErrorCannotFindPhonebookEntry;
                }

                if (Connections.Values.Any(x => x.Entry.Id == entry.Id))
                {
                    return ErrorDialAlreadyInProgress;
                }

                connection = new Connection(new IntPtr(Interlocked.Increment(ref _lastHandle)), entry, userName ?? string.Empty);
                Connections.Add(connection.Handle, connection);
            }

            handle = connection.Handle;
            Task.Run(() => DialCore(connection, callback));
            return Success;
        }

        /// <summary>Ends a dial in progress (no further callbacks) or a connection.</summary>
        public static int HangUp(IntPtr handle)
        {
            var connection = Remove(handle);
            if (connection == null)
            {
                return ErrorInvalidHandle;
            }

            connection.Close(true);
            return Success;
        }

        public static RasConnectionEntry[] EnumConnections()
        {
            lock (Sync)
            {
                return Connections.Values.Select(x => new RasConnectionEntry
                {
                    Handle = x.Handle, EntryId = x.Entry.Id, CorrelationId = x.CorrelationId
                }).ToArray();
            }
        }

        public static int GetConnectStatus(IntPtr handle, out RasConnState state)
        {
            lock (Sync)
            {
                state = Connections.TryGetValue(handle, out var connection) ? connection.State : RasConnState.Disconnected;
                return connection == null ? ErrorInvalidHandle : Success;
            }
        }

        public static int GetProjectionInfo(IntPtr handle, out IPAddress localAddress, out IPAddress remoteAddress)
        {
            var connection = Find(handle, true);
            localAddress = connection?.LocalAddress;
            remoteAddress = connection?.RemoteAddress;
            return connection == null ? ErrorInvalidHandle : Success;
        }

        public static int GetConnectionStatistics(IntPtr handle, out long bytesTransmitted, out long bytesReceived)
        {
            var connection = Find(handle, true);
            bytesTransmitted = connection?.BytesTransmitted ?? 0;
            bytesReceived = connection?.BytesReceived ?? 0;
            return connection == null ? ErrorInvalidHandle : Success;
        }

        /// <summary>RASCN_Disconnection: the callback runs once when the connection ends.</summary>
        public static int ConnectionNotification(IntPtr handle, Action callback, out IDisposable registration)
        {
            registration = null;
            var connection = Find(handle, true);
            if (connection == null || callback == null)
            {
                return ErrorInvalidHandle;
            }

            registration = connection.AddNotification(callback);
            return Success;
        }

        public static string GetErrorString(int error)
        {
            switch (error)
            {
                case ErrorInvalidHandle: return "The handle is invalid.";
                case ErrorInvalidName: return "The filename, directory name, or volume label syntax is incorrect.";
                case ErrorDeviceDoesNotExist: return "The device does not exist.";
                case ErrorCannotFindPhonebookEntry: return "The system could not find the phone book entry for this connection.";
                case ErrorDialAlreadyInProgress: return "This connection is already being dialed.";
                case ErrorServerNotResponding:
                    return "The network connection between your computer and the VPN server could not be established because the remote server is not responding.";
                case ErrorNameNotResolved: return "The remote connection was not made because the name of the remote access server did not resolve.";
                case ErrorAuthenticationFailure: return "IKE authentication credentials are unacceptable.";
                default: return $"Remote Access error {error}.";
            }
        }

        private static Connection Find(IntPtr handle, bool connectedOnly)
        {
            lock (Sync)
            {
                return Connections.TryGetValue(handle, out var connection) && (!connectedOnly || connection.State == RasConnState.Connected) ? connection : null;
            }
        }

        private static Connection Remove(IntPtr handle)
        {
            lock (Sync)
            {
                if (!Connections.TryGetValue(handle, out var connection))
                {
                    return null;
                }

                Connections.Remove(handle);
                return connection;
            }
        }

        private static void DialCore(Connection connection, RasDialCallback callback)
        {
            bool Report(RasConnState state, int error = Success)
            {
                if (!connection.IsDialing)
                {
                    return false; // hung up meanwhile: no more callbacks
                }

                if (error != Success)
                {
                    Remove(connection.Handle);
                    connection.Close(false);
                }

                callback(connection.Handle, state, error);
                return error == Success;
            }

            if (!Report(RasConnState.OpenPort) || !Report(RasConnState.PortOpened) || !Report(RasConnState.ConnectDevice))
            {
                return;
            }

            IPAddress address;
            try
            {
                var addresses = Dns.GetHostAddresses(connection.Entry.Server);
                address = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException || e is InvalidOperationException)
            {
                Report(RasConnState.ConnectDevice, ErrorNameNotResolved);
                return;
            }

            var ikePort = Quirks.Instance["ipsec"].Get<Integer>("ike-port").Value?.Value ?? DefaultIkePort;
            var answer = connection.Exchange(new IPEndPoint(address, ikePort), ProbeTimeout);
            if (answer == null)
            {
                Report(RasConnState.ConnectDevice, ErrorServerNotResponding);
                return;
            }

            if (!Report(RasConnState.DeviceConnected) || !Report(RasConnState.Authenticate))
            {
                return;
            }

            if (answer != IkeMessages.Accepted)
            {
                Report(RasConnState.Authenticate, ErrorAuthenticationFailure);
                return;
            }

            if (Report(RasConnState.Authenticated) && connection.MarkConnected())
            {
                callback(connection.Handle, RasConnState.Connected, Success);
            }
        }

        private sealed class Connection
        {
            private readonly List<Action> _notifications = new List<Action>();
            private readonly string _userName;
            private readonly string _initiatorSpi = Guid.NewGuid().ToString("N").Substring(0, 16);
            private Socket _socket;
            private string _responderSpi;
            private long _bytesTransmitted;
            private long _bytesReceived;
            private int _closed;

            public Connection(IntPtr handle, RasEntryProperties entry, string userName)
            {
                Handle = handle;
                Entry = entry;
                _userName = userName;
            }

            public IntPtr Handle { get; }
            public RasEntryProperties Entry { get; }
            public Guid CorrelationId { get; } = Guid.NewGuid();
            public RasConnState State { get; private set; } = RasConnState.OpenPort;
            public IPAddress LocalAddress { get; private set; }
            public IPAddress RemoteAddress { get; private set; }
            public long BytesTransmitted => Interlocked.Read(ref _bytesTransmitted);
            public long BytesReceived => Interlocked.Read(ref _bytesReceived);
            public bool IsDialing => Volatile.Read(ref _closed) == 0 && State != RasConnState.Connected;

            /// <summary>The IKE_SA_INIT exchange: the server's verdict, or null if it did not answer.</summary>
            public string Exchange(IPEndPoint server, TimeSpan timeout)
            {
                var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.ReceiveTimeout = (int) timeout.TotalMilliseconds;
                    socket.Connect(server);
                    Send(socket, IkeMessages.Init(_initiatorSpi, _userName));
                    var buffer = new byte[2048];
                    var length = socket.Receive(buffer);
                    Interlocked.Add(ref _bytesReceived, length);
                    var reply = IkeMessages.Parse(Encoding.UTF8.GetString(buffer, 0, length), 4);
                    if (reply == null || reply[0] != IkeMessages.InitKind || reply[1] != _initiatorSpi)
                    {
                        socket.Dispose();
                        return null;
                    }

                    _responderSpi = reply[2];
                    LocalAddress = ((IPEndPoint) socket.LocalEndPoint).Address;
                    RemoteAddress = server.Address;
                    _socket = socket;
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        socket.Dispose(); // hung up during the exchange
                    }

                    return reply[3];
                }
                catch (SocketException)
                {
                    socket.Dispose();
                    return null;
                }
            }

            public bool MarkConnected()
            {
                lock (Sync)
                {
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        return false;
                    }

                    State = RasConnState.Connected;
                }

                Task.Run(ReceiveFromServer);
                return true;
            }

            public IDisposable AddNotification(Action callback)
            {
                lock (_notifications)
                {
                    _notifications.Add(callback);
                }

                return Disposable.Create(() =>
                {
                    lock (_notifications)
                    {
                        _notifications.Remove(callback);
                    }
                });
            }

            /// <summary>Ends the connection once, telling the server if asked, then signals the notifications.</summary>
            public void Close(bool tellServer)
            {
                if (Interlocked.Exchange(ref _closed, 1) != 0)
                {
                    return;
                }

                var wasConnected = State == RasConnState.Connected;
                State = RasConnState.Disconnected;
                var socket = _socket;
                if (socket != null)
                {
                    if (tellServer)
                    {
                        try
                        {
                            Send(socket, IkeMessages.Delete(_initiatorSpi, _responderSpi));
                        }
                        catch (SocketException)
                        {
                        }
                    }

                    socket.Dispose();
                }

                if (!wasConnected)
                {
                    return;
                }

                Action[] notifications;
                lock (_notifications)
                {
                    notifications = _notifications.ToArray();
                    _notifications.Clear();
                }

                foreach (var notification in notifications)
                {
                    notification();
                }
            }

            private void Send(Socket socket, string message)
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                socket.Send(bytes);
                Interlocked.Add(ref _bytesTransmitted, bytes.Length);
            }

            /// <summary>Waits for the server's DELETE of the session, which ends the connection.</summary>
            private void ReceiveFromServer()
            {
                var socket = _socket;
                var buffer = new byte[2048];
                try
                {
                    socket.ReceiveTimeout = 0;
                    while (Volatile.Read(ref _closed) == 0)
                    {
                        var length = socket.Receive(buffer);
                        Interlocked.Add(ref _bytesReceived, length);
                        var message = IkeMessages.Parse(Encoding.UTF8.GetString(buffer, 0, length), 3);
                        if (message != null && message[0] == IkeMessages.DeleteKind && message[1] == _initiatorSpi)
                        {
                            Remove(Handle);
                            Close(false);
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // Closed by a hang-up.
                }
            }
        }
    }
}
